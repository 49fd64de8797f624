using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// The Ritual Dagger against a fake <see cref="MushroomZombie"/>: it takes
/// stabs, not a sacrifice.
/// </summary>
/// <remarks>
/// Each stab is counted locally per zombie and its sound is broadcast to
/// every client. Before the last stab the zombie plays its grunt; on the last
/// one it plays its knockout sound, is put into its final state and handed
/// back to the <see cref="ZombieManager"/>, and the stabber is told of the
/// kill.
/// </remarks>
internal static class ZombieDagger
{
    /// <summary>
    /// Stabs it takes to kill a zombie under the current rules.
    /// </summary>
    internal static int StabsNow => Rules.Enabled(Rule.WormIsBigger) ? StabsWorse : Stabs;

    /// <summary>
    /// How much crab a kill cures for the stabber.
    /// </summary>
    internal const float KillCrabCure = 0.15f;

    /// <summary>
    /// Five stabs kill a zombie normally, eight under WormIsBigger.
    /// </summary>
    internal const int Stabs = 5;
    internal const int StabsWorse = 8;
    internal const string ZombieName   = "Zombie";
    private const string KillMessage  = "dagger-kill";
    private const string HitMessage   = "dagger-hit";
    /// <summary>
    /// Counts live only as long as the zombie object, so no cleanup is needed. The box lets a stab
    /// raise the count in place.
    /// </summary>
    private static readonly ConditionalWeakTable<MushroomZombie, StrongBox<int>> stabs = new();

    /// <summary>
    /// Stab sounds played on this client.
    /// </summary>
    internal static int HitsHeard { get; private set; }

    /// <summary>
    /// The game's own impact sounds, looked up once by name.
    /// </summary>
    private static SFX_Instance[] hitSounds;

    /// <summary>
    /// Plays one random impact sound at the stab, or at the camera for the
    /// player who stabbed.
    /// </summary>
    internal static void PlayHit(Vector3 at, int stabberViewId = -1)
    {
        var sounds = HitSfx();
        if (sounds.Length == 0) return;
        // Only the stabber's own client plays the sound at its camera. -1 stands for an unknown
        // stabber.
        bool firstPerson = Character.localCharacter != null
            && Character.localCharacter.photonView != null
            && Character.localCharacter.photonView.ViewID == stabberViewId
            && MainCamera.instance != null;
        sounds[UnityEngine.Random.Range(0, sounds.Length)]
            .Play(firstPerson ? MainCamera.instance.transform.position : at);
        HitsHeard++;
    }

    internal static SFX_Instance[] HitSfx()
    {
        // The lookup is retried while it finds nothing, so sounds that load later are still picked
        // up. Once something is found, the result is kept.
        if (hitSounds == null || hitSounds.Length == 0)
        {
            hitSounds = Resources.FindObjectsOfTypeAll<SFX_Instance>()
                .Where(sound => sound != null && sound.name.StartsWith(HitSounds, StringComparison.Ordinal))
                .ToArray();
        }
        return hitSounds;
    }

    /// <summary>
    /// The stabs a zombie has taken.
    /// </summary>
    internal static int StabsTaken(MushroomZombie zombie) =>
        zombie != null && stabs.TryGetValue(zombie, out var count) ? count.Value : 0;

    private const string HitSounds = "SFXI Dmg Impact";

    private const int GruntSound = 0;
    private const int KnockoutSound = 1;

    /// <summary>
    /// Zombies killed by the last stab.
    /// </summary>
    internal static int Kills { get; private set; }

    private static bool On => Plugin.Ready && Rules.InRun;

    internal static bool IsDagger(Item item) =>
        item != null && item.GetComponent<RitualDaggerFeedBehavior>() != null;

    /// <summary>
    /// Registers the handlers for the kill reward and the broadcast stab sound.
    /// </summary>
    internal static void Listen()
    {
        // The kill message goes only to the stabber's owner, so the local character here is the
        // stabber.
        Net.Handle(KillMessage, _ => CureCrab(Character.localCharacter));
        // Everyone plays the stab sound, so those not near the stabber still hear it.
        Net.Handle(HitMessage, args => { if (args.Length > 0 && args[0] is Vector3 at) PlayHit(at, args.Length > 1 && args[1] is int who ? who : -1); });
    }

    /// <summary>
    /// The kill's reward: a little crab cured for the stabber.
    /// </summary>
    private static void CureCrab(Character scout)
    {
        if (scout == null || scout.data.dead) return;
        var afflictions = scout.refs.afflictions;
        float before = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Crab);
        // With no crab there is nothing to cure. The result is clamped at zero, so 0.10 drops to 0
        // rather than -0.05, and 0.40 drops to 0.25.
        if (before > 0f)
        {
            afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Crab,
                Mathf.Max(0f, before - KillCrabCure), true);
        }
        Plugin.Debug($"Ritual Dagger: a zombie killed, crab {before * 100f:0.#} -> " +
            $"{afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Crab) * 100f:0.#}.");
    }

    private static MushroomZombie ZombieOf(Character character)
    {
        // Only bot characters are treated as zombies.
        if (character == null || !character.isBot) return null;
        return character.GetComponent<MushroomZombie>();
    }

    /// <summary>
    /// Whether the local player is aiming at a fake one.
    /// </summary>
    internal static bool AimedAtZombie =>
        Interaction.instance != null
        && Interaction.instance.bestCharacter != null
        && ZombieOf(Interaction.instance.bestCharacter.character) != null;

    /// <summary>
    /// A dagger action against a zombie: every stab counts, the last one kills
    /// it, none is ever an offering.
    /// </summary>
    private static void Count(MushroomZombie zombie, Character stabber)
    {
        // The first stab creates the counter at zero.
        var count = stabs.GetValue(zombie, _ => new StrongBox<int>());
        count.Value++;
        // The stab sound goes to everyone.
        Net.SendAll(HitMessage, zombie.character != null ? zombie.character.Center : zombie.transform.position,
            stabber != null && stabber.photonView != null ? stabber.photonView.ViewID : -1);
        Plugin.Debug($"Ritual Dagger: stab {count.Value} of {StabsNow} on {zombie.name}.");
        // StabsNow is read on every stab, so changing the rule mid-fight moves the threshold. A
        // zombie with six stabs dies on its next stab once the limit is five again.
        if (count.Value < StabsNow)
        {
            zombie.photonView.RPC(nameof(MushroomZombie.RPC_PlaySFX), RpcTarget.All, GruntSound);
            return;
        }

        // The last stab: knockout sound, final state, back to the manager.
        zombie.photonView.RPC(nameof(MushroomZombie.RPC_PlaySFX), RpcTarget.All, KnockoutSound);

        // The Exploding state makes Target and Stab ignore any further stabs on this zombie, so it
        // is killed only once.
        zombie.currentState = MushroomZombie.State.Exploding;

        var manager = ZombieManager.Instance;
        if (manager != null) manager.RegisterZombie(zombie);

        Kills++;
        // Bots have no crab to cure, so only a player stabber is told of the kill.
        if (stabber != null && !stabber.isBot)
        {
            Net.SendTo(stabber.photonView.Owner, KillMessage);
        }
    }

    /// <summary>
    /// A zombie that is still standing can be targeted with a held dagger the
    /// way the dagger's secondary interaction allows.
    /// </summary>
    [HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.IsInteractible))]
    private static class Target
    {
        private static void Postfix(CharacterInteractible __instance, Character interactor, ref bool __result)
        {
            // The patch only ever widens the result, so interactions the game already allows are
            // left as they are.
            if (__result || !On || interactor == null || !IsDagger(interactor.data.currentItem)) return;
            var zombie = ZombieOf(__instance.character);
            if (zombie != null && zombie.currentState != MushroomZombie.State.Exploding)
            {
                __result = __instance.IsSecondaryInteractible(interactor);
            }
        }
    }

    /// <summary>
    /// The prompt names a zombie as such.
    /// </summary>
    [HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.GetName))]
    private static class Name
    {
        private static void Postfix(CharacterInteractible __instance, ref string __result)
        {
            if (On && ZombieOf(__instance.character) != null) __result = ZombieName;
        }
    }

    /// <summary>
    /// A fake one is no sacrifice, and the dagger pays out no reward for it.
    /// </summary>
    [HarmonyPatch(typeof(RitualDaggerFeedBehavior), nameof(RitualDaggerFeedBehavior.FeederAction))]
    private static class NoReward
    {
        /// <summary>
        /// Skipping the original stops the sacrifice reward for a zombie. This check does not look
        /// at On.
        /// </summary>
        private static bool Prefix(Character fedCharacter) => ZombieOf(fedCharacter) == null;
    }

    [HarmonyPatch(typeof(Action_SacrificeFriend), nameof(Action_SacrificeFriend.RunAction))]
    private static class Stab
    {
        // Against a zombie the sacrifice never runs; the owner of the zombie counts the stab.
        private static bool Prefix(Action_SacrificeFriend __instance)
        {
            var zombie = ZombieOf(__instance.character);
            // While the mod is off, the dagger works on a zombie as it normally would.
            if (zombie == null || !On) return true;
            // Only the owner of the zombie counts, so each stab is counted once. Every other
            // client still skips the sacrifice.
            if (zombie.photonView.IsMine && zombie.currentState != MushroomZombie.State.Exploding)
            {
                Count(zombie, __instance.item != null ? __instance.item.trueHolderCharacter : null);
            }
            return false;
        }
    }
}

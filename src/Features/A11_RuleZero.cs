/*
 * Runs the Ascent 11 rules: a host-side check that sets the Scoutmaster on a lone scout who is far
 * ahead, and curses applied on each machine for deaths, zombification, cannibalism and the
 * Scoutmaster's throw. Tick does the host's work. It fills the shared scouts list with conscious
 * scouts, then either keeps or drops the current hunt, or asks PickTarget for a new target. hunter
 * and huntedId hold the single hunt this code runs, and Reset clears them. Harmony patches send
 * deaths to Died and make the Scoutmaster give up at CompanionRadius, the same distance this code
 * counts as company.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UltimateAscent.Compat;
using UltimateAscent.Core;

namespace UltimateAscent.Features;

// Ascent 11: a player's death or zombification curses every other living player, more so in
// small lobbies. Every five seconds the host checks the scouts: a scout with nobody within
// 35 m who is 150 m ahead of another is hunted by the Scoutmaster; the hunt is dropped once
// the hunted scout has company again.
internal static class A11_RuleZero
{
    // How often the host checks the scouts, and for how long each hunt stays forced.
    private const float CheckInterval = 5f;
    /// <summary>
    /// How long a new hunt is forced through SetCurrentTarget; HazardForceSeconds (70) replaces the
    /// 30 when rule 17 is enabled.
    /// </summary>
    private const float ForceSeconds = 30f;
    private const float HazardForceSeconds = 70f;

    // Cannibalism: the poison the eater takes.
    internal const float CannibalPoison = 0.5f;

    /// <summary>
    /// The eater's total curse; only the difference from GameCannibalCurse is added, 0.25 − 0.1 =
    /// 0.15.
    /// </summary>
    internal const float CannibalCurse = 0.25f;
    internal const float GameCannibalCurse = 0.1f;

    // A scout with another within this distance has company; the Scoutmaster gives up at it too.
    internal const float CompanionRadius = 35f;
    /// <summary>
    /// Squared radius, 35 × 35 = 1225, so that distances can be compared through sqrMagnitude
    /// without a square root.
    /// </summary>
    private const double CompanionRadiusSq = CompanionRadius * CompanionRadius;
    /// <summary>
    /// A lone scout is hunted only if its Progress exceeds another scout's by more than this.
    /// </summary>
    private const double LeadDistance = 150.0;
    /// <summary>
    /// The exact float the transpiler looks for in VerifyTarget; it must match the game's constant
    /// bit for bit.
    /// </summary>
    private const float GameGiveUpDistance = 15f;

    // The curse waits this long, so that a player who left the game is not counted.
    private const float LeaveGrace = 1.5f;

    /// <summary>
    /// A snapshot of one conscious scout taken by CollectScouts: its PhotonView ID and its centre
    /// at that moment.
    /// </summary>
    private readonly struct Scout
    {
        internal readonly int Id;
        internal readonly Vector3 Position;

        internal Scout(int id, Vector3 position)
        {
            Id = id;
            Position = position;
        }

        /// <summary>
        /// Height plus distance along z in either direction, so climbing and travel both count as
        /// being ahead; y 200, z −50 gives 250.
        /// </summary>
        internal double Progress => Position.y + Math.Abs(Position.z);
    }

    /// <summary>
    /// Reused on every check and refilled by CollectScouts; HasCompanion, PickTarget and
    /// ShouldRelease all read it after that fill.
    /// </summary>
    private static readonly List<Scout> scouts = new(16);
    /// <summary>
    /// The Scoutmaster this code set a target on; null means no hunt of its own is running.
    /// </summary>
    private static Scoutmaster? hunter;
    /// <summary>
    /// PhotonView ID of the hunted scout, used to tell whether the Scoutmaster still chases the
    /// scout this code chose.
    /// </summary>
    private static int huntedId;
    /// <summary>
    /// Time.time of the next check; 0 after Reset, so the next Tick checks at once.
    /// </summary>
    private static float nextCheck;

    internal static bool Hunting => hunter != null;

    internal static void Reset()
    {
        hunter = null;
        huntedId = 0;
        nextCheck = 0f;
    }

    internal static void Tick()
    {
        // Only the host runs the check, never during loading, and at most once per CheckInterval.
        if (!Rules.Enabled(11) || !Rules.IsHost || LoadingScreenHandler.loading || Time.time < nextCheck)
        {
            return;
        }

        // Set before any branch, so every outcome, including an early return, waits another five
        // seconds.
        nextCheck = Time.time + CheckInterval;

        // While True Final Ascent's scoutmaster event runs, an own hunt is dropped.
        if (Tfa.ScoutmasterEvent)
        {
            // The target is cleared only if it is still the scout this code chose and no throw is
            // under way; a target set by someone else is left alone, but the hunt is forgotten
            // either way.
            if (hunter != null)
            {
                Character? chasing = hunter.currentTarget;
                if (chasing != null && chasing.photonView != null && chasing.photonView.ViewID == huntedId
                    && !hunter.isThrowing)
                {
                    hunter.SetCurrentTarget(null);
                }

                hunter = null;
            }

            return;
        }

        CollectScouts();

        if (hunter != null)
        {
            // If the Scoutmaster's target changed or was lost, another system owns it now, so the
            // hunt is forgotten without clearing anything.
            Character? chasing = hunter.currentTarget;
            if (chasing == null || chasing.photonView == null || chasing.photonView.ViewID != huntedId)
            {
                hunter = null;
                return;
            }

            // A hunt is not released mid-throw; the next check tries again.
            if (!hunter.isThrowing && ShouldRelease())
            {
                hunter.SetCurrentTarget(null);
                hunter = null;
            }

            return;
        }

        // A new hunt starts only with a single Scoutmaster that is idle: no target, not throwing,
        // spawning not prevented.
        if (Scoutmaster.AllScoutmasters.Count >= 2
            || !Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster primary)
            || primary.currentTarget != null || primary.isThrowing || primary.preventSpawning)
        {
            return;
        }

        int targetId = PickTarget();
        // PickTarget returns −1 when nobody qualifies; IDs of 0 or below are also treated as no
        // target.
        if (targetId <= 0)
        {
            return;
        }

        // The ID is turned back into a live Character; a view destroyed since the snapshot ends
        // this check.
        PhotonView view = PhotonView.Find(targetId);
        Character? target = view != null ? view.GetComponent<Character>() : null;
        if (target == null)
        {
            return;
        }

        primary.SetCurrentTarget(target, Rules.Enabled(17) ? HazardForceSeconds : ForceSeconds);
        hunter = primary;
        huntedId = targetId;
        Plugin.Debug("Rule zero: the Scoutmaster now hunts " + target.characterName + ".");
    }

    /// <summary>
    /// Bots, Scoutmasters, characters without data or view, and anyone not fully conscious are left
    /// out, so they count neither as targets nor as company.
    /// </summary>
    private static void CollectScouts()
    {
        scouts.Clear();
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || character.isBot || character.isScoutmaster || character.data == null
                || !character.data.fullyConscious || character.photonView == null)
            {
                continue;
            }

            scouts.Add(new Scout(character.photonView.ViewID, character.Center));
        }
    }

    /// <summary>
    /// Checks the other snapshots for one strictly inside the companion radius; a scout is never
    /// its own company because its ID is skipped.
    /// </summary>
    private static bool HasCompanion(Scout target)
    {
        for (int i = 0; i < scouts.Count; i++)
        {
            Scout other = scouts[i];
            if (other.Id != target.Id && (other.Position - target.Position).sqrMagnitude < CompanionRadiusSq)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Picks the lone scout with the highest Progress who leads at least one other scout by more
    /// than LeadDistance; ties go to the lower ID. Example: A at 250 with nobody within 35 m and B
    /// at 90: 250 &gt; 90 + 150, so A is chosen.
    /// </summary>
    private static int PickTarget()
    {
        int bestId = -1;
        double bestProgress = double.NegativeInfinity;

        for (int i = 0; i < scouts.Count; i++)
        {
            Scout candidate = scouts[i];
            if (HasCompanion(candidate))
            {
                continue;
            }

            for (int j = 0; j < scouts.Count; j++)
            {
                Scout other = scouts[j];
                if (other.Id == candidate.Id || candidate.Progress <= other.Progress + LeadDistance)
                {
                    continue;
                }

                if (candidate.Progress > bestProgress
                    || (candidate.Progress == bestProgress && candidate.Id < bestId))
                {
                    bestProgress = candidate.Progress;
                    bestId = candidate.Id;
                }
            }
        }

        return bestId;
    }

    /// <summary>
    /// Returns true when the hunt should end: fewer than two scouts, the hunted scout missing from
    /// the snapshot (unconscious or gone), or the hunted scout having company.
    /// </summary>
    private static bool ShouldRelease()
    {
        // With one scout left there is nobody to keep company with.
        if (scouts.Count < 2)
        {
            return true;
        }

        for (int i = 0; i < scouts.Count; i++)
        {
            if (scouts[i].Id == huntedId)
            {
                return HasCompanion(scouts[i]);
            }
        }

        return true;
    }

    /// <summary>
    /// Called in place of the game's 15 m constant in VerifyTarget by the transpiler below.
    /// </summary>
    internal static float GiveUpDistance() => CompanionRadius;

    // Runs on every machine; the local player is cursed for another player's death.
    private static void Died(Character dead)
    {
        // Bots, Scoutmasters and characters that LateJoiners counts as just arrived never trigger
        // the curse.
        if (!Rules.Enabled(11) || dead.isBot || dead.isScoutmaster || LateJoiners.JustArrived(dead))
        {
            return;
        }

        Character? local = Character.localCharacter;
        // The local player is not cursed for their own death, while dead, or when the dead player
        // has left the room.
        if (local == null || local == dead || local.data.dead || !PlayerStays(dead))
        {
            return;
        }

        // Counts every human character, living or dead, the dead one and the local one included;
        // three humans fall into the second step, 0.08.
        int humans = 0;
        foreach (Character character in Character.AllCharacters)
        {
            if (character != null && !character.isBot && !character.isScoutmaster)
            {
                humans++;
            }
        }

        float curse = humans <= 2 ? 0.12f : humans <= 4 ? 0.08f : humans <= 6 ? 0.04f : 0.02f;
        // The coroutine runs on the local character, so it stops if that object is destroyed.
        local.StartCoroutine(CurseIfStillHere(local, dead, curse));
    }

    private static IEnumerator CurseIfStillHere(Character local, Character dead, float curse)
    {
        // After the grace period every condition is checked again, so a player who left or a local
        // player who died meanwhile brings no curse.
        yield return new WaitForSeconds(LeaveGrace);
        if (local != null && !local.data.dead && dead != null && PlayerStays(dead))
        {
            local.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, curse);
        }
    }

    /// <summary>
    /// Outside a Photon room, or without a view, the scout counts as staying; in a room, the owner
    /// must still be present and active.
    /// </summary>
    private static bool PlayerStays(Character scout)
    {
        if (!PhotonNetwork.InRoom || scout.photonView == null)
        {
            return true;
        }

        Photon.Realtime.Player? owner = PhotonNetwork.CurrentRoom.GetPlayer(scout.photonView.OwnerActorNr);
        return owner != null && !owner.IsInactive;
    }

    // The Scoutmaster's 15 m give-up distance becomes the 35 m companion radius.
    [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.VerifyTarget))]
    private static class GivesUpNearOthers
    {
        /// <summary>
        /// Swaps the single float load of GameGiveUpDistance for a call to GiveUpDistance. The call
        /// takes no arguments and leaves one float on the stack, as the load did, and
        /// MoveLabelsFrom keeps jumps to that instruction landing on the call. With no match, or
        /// more than one, the method stays as it is and a warning is logged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            var found = new List<int>();

            for (int i = 0; i < codes.Count; i++)
            {
                if (codes[i].opcode == OpCodes.Ldc_R4 && codes[i].operand is float value
                    && value == GameGiveUpDistance)
                {
                    found.Add(i);
                }
            }

            if (found.Count != 1)
            {
                Plugin.Log.LogWarning("Scoutmaster: the game's " + GameGiveUpDistance
                                      + " m give-up distance was found " + found.Count
                                      + " times; it stays the game's.");
                return codes;
            }

            codes[found[0]] = new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(A11_RuleZero), nameof(GiveUpDistance))).MoveLabelsFrom(codes[found[0]]);
            return codes;
        }
    }

    // The already-dead check keeps a second death call from cursing again.
    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_Die))]
    private static class CurseOnDeath
    {
        /// <summary>
        /// Records whether the character was already dead before the call, so the postfix acts only
        /// on the transition into death.
        /// </summary>
        private static void Prefix(Character __instance, out bool __state)
        {
            __state = __instance.data != null && __instance.data.dead;
        }

        private static void Postfix(Character __instance, bool __state)
        {
            if (!__state)
            {
                Died(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.FinishZombifying))]
    private static class CurseOnZombified
    {
        /// <summary>
        /// Same guard as for death: a character already dead before zombifying is not reported to
        /// Died again.
        /// </summary>
        private static void Prefix(Character __instance, out bool __state)
        {
            __state = __instance.data != null && __instance.data.dead;
        }

        private static void Postfix(Character __instance, bool __state)
        {
            if (!__state)
            {
                Died(__instance);
            }
        }
    }

    // Cannibalism: the local eater takes poison and a curse.
    [HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.GetEaten))]
    private static class Cannibalism
    {
        /// <summary>
        /// Only the eater's own machine applies the effects. The poison goes through ExactStatus
        /// and is scaled by the Ascent 15 rules.
        /// </summary>
        private static void Postfix(Character eater)
        {
            if (Rules.Enabled(11) && eater != null && eater.IsLocal)
            {
                const CharacterAfflictions.STATUSTYPE poison = CharacterAfflictions.STATUSTYPE.Poison;
                ExactStatus.Add(eater.refs.afflictions, poison,
                                A15_StrongerAilments.FromAscent15(poison, CannibalPoison), "cannibalism");
                eater.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, CannibalCurse - GameCannibalCurse);
            }
        }
    }

    // The Scoutmaster's throw curses its target on the machine that owns it.
    [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.IThrow))]
    private static class CurseOnThrow
    {
        /// <summary>
        /// Runs before the throw. Rules.Owns limits the curse to one machine, and Tfa's scoutmaster
        /// event is skipped.
        /// </summary>
        private static void Prefix(Scoutmaster __instance)
        {
            if (Rules.Enabled(11) && Rules.Owns(__instance.currentTarget) && !Tfa.ScoutmasterEvent)
            {
                __instance.currentTarget.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, 0.04f);
            }
        }
    }
}

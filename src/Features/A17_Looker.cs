/*
 * Reworks the Lookers when rule 17 is on. Prefixes replace the spot roll and the per-frame update,
 * and the replacements return false so the original methods never run. Each frame, Watched tests
 * whether the local camera's centre ray meets the Looker's eye centre without terrain in between.
 * Stared adds Curse, may grant a Sugar Rush, and totals the Curse actually applied. At the
 * threshold it sends the Looker away and calls Summon, which forces the primary Scoutmaster onto
 * the starer. Tick later releases that target once the time is up. Reset clears all of this shared
 * static state, including the eye-card cache.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// Ascent 17: each Looker at a spot stays with a 70% chance. Meeting a Looker's gaze adds
/// Curse at 0.025 a second, with a 5 s Sugar Rush at most every 15 s; once 0.125 Curse has
/// built up, a Scoutmaster comes for the starer for 70 s. A Looker's body is a pair of Eye Cards
/// (glow planes), so the gaze is taken from their centre.
/// </summary>
static class A17_Looker
{
    const float SpotChance = 0.70f;
    const float CursePerSecond = 0.025f;
    const float SugarRushSeconds = 5f;
    const float SugarRushCooldown = 10f;
    const float ScoutmasterSeconds = 70f;
    const float SummoningCurse = 0.125f;
    const float EyeReach = 0.5f;
    const float LookRange = 40f;
    const float FleeRange = 5f;

    /// <summary>
    /// Time after which the next Sugar Rush may start, set to start + 5 s + 10 s, so one every 15 s
    /// at most.
    /// </summary>
    static float sugarRushReadyAt;
    static Scoutmaster summoned;
    static Character summonedFor;
    static float releaseAt;
    /// <summary>
    /// Curse actually applied by Lookers since the last summon, not the character's total Curse.
    /// </summary>
    static float cursed;
    // A Looker's body is a pair of "Eye Card" glow planes; there is no eyeball to aim at.
    static readonly Dictionary<Looker, Renderer[]> eyeCards = [];

    static bool On => Rules.Enabled(17);

    internal static void Reset()
    {
        sugarRushReadyAt = 0f;
        summoned = null;
        summonedFor = null;
        releaseAt = 0f;
        cursed = 0f;
        eyeCards.Clear();
    }

    static bool Watched(Looker looker, Transform view)
    {
        Character you = Character.localCharacter;
        // Dead or not fully conscious players, and inactive or eyeless Lookers, never count as
        // staring.
        if (you == null || you.data.dead || !you.data.fullyConscious || looker.guy == null
            || !looker.guy.activeInHierarchy || looker.anim == null || !looker.anim.GetBool("IsActive")
            || !Eyes(looker, out Vector3 eyes))
        {
            return false;
        }
        Vector3 toEyes = eyes - view.position;
        float along = Vector3.Dot(view.forward, toEyes);
        // The eyes must be ahead of the camera and nearer than 40. Their perpendicular offset from
        // the view ray must be at most 0.5. For example, eyes 10 ahead and 0.3 to the side give
        // along = 10 and an offset of 0.3, which counts.
        if (along <= 0f || toEyes.magnitude >= LookRange || (toEyes - view.forward * along).magnitude > EyeReach)
        {
            return false;
        }
        // A stare only counts when the terrain line check hits nothing between the camera and the
        // eyes.
        return HelperFunctions.LineCheck(view.position, eyes, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform == null;
    }

    // The centre of the Looker's Eye Card glow planes, where its eyes are painted; false when it
    // has none. Found by name, cached per Looker.
    internal static bool Eyes(Looker looker, out Vector3 eyes)
    {
        if (!eyeCards.TryGetValue(looker, out Renderer[] cards))
        {
            // Includes inactive children, so the cards are found even while hidden. An empty
            // result is cached too, and the Looker then never counts as watching.
            cards = [.. looker.GetComponentsInChildren<Renderer>(true)
                .Where(r => r.name.StartsWith("Eye Card", System.StringComparison.Ordinal))];
            eyeCards[looker] = cards;
        }
        eyes = Vector3.zero;
        int seen = 0;
        foreach (Renderer card in cards)
        {
            // Destroyed cards are skipped, and the average covers only those still present. For
            // example, two cards centred at x = -0.1 and x = 0.1 give x = 0.
            if (card != null)
            {
                eyes += card.bounds.center;
                seen++;
            }
        }
        eyes = seen > 0 ? eyes / seen : eyes;
        return seen > 0;
    }

    static void Stared(Looker looker)
    {
        CharacterAfflictions afflictions = Character.localCharacter.refs.afflictions;
        // At 60 frames a second this asks for about 0.00042 Curse. Only the amount ExactStatus
        // reports as applied is totalled.
        float applied = ExactStatus.Add(afflictions, CharacterAfflictions.STATUSTYPE.Curse, CursePerSecond * Time.deltaTime, "looker");
        cursed += applied;
        if (applied > 0f && Time.time >= sugarRushReadyAt)
        {
            afflictions.AddAffliction(new Affliction_InfiniteStamina(SugarRushSeconds), false);
            sugarRushReadyAt = Time.time + SugarRushSeconds + SugarRushCooldown;
        }
        // At full rate, 0.125 takes 5 s of staring. The small tolerance absorbs float rounding in
        // the many per-frame additions.
        if (cursed >= SummoningCurse - 0.0001f)
        {
            // Reset before Summon, so a call the Scoutmaster ignores still starts a fresh count.
            cursed = 0f;
            looker.view.RPC("RPCA_CodeRed", RpcTarget.AllBuffered);
            Summon(Character.localCharacter);
        }
    }

    static void Summon(Character starer)
    {
        if (!Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster scoutmaster) || scoutmaster == null)
        {
            return;
        }
        // A target forced for someone else is not taken over. A target already forced onto the
        // starer is renewed.
        if (scoutmaster.targetForced && scoutmaster.currentTarget != starer)
        {
            Plugin.Debug("Ascent 17: the Scoutmaster is busy with someone else; the Looker's call goes unanswered.");
            return;
        }
        scoutmaster.SetCurrentTarget(starer, ScoutmasterSeconds);
        summoned = scoutmaster;
        summonedFor = starer;
        releaseAt = Time.time + ScoutmasterSeconds;
        Plugin.Log.LogInfo($"Ascent 17: {starer.characterName} has had 12.5 curse from the Lookers; the Scoutmaster comes for 70 s.");
    }

    internal static void Tick()
    {
        if (summoned == null || Time.time < releaseAt)
        {
            return;
        }
        // The target is cleared only if it is still this starer and is no longer forced. The
        // stored references are dropped either way.
        if (summoned.currentTarget == summonedFor && !summoned.targetForced)
        {
            summoned.SetCurrentTarget(null, 0f);
        }
        summoned = null;
        summonedFor = null;
    }

    // Each Looker at the spot stays with a 70% chance; the rest are disabled.
    [HarmonyPatch(typeof(Looker), "ToggleLookers")]
    static class MoreLookers
    {
        static bool Prefix(Looker __instance)
        {
            if (!On)
            {
                return true;
            }
            int spotted = 0;
            // Takes every active Looker under the same parent, including this one. Each rolls on
            // its own, so four Lookers leave 2.8 on average. Buffered RPCs let later joiners see
            // which ones were disabled.
            foreach (Looker sibling in __instance.transform.parent.GetComponentsInChildren<Looker>())
            {
                if (Random.value < SpotChance)
                {
                    spotted++;
                }
                else
                {
                    sibling.view.RPC("RPCA_DisableLooker", RpcTarget.AllBuffered);
                }
            }
            Plugin.Debug($"Ascent 17: {spotted} Looker(s) this run.");
            return false;
        }
    }

    // Their jobs: blinking, and the curse of a long stare.
    [HarmonyPatch(typeof(Looker), "Update")]
    static class Watching
    {
        static bool Prefix(Looker __instance)
        {
            if (!On)
            {
                return true;
            }
            if (!PhotonNetwork.InRoom || MainCamera.instance == null || __instance.pivot == null)
            {
                return false;
            }
            if (!__instance.hasChecked)
            {
                // Only the master client, and only through the first child of the spot, rolls, so
                // each spot is rolled once. Every Looker still marks itself checked.
                if (PhotonNetwork.IsMasterClient && __instance.transform.GetSiblingIndex() == 0)
                {
                    __instance.ToggleLookers();
                }
                __instance.hasChecked = true;
            }

            Transform view = MainCamera.instance.transform;
            // The pivot turns to face this client's own camera, so each player sees the Looker
            // facing them.
            __instance.pivot.LookAt(view.position);

            // A Looker set never to return counts down on each client, then destroys its pivot and
            // this component.
            if (__instance.neverReturn)
            {
                __instance.selfDestructCounter -= Time.deltaTime;
                if (__instance.selfDestructCounter <= 0f)
                {
                    Object.Destroy(__instance.pivot.gameObject);
                    Object.Destroy(__instance);
                }
                return false;
            }

            __instance.untilSwitch -= Time.deltaTime;
            float dist = Vector3.Distance(view.position, __instance.pivot.position);
            if (Watched(__instance, view))
            {
                // Together with the decrement above, being stared at makes the switch timer run
                // six times faster.
                __instance.untilSwitch -= Time.deltaTime * 5f;
                __instance.hasLookedAtMeFor += Time.deltaTime;
                Stared(__instance);
            }
            // Only the owner flips the active state and broadcasts it, so clients do not flip it
            // against each other.
            if (__instance.view.IsMine && __instance.untilSwitch <= 0f)
            {
                __instance.isActive = !__instance.isActive;
                __instance.view.RPC("RPCA_Switch", RpcTarget.All, __instance.isActive);
            }
            // Coming within 5 sends the Looker away. The RPC is sent each frame for as long as the
            // player is this close and neverReturn is still false.
            if (!__instance.neverReturn && dist < FleeRange)
            {
                __instance.view.RPC("RPCA_CodeRed", RpcTarget.AllBuffered);
            }
            return false;
        }
    }
}

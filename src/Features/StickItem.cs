using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>
/// Sticks: a stick is the <see cref="Item"/> named FireWood, or a spruce branch.
///
/// Using its primary swings it: a third of the stamina bar, a posed swing played on every
/// client with a swing sound, and after the strike delay every character or zombie within the
/// kick's reach and angle is knocked down for four seconds and pushed. A swing can start again
/// once the last one has played out.
/// </summary>
static class StickItem
{
    internal const string PrefabName = "FireWood";
    internal const string SwingPrompt = "SWING";
    internal const float SwingStamina = 0.33f;
    internal const float Knockdown = 4f;
    internal const int ChopStep = 2;
    /// <summary>
    /// Must equal the game's float literal exactly, because the transpiler finds it by value.
    /// </summary>
    const float GameZombieKnockdown = 3f;

    #region Poses

    /// <summary>The swing's poses: the time in seconds, the hand's offset from its rest and the
    /// blade's pitch in degrees. The first and the last hold are the rest.</summary>
    internal static (float at, Vector3 hold, float degrees)[] Swing =
    {
        (0.00f, Vector3.zero,                        0f),
        (0.35f, new Vector3(0.10f,  1.20f, -0.60f),  70f),
        (0.50f, new Vector3(0.00f, -0.60f,  2.20f), -78f),
        (0.65f, new Vector3(0.00f, -0.60f,  1.80f), -78f),
        (1.00f, Vector3.zero,                        0f),
    };

    /// <summary>
    /// Pose 2 is the bottom of the down stroke, so the strike lands 0.50 s into the swing.
    /// </summary>
    internal static float StrikeDelay => Swing[ChopStep].at;
    /// <summary>One second.</summary>
    internal static float SwingSeconds => Swing[^1].at;

    #endregion

    static Item template;
    internal static Item Template => template;
    internal static bool IsStick(Item item) => item != null && template != null &&
                                              (item.itemID == template.itemID || SpruceBranch.IsBranch(item));

    static float readyAt;

    static readonly string[] SwingSounds =
        { "SFXI KickAttempt", "SFXI ScoutMaster Grab Swing 1", "SFXI ScoutMaster Grab Swing 2" };

    /// <summary>Looked up again until one is found: every reload of the scene builds a fresh copy.</summary>
    static SFX_Instance swingSound;
    static bool soundLooked;

    internal static SFX_Instance SwingSound()
    {
        // A destroyed Unity object compares equal to null, so a sound from an unloaded scene
        // triggers a fresh search.
        if (soundLooked && swingSound != null) return swingSound;
        soundLooked = true;
        var loaded = Resources.FindObjectsOfTypeAll<SFX_Instance>();
        // The names are tried in order; the first one loaded wins.
        swingSound = SwingSounds.Select(name => loaded.FirstOrDefault(s => s != null && s.name == name))
                                .FirstOrDefault(s => s != null);
        return swingSound;
    }

    /// <summary>The zombie's knock-down: the game's, or the swing's when that is longer while a
    /// swing strikes.</summary>
    static float ZombieKnockdown(float game, float hit)
    {
        // striking is true only around the Fall call in Strike, so only a swing lengthens the
        // knock-down. With the game's 3 and a hit of 4 the result is 4 during a swing, and 3
        // otherwise.
        return striking ? Mathf.Max(game, hit) : game;
    }

    /// <summary>Whether a swing is striking right now.</summary>
    static bool striking;

    #region Building

    internal static void Build()
    {
        if (!ItemDatabase.TryGetItem(PrefabName, out var item) || item == null)
        {
            Plugin.Log.LogWarning("The cut Stick is missing from the item database; the Stick is not added.");
            return;
        }
        item.UIData.hasMainInteract = true;
        item.UIData.mainInteractPrompt = SwingPrompt;
        item.usingTimePrimary = 0f;
        item.showUseProgress = false;
        // PlayAnimationRPC is sent by name, so the component must be on the item for every client
        // to receive it.
        if (item.GetComponent<Action_PlayItemAnimation>() == null)
        {
            var play = item.gameObject.AddComponent<Action_PlayItemAnimation>();
            play.useRPC = true;
        }
        if (item.TryGetComponent(out LootData loot)) loot.spawnLocations = SpawnPool.None;
        // Read from the prefab before any swing, because SwingMotion rewrites defaultPos on the
        // items it animates.
        restHold = item.defaultPos;
        restFacing = item.defaultForward;
        template = item;
    }

    /// <summary>The stick's hold when the item was built — the rest between swings.</summary>
    static Vector3 restHold, restFacing;

    /// <summary>Postfix on <see cref="Item.StartUsePrimary"/>: a stick swings on its own use.</summary>
    [HarmonyPatch(typeof(Item), nameof(Item.StartUsePrimary))]
    static class SwingOnUse
    {
        static void Postfix(Item __instance)
        {
            if (IsStick(__instance)) TrySwing(__instance, (_, _) => Knockdown);
        }
    }

    /// <summary>Keeps a zombie down for the swing's knock-down: after the game's three seconds
    /// in <c>MushroomZombie.TestCharacterFell</c> the hit's own is passed to
    /// <see cref="ZombieKnockdown"/>.</summary>
    [HarmonyPatch(typeof(MushroomZombie), "TestCharacterFell")]
    static class ZombieStaysDown
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var found = new List<int>();
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Ldc_R4 && code[i].operand is float value && value == GameZombieKnockdown)
                    found.Add(i);
            }
            // Any count but one leaves the method as the game built it rather than patching the
            // wrong constant.
            if (found.Count != 1)
            {
                Plugin.Log.LogWarning($"Stick: the game's 3 s zombie knock-down was found {found.Count} times; zombies keep the game's.");
                return code;
            }
            // Inserted right after the game's 3: argument 2 is pushed and ZombieKnockdown takes
            // both floats and leaves one. The stack keeps its shape, and the fall uses the
            // returned time.
            code.InsertRange(found[0] + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_2),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(StickItem), nameof(ZombieKnockdown))),
            });
            return code;
        }
    }

    /// <summary>A stick's or a torch's played animation is the swing's poses and its sound.</summary>
    [HarmonyPatch(typeof(Action_PlayItemAnimation), "PlayAnimationRPC")]
    static class SwingLook
    {
        static bool Prefix(Action_PlayItemAnimation __instance)
        {
            var item = __instance.GetComponent<Item>();
            // Returning false skips the game's own animation for sticks and torches.
            if (!IsStick(item) && !TorchItem.IsTorch(item)) return true;
            item.StartCoroutine(SwingMotion(item));
            SwingSound()?.Play(item.transform.position);
            return false;
        }
    }

    /// <summary>Every character hit by the last swing.</summary>
    internal static readonly List<Character> LastHits = new();

    /// <summary>How many swings were made.</summary>
    internal static int Swings;

    /// <summary>One swing: the stamina, the poses and the strike. False, the stamina untouched,
    /// when she cannot swing now.</summary>
    internal static bool TrySwing(Item item, System.Func<Character, bool, float> knockdown)
    {
        var scout = item.holderCharacter;
        if (scout == null || !scout.IsLocal || scout.data.dead || !scout.data.fullyConscious ||
            Time.time < readyAt || scout.OutOfRegularStamina()) return false;
        // readyAt is shared by every stick and torch, so one swing blocks the next until its poses
        // end.
        readyAt = Time.time + SwingSeconds;
        Swings++;

        scout.UseStamina(SwingStamina, true, true);
        // The view is the item's own.
        item.photonView.RPC("PlayAnimationRPC", RpcTarget.All);
        item.StartCoroutine(Strike(item, scout, knockdown));
        return true;
    }

    static System.Collections.IEnumerator Strike(Item stick, Character holder, System.Func<Character, bool, float> knockdown)
    {
        yield return new WaitForSeconds(StrikeDelay);

        // Cleared before the checks, so an aborted strike leaves no hits from the previous swing.
        LastHits.Clear();
        // Nothing is struck if the holder died or changed items during the delay.
        if (stick == null || holder == null || holder.data.dead || holder.data.currentItem != stick) yield break;

        var grab = holder.refs.grabbing;
        // These defaults apply when the holder has no grabbing component.
        float reach = grab != null ? grab.kickDistance : 2.5f,
              angle = grab != null ? grab.kickAngle : 55f,
              force = grab != null ? grab.kickForce : 200f,
              range = grab != null ? grab.kickRange : 1f;
        // The look flattened when it points up; every character and zombie tested once.
        var look = holder.data.lookDirection;
        // Only an upward look is flattened, so a downward swing still reaches lower targets. For
        // example, (0, 0.6, 0.8) becomes (0, 0, 1).
        if (look.y > 0f)
        {
            look.y = 0f;
            look.Normalize();
        }

        var zombies = ZombieManager.Instance != null
            ? ZombieManager.Instance.zombies.Where(z => z != null && z.character != null).Select(z => z.character).ToList()
            : new System.Collections.Generic.List<Character>();
        // A zombie's character may also be in AllCharacters; Distinct tests and knocks it down
        // once.
        foreach (var target in Character.AllCharacters.Concat(zombies).Distinct())
        {
            if (target == null || target == holder) continue;
            float distance = Vector3.Distance(holder.Center, target.Center);
            if (distance > reach || Vector3.Angle(look, target.Center - holder.Center) > angle) continue;

            // The impact point lies along the look at the target's distance, not on the target
            // itself.
            var point = holder.Center + look * distance;
            holder.refs.view.RPC("RPCA_KickImpact", RpcTarget.All, point);
            // Set only around Fall so the patched zombie code sees a swing; finally clears it even
            // when Fall throws.
            striking = true;
            try { target.Fall(knockdown(target, zombies.Contains(target)), 0f); }
            finally { striking = false; }
            target.AddForceAtPosition(look * force, point, range);
            LastHits.Add(target);
        }
        Snakes.SwingHits(holder, knockdown(null, true), reach, angle, look);
    }

    /// <summary>Plays the swing's poses on the item, then puts it back at its rest.</summary>
    static System.Collections.IEnumerator SwingMotion(Item item)
    {
        // A stick rests as the stick was built; any other item as its own prefab.
        var rest = restHold;
        var restAim = restFacing;
        if (!IsStick(item) && ItemDatabase.TryGetItem(item.itemID, out var own) && own != null)
        {
            rest = own.defaultPos;
            restAim = own.defaultForward;
        }

        float start = Time.time;
        while (item != null)
        {
            float elapsed = Time.time - start;
            Pose(elapsed, rest, restAim, out var hold, out var facing);
            item.defaultPos = hold;
            item.defaultForward = facing;
            // The last frame snaps exactly to the rest, so easing leaves no remainder.
            if (elapsed >= SwingSeconds) { item.defaultPos = rest; item.defaultForward = restAim; yield break; }
            yield return null;
        }
    }

    /// <summary>The pose at a time, from her rest.</summary>
    internal static void Pose(float time, out Vector3 hold, out Vector3 facing) =>
        Pose(time, restHold, restFacing, out hold, out facing);

    /// <summary>The swing's pose at a time, about the given rest: the hold eased between the
    /// poses, and the facing pitched up or down from the rest's level facing.</summary>
    internal static void Pose(float time, Vector3 restHold, Vector3 restFacing,
                              out Vector3 hold, out Vector3 facing)
    {
        int n = Swing.Length - 1;
        int next = 1;
        while (next < n && time > Swing[next].at) next++;
        var (at, start, startDegrees) = Swing[next - 1];
        var (end, stop, stopDegrees) = Swing[next];
        float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((time - at) / Mathf.Max(end - at, 0.0001f)));
        // Each pose's offset is added to the given rest hold; the first and last are zero, so they sit at the rest.
        hold = restHold + Vector3.Lerp(start, stop, eased);

        float radians = Mathf.Lerp(startDegrees, stopDegrees, eased) * Mathf.Deg2Rad;
        var planted = new Vector3(restFacing.x, 0f, restFacing.z);
        // A rest facing straight up or down has no level part and falls back to forward.
        planted = planted.sqrMagnitude > 1e-6f ? planted.normalized : Vector3.forward;
        facing = planted * Mathf.Cos(radians) + Vector3.up * Mathf.Sin(radians);
    }

    #endregion
}

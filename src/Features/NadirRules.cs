/*
 * Tunes status rules for a game mod: NadirRules halves status recovery while in the Nadir,
 * SpruceNeedles draws cactus thorns and item hits as spruce needles, and StatusEffectPacing spaces
 * out repeated status sounds and screen effects. For needles, StickIn adds a thorn locally and
 * broadcasts its index, StickInItem broadcasts an item-local hit, and the handlers registered by
 * Listen build the needles on every client. The needles and inItems dictionaries are the shared
 * state; Restore and Reset undo it. Listen must run before any needle messages arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace UltimateAscent.Features;

internal static class NadirRules // NadirRules.cs
{
    /// <summary>
    /// The share of the usual recovery of drowsiness, heat, poison and spores: all of it away from
    /// the Nadir, half of it in it.
    /// </summary>
    const float NadirShare = 0.5f;
    /// <summary>
    /// For example, a game rate of 0.02 per second becomes 0.01 inside the Nadir.
    /// </summary>
    internal static float RecoveryShare => Core.Map.InNadir ? NadirShare : 1f;
}

internal static class SpruceNeedles // NadirRules.cs
{
    /// <summary>
    /// Sender and handler use the same names, so these must match on every client.
    /// </summary>
    const string Message = "spruceneedle", ItemMessage = "spruceneedleitem";
    /// <summary>
    /// CactusThorn is the thorn type passed to AddThorn and matched when looking for the new thorn.
    /// </summary>
    internal const int MostInItem = 40; const int CactusThorn = 0;
    const string CactusSpine = "Cactus spine";
    internal static Vector3 Scale => new Vector3(0.6818182f, 0.6818182f, Length);
    internal const float Length = 0.24f, Thickness = 0.015f;
    /// <summary>
    /// TipIn is 0.24 * 0.0625 = 0.015. A needle's centre sits half its length minus TipIn (0.12 -
    /// 0.015 = 0.105) back from the hit.
    /// </summary>
    const float TipIn = Length * 0.0625f;

    /// <summary>
    /// A thorn is shown as a needle exactly while it is a key here; the value keeps the hidden
    /// spine renderer so it can be turned back on.
    /// </summary>
    readonly static Dictionary<ThornOnMe, Spine> needles = new();
    /// <summary>
    /// Each queue is oldest first. Destroyed needles can stay as null entries, which InItem skips
    /// when counting.
    /// </summary>
    readonly static Dictionary<Item, System.Collections.Generic.Queue<GameObject>> inItems = new();
    /// <summary>
    /// Counts successful StickIn calls on this client; Reset leaves it unchanged.
    /// </summary>
    internal static int Stuck { get; private set; }
    internal static bool Shows(ThornOnMe thorn) => thorn != null && needles.ContainsKey(thorn);
    internal static int InItem(Item item) =>
        item != null && inItems.TryGetValue(item, out var needles)
            ? needles.Count(n => n != null)
            : 0;

    /// <summary>
    /// Runs after the game disables a thorn, so its needle is removed and its spine shows again.
    /// </summary>
    [HarmonyPatch(typeof(ThornOnMe), nameof(ThornOnMe.DisableThorn))]
    static class BackToCactus { static void Postfix(ThornOnMe __instance) => Restore(__instance); }

    internal static void Reset()
    {
        // A copy is taken because Restore removes keys while the loop runs.
        foreach (var thorn in needles.Keys.ToList()) Restore(thorn);
        needles.Clear();
        inItems.Clear();
    }

    internal static void Listen()
    {
        // Carries a character's view id and thorn index. Anything malformed, out of range or not
        // stuck in is ignored.
        Core.Net.Handle(Message, a =>
        {
            if (a.Length > 1 && a[0] is int view && a[1] is int at &&
                PhotonView.Find(view) is { } pv && pv.GetComponent<Character>() is { } character &&
                character.refs.afflictions.physicalThorns is { } thorns &&
                at >= 0 && at < thorns.Count && thorns[at] != null && thorns[at].stuckIn) Show(thorns[at]);
        });
        // Carries the item's view id plus a local hit point and a local direction.
        Core.Net.Handle(ItemMessage, a =>
        {
            if (a.Length > 2 && a[0] is int view && a[1] is Vector3 at && a[2] is Vector3 way &&
                PhotonView.Find(view)?.GetComponent<Item>() is { } item) ShowInItem(item, at, way);
        });
    }

    // Stick a needle into the item at the hit (both sent as local coordinates),
    // along its entry direction. Past MostInItem needles in an item, the oldest
    // drops off.
    internal static void StickInItem(Item item, Vector3 point, Vector3 way)
    {
        var view = item != null ? item.GetComponent<PhotonView>() : null;
        // A direction shorter than about 0.001 cannot be normalized reliably, so nothing is sent.
        if (view == null || way.sqrMagnitude < 1e-6f) return;
        // Local coordinates let each client place the needle against its own copy of the item's
        // transform.
        Core.Net.SendAll(ItemMessage, view.ViewID,
            item.transform.InverseTransformPoint(point), item.transform.InverseTransformDirection(way.normalized));
    }

    static void ShowInItem(Item item, Vector3 localAt, Vector3 localWay)
    {
        var way = item.transform.TransformDirection(localWay).normalized;
        var at = item.transform.TransformPoint(localAt);
        var needle = new GameObject("UltimateAscent Spruce Needle");
        needle.transform.SetParent(item.transform, false);
        needle.transform.SetPositionAndRotation(at - way * (Length * 0.5f - TipIn), Quaternion.LookRotation(way));
        var lossy = item.transform.lossyScale;
        // Dividing by the item's lossy scale keeps the needle's world size at Scale; on an item
        // scaled by 2, x becomes 0.34. The 1e-4 floor avoids division by zero.
        needle.transform.localScale = new Vector3(
            Scale.x / Mathf.Max(lossy.x, 1e-4f), Scale.y / Mathf.Max(lossy.y, 1e-4f), Scale.z / Mathf.Max(lossy.z, 1e-4f));
        needle.AddComponent<MeshFilter>().sharedMesh = SpruceLook.Needle;
        needle.AddComponent<MeshRenderer>().sharedMaterial = SpruceLook.Materials[0];

        // Forget items that are gone, and keep only an item's last needles.
        foreach (var gone in inItems.Keys.Where(i => i == null).ToList()) inItems.Remove(gone);
        if (!inItems.TryGetValue(item, out var stuck)) inItems[item] = stuck = new();
        stuck.Enqueue(needle);
        // With MostInItem at 40, adding the 41st needle destroys the oldest.
        while (stuck.Count > MostInItem)
        {
            var drop = stuck.Dequeue();
            if (drop != null) UnityEngine.Object.Destroy(drop);
        }
    }
    // Adds a cactus thorn to the scout at `at` and tells everyone to show the
    // new thorn as a needle.
    internal static bool StickIn(Character scout, Vector3 at)
    {
        var afflictions = scout.refs.afflictions;
        // Snapshot of the stuck cactus thorns, so the one AddThorn creates can be found by
        // difference.
        var before = new HashSet<ThornOnMe>(afflictions.physicalThorns.Where(
            t => t != null && t.type == CactusThorn && t.stuckIn));
        afflictions.AddThorn(at, CactusThorn);
        var index = afflictions.physicalThorns.FindIndex(t =>
            t != null && t.type == CactusThorn && t.stuckIn && !before.Contains(t));
        // If AddThorn left no new stuck cactus thorn, nothing is counted or sent.
        if (index < 0) return false;

        Stuck++;
        // Receivers use this index into their own physicalThorns list for that character.
        Core.Net.SendAll(Message, scout.photonView.ViewID, index);
        return true;
    }

    static void Show(ThornOnMe thorn)
    {
        // Repeated messages for the same thorn build no second needle.
        if (needles.ContainsKey(thorn)) return;

        // The spine is found by its mesh name prefix. Without one, the thorn keeps the game's
        // look.
        var spine = thorn.GetComponentsInChildren<MeshFilter>(true)
            .FirstOrDefault(f => f.sharedMesh != null && f.sharedMesh.name.StartsWith(CactusSpine, StringComparison.Ordinal));
        if (spine == null || !spine.TryGetComponent<MeshRenderer>(out var spineRenderer)) return;

        // `away` is the spine's axis, turned away from the thorn's parent. A short
        // ray back along it finds where it meets the scout's Character layer.
        var size = Compat.Tfa.SizeOf(thorn.character);
        // The ray starts 0.6 × size outside and runs 1.2 × size, ending 0.6 × size inside. The
        // closest hit on this thorn's own character wins; with no hit, the thorn's position is
        // used.
        var from = thorn.transform.position;
        var forward = spine.transform.forward;
        var parent = thorn.transform.parent;
        var outward = parent != null ? from - parent.position : forward;
        var away = Vector3.Dot(forward, outward) >= 0f ? forward : -forward;
        var stuckAt = from;
        var nearest = float.PositiveInfinity;
        foreach (var hit in Physics.RaycastAll(from + away * (0.6f * size), -away, 1.2f * size,
            LayerMask.GetMask("Character"), QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<Character>() != thorn.character || hit.distance >= nearest) continue;
            nearest = hit.distance; stuckAt = hit.point;
        }

        var needle = new GameObject("UltimateAscent Spruce Needle");
        needle.transform.SetParent(thorn.transform, false);
        // The needle sits outside the surface and points inward along -away, scaled by size like
        // the ray.
        needle.transform.SetPositionAndRotation(stuckAt + away * ((Length * 0.5f - TipIn) * size), Quaternion.LookRotation(-away));
        var lossy = thorn.transform.lossyScale;
        needle.transform.localScale = new Vector3(
            Scale.x * size / Mathf.Max(lossy.x, 1e-4f), Scale.y * size / Mathf.Max(lossy.y, 1e-4f), Scale.z * size / Mathf.Max(lossy.z, 1e-4f));
        needle.AddComponent<MeshFilter>().sharedMesh = SpruceLook.Needle;
        needle.AddComponent<MeshRenderer>().sharedMaterial = SpruceLook.Materials[0];

        // The spine is only hidden, not destroyed, so Restore can enable it again.
        spineRenderer.enabled = false;
        needles[thorn] = new Spine { renderer = spineRenderer, needle = needle };
    }

    internal static GameObject? NeedleOf(ThornOnMe? thorn) =>
        thorn != null && needles.TryGetValue(thorn, out var spine) ? spine.needle : null;

    static void Restore(ThornOnMe thorn)
    {
        // Calling this on a thorn that was never shown does nothing.
        if (thorn == null || !needles.TryGetValue(thorn, out var spine)) return;

        needles.Remove(thorn);
        if (spine.needle != null) UnityEngine.Object.Destroy(spine.needle);
        if (spine.renderer != null) spine.renderer.enabled = true;
    }

    private struct Spine { internal MeshRenderer renderer; internal GameObject needle; }
}

internal static class StatusEffectPacing // NadirRules.cs
{
    // Repeated status sounds and screen effects of one kind get spaced out.
    const float Gap = 0.3f, LongGap = 1f;
    /// <summary>
    /// Pacing applies only in the extra ascent; otherwise every call passes.
    /// </summary>
    static bool On => Core.Rules.InExtraAscent;

    /// <summary>
    /// Screen timestamps are shared by all characters and indexed by status type. Sound timestamps
    /// are kept per afflictions object and dropped with it.
    /// </summary>
    static readonly float[] screen = new float[64];
    static ConditionalWeakTable<CharacterAfflictions, float[]> sounds = new();

    static bool Allow(float[] lastPlayed, CharacterAfflictions.STATUSTYPE type)
    {
        var at = (int)type;
        // Injury is never throttled, and types outside the array pass.
        if (type == CharacterAfflictions.STATUSTYPE.Injury || at < 0 || at >= lastPlayed.Length) return true;
        var gap = type is CharacterAfflictions.STATUSTYPE.Hot or CharacterAfflictions.STATUSTYPE.Cold ? LongGap : Gap;
        var now = Time.unscaledTime;
        // Hot played at 5.0 and again at 5.6 is refused (0.6 < 1); another type 0.4 s later is
        // allowed. A stored time later than now never blocks.
        if (now - lastPlayed[at] < gap && now >= lastPlayed[at]) return false;
        lastPlayed[at] = now; return true;
    }

    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.AddStatusFX))]
    static class ScreenEffects
    {
        /// <summary>
        /// Returning false skips the game's method, so the effect is dropped.
        /// </summary>
        static bool Prefix(CharacterAfflictions.STATUSTYPE type) => !On || Allow(screen, type);
    }

    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.StatusSFX))]
    static class Sounds
    {
        static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE sT) =>
            !On || Allow(sounds.GetValue(__instance, _ => new float[64]), sT);
    }
}

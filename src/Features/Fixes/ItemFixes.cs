using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace UltimateAscent.Features.Fixes;

// Item things: drops kept out of walls, dynamite that blows only once, the checkpoint flag past invincibility, and balloons popped by lava and blasts.
internal static class ItemFixes
{
    const float DropRadius = 0.12f;
    const float DropShort = 0.05f;          // how far short of what it would hit a drop stops
    /// <summary>
    /// Example: a hit at 1.0 stops a drop at 0.95. A second drop aimed there in the same frame
    /// backs off to 0.70, then 0.45, and never goes below the dropper's centre.
    /// </summary>
    const float DropApart = 0.25f;          // and two items dropped in one frame are not put onto the same spot

    internal static int DropsMoved, RepeatBlasts, FlagsPastInvincibility, BalloonsPopped;
    internal static string LastPop = "";

    /// <summary>
    /// This grows until Reset clears it, and a key once added blocks every later blast of that
    /// item.
    /// </summary>
    static readonly HashSet<string> exploded = new();

    // The spots already settled this frame, so two drops land apart instead of on each other.
    static readonly List<Vector3> movedThisFrame = new();
    static int movedFrame = -1;

    internal static void Reset()
    {
        exploded.Clear();
        lavas.Clear();
        // Negative infinity makes the next InLava rescan at once.
        lavasFound = float.NegativeInfinity;
    }

    // Every physical layer except characters, plus the invisible walls.
    static int DropMask => HelperFunctions.AllPhysicalExceptCharacter | LayerMask.GetMask("InvisWall");

    // `spot` is where a drop would land; if something solid lies between the dropper and it, the drop is pulled back short of the first hit.
    internal static Vector3 ClearDrop(Character dropper, Vector3 spot)
    {
        if (dropper == null) return spot;
        var start = dropper.Center;
        var toSpot = spot - start;
        float length = toSpot.magnitude;
        // Very short drops are left as they are, which also keeps the division below away from
        // near-zero lengths.
        if (length < 0.05f) return spot;
        var along = toSpot / length;

        var held = dropper.data.currentItem;

        // A cast starting inside what it hits reports distance 0 and point zero; such a hit is skipped.
        float found = float.PositiveInfinity;
        // Only the first 16 hits are kept, and they are not ordered, so the nearest is taken by
        // minimum.
        int hits = Physics.SphereCastNonAlloc(start, DropRadius, along, dropHits, length, DropMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            var cast = dropHits[i];
            if (cast.collider == null) continue;
            if (cast.distance <= 0f && cast.point == Vector3.zero) continue;        // started inside it
            if (cast.collider.GetComponentInParent<Character>() != null) continue;  // another scout is not a wall
            // The dropper's held item does not block its own drop.
            if (held != null && cast.collider.transform.IsChildOf(held.transform)) continue;
            found = Mathf.Min(found, cast.distance);
        }
        // An unobstructed drop is returned unchanged and is not recorded against later drops this
        // frame.
        if (float.IsPositiveInfinity(found)) return spot;
        DropsMoved++;

        // It stops short of what it would hit, and drops from the same frame back off from each other.
        if (movedFrame != Time.frameCount) { movedFrame = Time.frameCount; movedThisFrame.Clear(); }
        float stop = Mathf.Max(0f, found - DropShort);
        var put = start + along * stop;
        // The loop ends at stop zero even if another spot is still close.
        while (stop > 0f && movedThisFrame.Any(p => Vector3.Distance(p, put) < DropApart))
        {
            stop = Mathf.Max(0f, stop - DropApart);
            put = start + along * stop;
        }
        movedThisFrame.Add(put);
        return put;
    }

    // An item blows only once, keyed by its guid, or by its instance when it has none.
    static bool FirstBlast(Item item)
    {
        if (item == null) return true;
        // The prefix keeps instance keys from ever matching a guid's text.
        string key = item.data != null && item.data.guid != System.Guid.Empty ? item.data.guid.ToString() : "view:" + item.GetInstanceID();
        // Add is false for a key already present, so only the first call returns true.
        return exploded.Add(key);
    }

    // Only the balloon's owner pops it.
    static void Pop(TiedBalloon balloon, string why)
    {
        if (balloon == null || !balloon.photonView.IsMine) return;
        BalloonsPopped++;
        LastPop = why;
        balloon.Pop();
    }

    // Below the surface and inside the bounds of any active lava; the lava list is refreshed every two seconds.
    internal static bool InLava(Vector3 spot)
    {
        // New lava is seen within two seconds, and lava destroyed in between shows as null and is
        // skipped.
        if (Time.time - lavasFound > 2f) { lavasFound = Time.time; lavas.Clear(); foreach (var l in UnityEngine.Object.FindObjectsByType<Lava>(FindObjectsSortMode.None)) lavas.Add(l); }
        foreach (var lava in lavas)
        {
            if (lava == null || !lava.isActiveAndEnabled) continue;
            var box = LavaBounds(lava);
            // Zero-sized bounds never match. The box is tested on x and z only, with the lava's
            // own height as the surface.
            if (box.size != Vector3.zero && spot.y < lava.transform.position.y && spot.x >= box.min.x && spot.x <= box.max.x && spot.z >= box.min.z && spot.z <= box.max.z) return true;
        }
        return false;
    }

    static readonly AccessTools.FieldRef<Lava, Bounds> LavaBounds = AccessTools.FieldRefAccess<Lava, Bounds>("bounds");
    static readonly List<Lava> lavas = new();
    static float lavasFound = float.NegativeInfinity;

    // A blast has range and knockback, and is not a spore burst, a drink's burst, a mandrake's, or one from the compatibility layer.
    static bool IsBlast(AOE aoe) => aoe != null && aoe.range > 0f && aoe.knockback > 0f && !A14_Shroomberries.IsSporeBurst(aoe) && !ToxicDrink.IsBurst(aoe) && aoe.GetComponentInParent<Mandrake>() == null && !Compat.Tfa.Spawned(aoe) && !Compat.Tfa.Causing;

    static readonly RaycastHit[] dropHits = new RaycastHit[16];

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DropItemRpc))]
    static class ClearDropFromHand
    {
        /// <summary>
        /// Only the host moves the spot; other clients keep the one given.
        /// </summary>
        static void Prefix(CharacterItems __instance, ref Vector3 spawnPos) { if (PhotonNetwork.IsMasterClient) spawnPos = ClearDrop(__instance.character, spawnPos); }
    }

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DropItemFromSlotRPC))]
    static class ClearDropFromSlot
    {
        static void Prefix(CharacterItems __instance, ref Vector3 spawnPosition) { if (PhotonNetwork.IsMasterClient) spawnPosition = ClearDrop(__instance.character, spawnPosition); }
    }

    // While a carry starts, the item it spawns goes through the drop guard too.
    [ThreadStatic] static Character carrying;

    [HarmonyPatch(typeof(CharacterCarrying), "RPCA_StartCarry")]
    static class BackpackDroppedToCarry
    {
        /// <summary>
        /// The previous value is kept, so a carry started inside another one restores it.
        /// </summary>
        static void Prefix(Character ___character, out Character __state) { __state = carrying; carrying = ___character; }
        /// <summary>
        /// A finalizer runs even when the carry throws, so the marker never outlives the call. The
        /// exception is passed on unchanged.
        /// </summary>
        static Exception Finalizer(Character __state, Exception __exception) { carrying = __state; return __exception; }
    }

    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.InstantiateItemRoom))]
    static class ClearCarryDrop
    {
        static void Prefix(ref Vector3 position) { if (carrying != null) position = ClearDrop(carrying, position); }
    }

    // ---- A dynamite that blows only once ---------------------------------------------------------------------

    [HarmonyPatch(typeof(Dynamite), nameof(Dynamite.RPC_Explode))]
    static class DynamiteOnce
    {
        static bool Prefix(Dynamite __instance)
        {
            bool first = FirstBlast(__instance.item);
            // A repeat is not run, and its object is switched off.
            if (!first) { RepeatBlasts++; __instance.gameObject.SetActive(false); }
            return first;
        }
    }

    [HarmonyPatch(typeof(ItemCooking), nameof(ItemCooking.CookingExplodeImpl))]
    static class CookedDynamiteOnce
    {
        static void Prefix(ItemCooking __instance, out GameObject __state)
        {
            __state = null;
            if (__instance.GetComponent<Dynamite>() == null || FirstBlast(__instance.item)) return;
            RepeatBlasts++;
            __state = __instance.explosionPrefab;
            __instance.explosionPrefab = null;      // the game's own call then blasts nothing
        }
        /// <summary>
        /// The prefab is put back even when the game's call throws, so it is missing for that one
        /// call only.
        /// </summary>
        static Exception Finalizer(ItemCooking __instance, GameObject __state, Exception __exception) { if (__state != null) __instance.explosionPrefab = __state; return __exception; }
    }

    // TryCheckpoint does nothing for an invincible scout, so invincibility is dropped around it and recalculated after.
    [HarmonyPatch(typeof(Character), nameof(Character.TryCheckpoint))]
    static class FlagPastInvincibility
    {
        static void Prefix(Character __instance, out bool __state)
        {
            // This only goes ahead when a checkpoint would really happen, and only then is
            // invincibility recalculated afterwards.
            __state = __instance.data.isInvincible && __instance.WillDoCheckpoint(out _);
            if (!__state) return;
            __instance.data.isInvincible = false;
            __instance.data.isInvincibleMilk = false;
            FlagsPastInvincibility++;
        }

        static Exception Finalizer(Character __instance, bool __state, Exception __exception)
        {
            // Invincibility is recalculated rather than restored, so the scout ends with whatever
            // still applies.
            if (__state) __instance.data.RecalculateInvincibility();
            return __exception;
        }
    }

    // ---- A balloon popped by lava or a blast -----------------------------------------------------------------

    [HarmonyPatch(typeof(TiedBalloonCollision), "OnCollisionEnter")]
    static class BalloonPopsOnLava
    {
        static void Postfix(TiedBalloonCollision __instance, Collision collision)
        {
            if (collision != null && collision.collider != null && ClimbFixes.IsLava(collision.collider.GetComponentInParent<CollisionModifier>()))
                Pop(__instance.tiedBalloon, "lava");
        }
    }

    [HarmonyPatch(typeof(TiedBalloon), "FixedUpdate")]
    static class BalloonPopsInLava
    {
        static void Postfix(TiedBalloon __instance)
        {
            // Ownership is checked first, so other clients never scan for lava here.
            if (__instance != null && __instance.photonView.IsMine && __instance.rb != null && InLava(__instance.rb.position))
                Pop(__instance, "lava");
        }
    }

    [HarmonyPatch(typeof(AOE), "Explode")]
    static class BalloonPopsInBlast
    {
        static void Postfix(AOE __instance)
        {
            if (!IsBlast(__instance)) return;
            var centre = __instance.transform.position;
            // Every client runs this, but Pop acts only for the owner. A copy of the list is
            // walked, so changes Pop makes to it cannot break the loop.
            foreach (var scout in Character.AllCharacters.Where(c => c != null && c.refs != null && c.refs.balloons != null))
                foreach (var balloon in scout.refs.balloons.tiedBalloons.ToList())
                    if (balloon != null && balloon.rb != null && Vector3.Distance(balloon.rb.position, centre) <= __instance.range)
                        Pop(balloon, "blast");
        }
    }
}

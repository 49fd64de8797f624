using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using UltimateAscent.Core;
using UltimateAscent.Compat;

namespace UltimateAscent.Features
{
    /// <summary>Crabs on the shore: they chase climbers who come close, pinch them and knock
    /// the held item out of their hands. They can be eaten raw, and cooked crabs show up as
    /// legs with their own name and icon. They only spawn while their new-mob toggle is on.</summary>
    internal static class Crabs
    {
        // Below this share of the screen they are not drawn at all.
        private const float CullBelow = 0.0025f;
        private const float DrawnSize = 0.35f;
        internal const string PrefabName = "UA_Crab";
        internal const ushort ItemId = 9007;
        internal const string NameKey = "NAME_CRAB";
        internal const string LegNameKey = "NAME_CRAB LEG";
        private const string SpawnerName = "UltimateAscent Crab Spawner";

        internal const int MaxCrabs = 25;
        internal const float NoticeDistance = 2f;
        internal const float MinChaseSeconds = 6f;
        // A climber only counts as back on their feet after being up this long without a break.
        internal const float UpFor = 5f;
        internal const float Speed = 1f;
        internal const float ArriveDistance = 0.4f;
        internal const float MinRest = 0.4f;
        internal const float MaxRest = 1.6f;
        internal const float PinchInjury = 0.1f;
        internal const float PinchPush = 250f;
        internal const float RawHunger = 0.05f;

        private const int SpotTries = 3000;
        private const float SpotSpread = 50f;
        private const float SpotSlope = 35f;
        private const float CrabsApart = 5f;

        private const string ScuttleResource = "UltimateAscent.Crab_scuttle.wav";
        private static readonly string[] PinchResources =
            { "UltimateAscent.Crab_pinch_1.wav", "UltimateAscent.Crab_pinch_2.wav" };
        private static readonly string[] ClickResources =
        {
            "UltimateAscent.Crab_click_1.wav", "UltimateAscent.Crab_click_2.wav",
            "UltimateAscent.Crab_click_3.wav", "UltimateAscent.Crab_click_4.wav",
        };
        private const string IconResource = "UltimateAscent.Crab_icon.png";
        private const string LegIconResource = "UltimateAscent.CrabLeg_icon.png";
        internal const float PinchVolume = 1f;
        internal const float DamageAfterSnap = 0.15f;
        internal const float ClickVolume = 0.4f;
        internal const float ScuttleVolume = 0.2f;
        // How far off each sound can be heard.
        internal const float PinchReach = 22f;
        internal const float ClickReach = 16f;
        internal const float ScuttleReach = 12f;

        internal static int Spawned, PinchesTaken, PinchSounds, ItemsKnockedOut, Flashes,
            SpotsFound, SpotsTried;
        internal static int OnClimb;
        internal static (float Lowest, float Highest) ClimbHeights;

        /// <summary>
        /// Keyed by character and emptied only by Reset. A character never seen down counts as up
        /// at once when standing.
        /// </summary>
        private static readonly Dictionary<Character, float> lastDown = new Dictionary<Character, float>();

        private static AudioClip[] pinches, clicks;
        private static AudioClip scuttle;
        private static bool soundsLoaded;

        internal static void Reset()
            => lastDown.Clear();

        /// <summary>While a run is on: notes when each character was last falling, not fully
        /// conscious or passed out.</summary>
        internal static void Tick()
        {
            // Outside a run, nothing is recorded.
            if (!Rules.InRun) return;
            // Any character seen falling, not fully conscious or passed out gets the current time.
            // UpLongEnough then needs UpFor seconds since that time.
            foreach (var c in Character.AllCharacters)
                if (c != null && c.data != null && (c.data.fallSeconds > 0f
                    || !c.data.fullyConscious || c.data.passedOutOnTheBeach > 0f))
                    lastDown[c] = Time.time;
        }

        /// <summary>Up and around (standing, on their feet, awake) for at least
        /// <see cref="UpFor"/> seconds without stopping.</summary>
        internal static bool UpLongEnough(Character scout)
            => scout != null && scout.data != null && scout.data.fallSeconds <= 0f
               && scout.data.fullyConscious && scout.data.passedOutOnTheBeach <= 0f
               && (!lastDown.TryGetValue(scout, out float down) || Time.time - down >= UpFor);

        /// <summary>On while the crabs' new-mob toggle allows them.</summary>
        internal static bool On => NewMobs.Allowed(NewMobs.CrabsThreat);

        internal static Item Template { get; private set; }
        internal static Texture2D LegIcon { get; private set; }

        /// <summary>At load: a copy of the game's scorpion item, turned into a crab and
        /// registered as its own item. Without a scorpion there are no crabs.</summary>
        internal static void Build()
        {
            // The first item in the database that has a Scorpion component is used.
            var scorpion = SingletonAsset<ItemDatabase>.Instance.Objects
                .FirstOrDefault(i => i != null && i.GetComponent<Scorpion>() != null);
            if (scorpion == null) { Plugin.Log.LogWarning("Crabs: the game's scorpion item was not found; no crabs."); return; }

            var item = ModItems.Copy(scorpion, PrefabName);

            // The crab's behaviour takes the scorpion's place: its fields, and its slot among
            // the PhotonView's observed components.
            GameObject crab = item.gameObject;
            var old = crab.GetComponent<Scorpion>();
            var brain = crab.AddComponent<BeachCrab>();
            // Copies every instance field declared on Mob from the scorpion's component to the
            // crab's. Fields declared only on Scorpion are not copied. This has to happen before
            // the scorpion's component is destroyed below.
            foreach (FieldInfo f in AccessTools.GetDeclaredFields(typeof(Mob)).Where(f => !f.IsStatic))
                f.SetValue(brain, f.GetValue(old));
            var photonView = crab.GetComponent<PhotonView>();
            // The PhotonView's observed list must point at the crab's component instead of the
            // scorpion's. This must happen before the destroy, or the list would keep a destroyed
            // component.
            if (photonView.ObservedComponents != null)
                photonView.ObservedComponents = photonView.ObservedComponents
                    .Select(c => c == old ? brain : c).ToList();
            UnityEngine.Object.DestroyImmediate(old);
            // These are set after the field copy because the copy would otherwise overwrite them
            // with the scorpion's values.
            brain.aggroDistance = NoticeDistance;
            brain.movementSpeed = Speed;
            brain.turnRate = 500f;

            // No run setting switches the crab off.
            foreach (var disable in crab.GetComponentsInChildren<DisableBasedOnRunSettings>(true))
                UnityEngine.Object.DestroyImmediate(disable);

            // The scorpion's body is hidden and its SFX child removed; the crab gets its own look.
            Transform mesh = brain.mesh;
            Transform sfx = mesh.Find("SFX");
            // DestroyImmediate removes the objects now; Destroy would wait for the end of the
            // frame, and the later lookups would still see them.
            if (sfx != null) UnityEngine.Object.DestroyImmediate(sfx.gameObject);
            Transform body = mesh.Find("Body");
            if (body != null) body.gameObject.SetActive(false);
            var look = crab.AddComponent<CrabLook>();
            look.Build(brain, mesh);

            // A single LOD: below CullBelow nothing of the crab is drawn.
            var lod = crab.AddComponent<LODGroup>();
            // Only the crab's own renderers are in the LOD, so the hidden scorpion body is not
            // culled by it.
            lod.SetLODs(new[] { new LOD(CullBelow,
                look.crabRoot.GetComponentsInChildren<Renderer>(true)) });
            lod.localReferencePoint = new Vector3(0f, 0.08f, 0f);
            lod.size = DrawnSize;
            var bugPhobia = crab.GetComponent<BugPhobia>();
            if (bugPhobia != null)
                bugPhobia.defaultGameObjects = new[] { look.crabBody.transform.parent.gameObject };

            // The contact collider (kept from the scorpion), shrunk closer to the crab's size.
            var collider = crab.transform.Find("Collider");
            if (collider != null) { collider.localPosition = new Vector3(0f, 0.08f, 0f);
                                    collider.localScale = new Vector3(0.16f, 0.075f, 0.125f); }

            // The hand anchors move to where the crab's claws are.
            foreach (var (name, side) in new[] { ("Hand_L", -1f), ("Hand_R", 1f) })
            {
                Transform hand = crab.transform.Find(name);
                if (hand != null) hand.localPosition = new Vector3(side * 0.17f, 0.06f, -0.03f);
            }

            // Its own name and icon; the leg icon falls back to the crab's.
            item.UIData.itemName = "Crab";
            var icon = LoadIcon(IconResource, PrefabName);
            if (icon != null) item.UIData.icon = icon;
            LegIcon = LoadIcon(LegIconResource, "UA_CrabLeg") ?? item.UIData.icon;

            // Eating a crab restores RawHunger.
            foreach (var restore in crab.GetComponents<Action_RestoreHunger>())
                restore.restorationAmount = RawHunger;

            // Once cooked, a crab can go in pockets and the backpack.
            if (!crab.TryGetComponent<ItemCooking>(out var cooking))
                cooking = crab.AddComponent<ItemCooking>();
            cooking.additionalCookingBehaviors = cooking.additionalCookingBehaviors.Concat(new[]
                { new CookingBehavior_ModifyEtcStats { canPocket = true, canBackpack = true,
                                                       cookedAmountToTrigger = 1 } }).ToArray();

            // Template stays null when registration fails, and Spawn then places nothing.
            if (ModItems.Register(item, ItemId)) Template = item;
        }

        private static Texture2D LoadIcon(string resource, string name)
            => ModItems.HasResource(resource)
                ? ModItems.LoadTexture(resource, name, TextureWrapMode.Clamp) : null;

        private static void LoadSounds()
        {
            if (soundsLoaded) return;
            // The flag is set before loading, so a failure is never retried. All clips are read in
            // one try, so one bad resource leaves pinches, clicks or scuttle null, and the getters
            // then return null.
            soundsLoaded = true;
            try
            {
                pinches = PinchResources.Select((r, i) =>
                    ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(r), "Crab_pinch_" + (i + 1))).ToArray();
                clicks = ClickResources.Select((r, i) =>
                    ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(r), "Crab_click_" + (i + 1))).ToArray();
                scuttle = ClimbingChalkItem.ReadWav(ClimbingChalkModel.Resource(ScuttleResource), "Crab_scuttle");
            }
            catch (Exception e) { Plugin.Log.LogError("Crabs: their sounds could not be loaded: " + e.Message); }
        }

        /// <summary>
        /// Random.Range with ints excludes the maximum. With two clips, the index is 0 or 1.
        /// </summary>
        internal static AudioClip PinchClip() { LoadSounds(); return pinches == null || pinches.Length == 0 ? null : pinches[UnityEngine.Random.Range(0, pinches.Length)]; }
        internal static AudioClip ClickClip() { LoadSounds(); return clicks == null || clicks.Length == 0 ? null : clicks[UnityEngine.Random.Range(0, clicks.Length)]; }
        internal static AudioClip ScuttleClip { get { LoadSounds(); return scuttle; } }

        internal static bool IsCrab(Item item) => item != null && item.itemID == ItemId;

        /// <summary>How many times a crab has been cooked: from the given instance data when
        /// there is any, else from the item's own cooking component.</summary>
        internal static int Cooked(Item item, ItemInstanceData data = null)
        {
            // Instance data takes precedence. If it has no cooked count, the answer is 0, even
            // when the item's component says otherwise.
            if (data != null)
                return data.TryGetDataEntry(DataEntryKey.CookedAmount, out IntItemData times) ? times.Value : 0;
            return item != null && item.cooking != null ? item.cooking.timesCookedLocal : 0;
        }

        internal static bool BeachGround(Collider ground)
            => !Map.IsOtherBiome(ground, Biome.BiomeType.Shore);

        /// <summary>True unless the ground under a point belongs to a biome other than the
        /// shore.</summary>
        internal static bool OnBeach(Vector3 at)
            => !Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 4f,
                HelperFunctions.terrainMapMask) || BeachGround(hit.collider);

        /// <summary>The pinch's effects, a moment after the snap: an injury, a push and the
        /// held item knocked out of the hands.</summary>
        internal static IEnumerator PinchLands(Character scout, Vector3 forward, Vector3 from)
        {
            yield return new WaitForSeconds(DamageAfterSnap);
            // The scout may have been destroyed or have died during the wait.
            if (scout == null || scout.data.dead) yield break;
            PinchesTaken++;
            scout.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury,
                PinchInjury * NewMobs.Strength, false, true);
            scout.AddForceAtPosition(PinchPush * NewMobs.Strength * forward, from, 2f);
            KnockOutOfHands(scout);
        }

        /// <summary>Drops the held item out and away from the scout, unless it cannot be
        /// dropped, and leaves their hands empty.</summary>
        internal static void KnockOutOfHands(Character scout)
        {
            CharacterItems items = scout != null ? scout.refs.items : null;
            Item held = scout != null ? scout.data.currentItem : null;
            // Nothing happens without a held item and a selected slot.
            if (items == null || held == null || !items.currentSelectedSlot.IsSome) return;
            byte slot = items.currentSelectedSlot.Value;
            ItemSlot itemSlot = scout.player.GetItemSlot(slot);
            // Dropping is refused only when the slot's prefab exists and is marked as not
            // droppable.
            if (itemSlot == null || (itemSlot.prefab != null && !itemSlot.prefab.UIData.canDrop)) return;
            Vector3 away = held.transform.position - scout.Center;
            away.y = 0f;
            Vector3 dropAt = held.transform.position;
            // The direction is flattened, then given a fixed lift. For example, an away of (0.3,
            // 0, 0.4) normalizes to (0.6, 0, 0.8), which gives (0.9, 1.2, 1.2). If the item sits
            // at the scout's centre, the scout's forward is used.
            Vector3 direction = (away.sqrMagnitude > 0.0001f ? away.normalized : scout.transform.forward)
                                * 1.5f + Vector3.up * 1.2f;
            // The drop goes to all clients, and then the local selection is cleared so the hands
            // are empty.
            items.photonView.RPC("DropItemRpc", RpcTarget.All,
                0f, slot, dropAt, direction, held.transform.rotation, itemSlot.data, false);
            items.EquipSlot(Optionable<byte>.None);
            ItemsKnockedOut++;
        }

        internal static List<PhotonView> Spawn(Transform segment)
        {
            var spawned = new List<PhotonView>();
            // Only the master client spawns, and only while the toggle is on and the template
            // exists. Otherwise the list is empty.
            if (segment == null || !PhotonNetwork.IsMasterClient || !On || Template == null) return spawned;
            // Transform changes are pushed to physics so the placement raycasts see the segment
            // where it now is.
            Physics.SyncTransforms();
            foreach (Vector3 at in Places(segment))
            {
                GameObject go = PhotonNetwork.InstantiateItemRoom(PrefabName,
                    at + Vector3.up * 0.1f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), true);
                if (go != null && go.GetComponent<PhotonView>() is PhotonView view) spawned.Add(view);
            }
            Spawned += spawned.Count;
            Plugin.Log.LogInfo($"New mobs: {spawned.Count} crabs on the beach ({OnClimb} on the climb itself, "
                + $"{spawned.Count - OnClimb} on the way to it; {SpotsFound} spots found in {SpotsTried} places looked at).");
            return spawned;
        }

        /// <summary>The way through the beach (toward its end at the campfire).</summary>
        internal static bool Way(out Vector3 start, out Vector3 end, Transform beach = null)
            => Map.WayThrough(beach, 0, out start, out end);

        /// <summary>How far along the way a point is: 0 at the way's start, 1 at its end.</summary>
        internal static float Share(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 axis = end - start;
            axis.y = 0f;
            Vector3 at = point - start;
            at.y = 0f;
            // The result is not clamped: points behind the start give a negative value and points
            // past the end give more than 1. For example, with start (0,0,0), end (10,0,0) and
            // point (4,5,3), the result is 40/100 = 0.4. Ways under 1 m give 0.
            return axis.sqrMagnitude > 1f ? Vector3.Dot(at, axis) / axis.sqrMagnitude : 0f;
        }

        private static List<Vector3> Places(Transform beach)
        {
            var spots = new List<Vector3>();
            if (!Way(out Vector3 start, out Vector3 end, beach))
            { Plugin.Log.LogWarning("Crabs: the beach's spawn points or campfire were not found; no crabs."); return spots; }
            Vector3 axis = end - start;
            axis.y = 0f;
            float length = axis.magnitude;
            // Ways shorter than 1 m get no crabs.
            if (length < 1f) return spots;
            axis /= length;
            // Horizontal and perpendicular to the way, used for the sideways spread.
            Vector3 across = Vector3.Cross(Vector3.up, axis);

            // Rays start 200 m above the higher end and reach 150 m below the lower one. For
            // example, with ends at y 10 and 60, rays start at 260, travel 400 and stop at -140.
            float from = Mathf.Max(start.y, end.y) + 200f;
            float drop = from - Mathf.Min(start.y, end.y) + 150f;
            WaterZone[] waterZones = UnityEngine.Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None);
            var found = new List<(Vector3 At, float Share)>();
            // Always equal to SpotTries, because every try counts even when its ray finds nothing.
            SpotsTried = SpotTries;
            for (int tried = 0; tried < SpotTries; ++tried)
            {
                float share = UnityEngine.Random.value;
                // The sample lands anywhere along the way's length and up to 50 m to either side
                // of it.
                Vector3 ahead = start + axis * (share * length)
                    + across * UnityEngine.Random.Range(-SpotSpread, SpotSpread);
                if (!Physics.Raycast(new Vector3(ahead.x, from, ahead.z), Vector3.down, out RaycastHit hit,
                        drop, HelperFunctions.terrainMapMask)) continue;
                // No spots on slopes too steep to walk.
                if (Vector3.Angle(hit.normal, Vector3.up) > SpotSlope) continue;
                if (!Map.TryGetBiome(hit.collider, out Biome.BiomeType biome) || biome != Biome.BiomeType.Shore)
                    continue;
                if (!LevelAround(hit.point)) continue; // uneven ground
                if (GroundItems.InWater(hit.point, waterZones)) continue;
                found.Add((hit.point, Share(hit.point, start, end)));
            }
            SpotsFound = found.Count;
            // At most MaxCrabs of them, at least CrabsApart apart.
            List<Vector3> result = NewMobs.Place(found, MaxCrabs, CrabsApart, out int climb);
            ClimbHeights = NewMobs.LastClimb;
            ClimbSpots = NewMobs.LastClimbSpots;
            ClimbPlaced = NewMobs.LastClimbPlaced;
            OnClimb = climb;
            return result;
        }

        internal static string ClimbSpots = "";
        internal static List<float> ClimbPlaced = new List<float>();

        /// <summary>The ground 0.6 m from the point, in four directions, lies within 0.4 m of
        /// its height.</summary>
        private static bool LevelAround(Vector3 at)
        {
            for (int side = 0; side < 360; side += 90)
            {
                // Checks four directions, 90° apart, at 0.6 m out. Each ray starts 1 m above the
                // point and goes down 2 m, so ground more than 1 m below is missed and fails the
                // check.
                Vector3 side_at = at + Quaternion.Euler(0f, side, 0f) * Vector3.forward * 0.6f + Vector3.up;
                if (!Physics.Raycast(side_at, Vector3.down, out RaycastHit hit, 2f, HelperFunctions.terrainMapMask)
                    || Mathf.Abs(hit.point.y - at.y) > 0.4f) return false;
            }
            return true;
        }

        /// <summary>When a map is set up: a crab spawner on the shore segment, or on every
        /// shore stage while the builder is active.</summary>
        [HarmonyPatch(typeof(MapHandler), "InitializeMap")]
        private static class EveryMap
        {
            static void Postfix()
            {
                // Without an initialized map that has segments, no spawner is added.
                var mapHandler = MapHandler.ExistsAndInitialized ? MapHandler.Instance : null;
                if (mapHandler == null || mapHandler.segments == null || mapHandler.segments.Length == 0) return;
                // While the builder is active, every shore stage gets a spawner, and the first
                // segment is not used.
                if (Tfa.BuilderActive)
                {
                    foreach (var stage in UltimateAscent.Compat.Tfa.Stages().Where(s => s.Kind == "Shore"))
                        Map.AddSpawner<CrabSpawner>(stage.Terrain, SpawnerName);
                    return;
                }
                // Only the first segment is considered, and only when it is shore.
                MapHandler.MapSegment shore = mapHandler.segments[0];
                if (shore.biome == Biome.BiomeType.Shore)
                    Map.AddSpawner<CrabSpawner>(shore.segmentParent, SpawnerName);
            }
        }

        /// <summary>Crabs choose their targets themselves.</summary>
        [HarmonyPatch(typeof(Mob), "Targeting")]
        private static class Targeting
        {
            static bool Prefix(Mob __instance)
            {
                // Returning false skips the game's own targeting for crabs only.
                if (__instance is BeachCrab crab) { crab.ChooseTarget(); return false; }
                return true;
            }
        }

        /// <summary>A crab's new patrol point off the shore is dropped again.</summary>
        [HarmonyPatch(typeof(Mob), nameof(Mob.GetNewPatrolPos))]
        private static class BeachPatrol
        {
            /// <summary>
            /// The patrol point from before the call is kept so it can be put back.
            /// </summary>
            static void Prefix(Mob __instance, out Vector3 __state) => __state = __instance.patrolPos;
            static void Postfix(Mob __instance, Vector3 __state)
            {
                // A crab's new point that is not on the beach is replaced by the previous one, and
                // its countdown is zeroed.
                if (__instance is BeachCrab && __instance.untilNextPatrolPos > 0f
                    && !Crabs.OnBeach(__instance.patrolPos))
                { __instance.patrolPos = __state; __instance.untilNextPatrolPos = 0f; }
            }
        }

        [HarmonyPatch(typeof(AnimationVFX), nameof(AnimationVFX.PlayVFX))]
        private static class FlashSeen
        {
            static void Postfix(AnimationVFX __instance)
            { if (__instance.GetComponentInParent<BeachCrab>() != null) Flashes++; }
        }

        /// <summary>Cooking never wrecks a crab.</summary>
        [HarmonyPatch(typeof(ItemCooking), nameof(ItemCooking.ChangeStatsCooked))]
        private static class BurntStillFood
        {
            /// <summary>
            /// The flag is cleared on the component before the cooked stats are applied. It stays
            /// cleared for that item afterwards.
            /// </summary>
            static void Prefix(ItemCooking __instance)
            { if (__instance.wreckWhenCooked && IsCrab(__instance.item)) __instance.wreckWhenCooked = false; }
        }

        /// <summary>Cooked crabs show the leg icon in the inventory.</summary>
        [HarmonyPatch(typeof(InventoryItemUI), nameof(InventoryItemUI.SetItem))]
        private static class LegIconInSlot
        {
            static void Postfix(InventoryItemUI __instance, ItemSlot slot)
            {
                if (slot != null && IsCrab(slot.prefab) && Cooked(slot.prefab, slot.data) > 0
                    && LegIcon != null && __instance.icon != null) __instance.icon.texture = LegIcon;
            }
        }

        /// <summary>Cooked crabs go by the leg name.</summary>
        [HarmonyPatch(typeof(Item), nameof(Item.GetItemName))]
        private static class LegName
        {
            static void Postfix(Item __instance, ItemInstanceData data, ref string __result)
            {
                if (IsCrab(__instance) && Cooked(__instance, data) > 0)
                {
                    string whole = __instance.GetName();
                    // Only the base name inside the result is swapped, so anything added around it
                    // stays. An empty name is skipped because string.Replace throws on an empty
                    // old value.
                    if (!string.IsNullOrEmpty(whole)) __result = __result.Replace(whole, LocalizedText.GetText(LegNameKey));
                }
            }
        }
    }

    /// <summary>Spawns the crabs of its segment, once, on the master client.</summary>
    internal sealed class CrabSpawner : MonoBehaviour, ISpawner
    {
        private bool done;

        public List<PhotonView> TrySpawnItems()
        {
            if (done) return new List<PhotonView>();
            // Only the master client marks the spawner as done. A call on another client returns
            // nothing from Spawn and leaves the spawner able to spawn later.
            done = PhotonNetwork.IsMasterClient;
            return Crabs.Spawn(transform.parent);
        }
    }
}

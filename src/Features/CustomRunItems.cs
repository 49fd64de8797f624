using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UltimateAscent.Compat;
using UltimateAscent.Core;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateAscent.Features;

internal static class CustomRunItems
{
    private const string ParasolPrefab = "Parasol";
    private const string GliderPrefab = "Glider";

    internal static bool InCustomRun => Rules.InRun && RunSettings.IsCustomRun;

    // In a custom run a variant gets its share only while its switch is on, and every spawn when the item's own switch is off.
    internal static float VariantShare(string itemPrefab, string variantPrefab, float share)
    {
        if (!RunSettings.IsCustomRun) return share;
        if (!RunSettings.IsItemEnabled(variantPrefab)) return 0f;
        return RunSettings.IsItemEnabled(itemPrefab) ? share : 1f;
    }

    [HarmonyPatch(typeof(RunSettings), nameof(RunSettings.InitModifiableItemNames))]
    private static class OnTheScreen
    {
        // The custom run's item list also gets the mod's items and the variants it spawns, each placed after the item it goes with; the mod's own items are moved there if already listed.
        private static void Postfix()
        {
            var pool = RunSettings.ModifiableItemPrefabs;
            if (pool == null) return;
            if (ItemDatabase.TryGetItem("ClimbingChalk", out var chalkBag)) { ClimbingChalkItem.Prepare(chalkBag); Insert(pool, chalkBag, "Energy Drink"); }
            if (ItemDatabase.TryGetItem("Parasol_Roots Variant", out var parasol)) Insert(pool, parasol, ParasolPrefab);
            if (CherryLollipop.Template != null) Insert(pool, CherryLollipop.Template, "Lollipop");
            if (ItemDatabase.TryGetItem("ScoutCookies_Vanilla", out var scoutCookies) && scoutCookies != null) Insert(pool, scoutCookies, "ScoutCookies");
            // Insert skips items already in the list, so the mod's own items are removed first;
            // otherwise they would stay where they were and never move after their anchor.
            if (ToxicDrink.Template != null) { pool.Remove(ToxicDrink.Template); Insert(pool, ToxicDrink.Template, "Warp Compass"); }
            if (TorchItem.Template != null) { pool.Remove(TorchItem.Template); Insert(pool, TorchItem.Template, "Lantern"); }
            if (AutoParachute.Template != null) { pool.Remove(AutoParachute.Template); Insert(pool, AutoParachute.Template, GliderPrefab); }
        }

        private static void Insert(List<Item> items, Item item, string after)
        {
            if (items.Contains(item)) return;
            var index = items.FindIndex(i => i != null && i.gameObject.name == after);
            // Without the anchor item the item goes at the end.
            items.Insert(index >= 0 ? index + 1 : items.Count, item);
        }
    }

    // While the Custom Run screen spawns its item toggles, the mod's mystical items carry the Mystical tag so they are listed with the others of their kind; the tag is taken off again afterwards.
    [HarmonyPatch(typeof(CustomOptionsWindow), nameof(CustomOptionsWindow.SpawnItemToggles))]
    private static class MysticalOnTheScreen
    {
        /// <summary>
        /// Only items that lacked the tag are recorded, so the finalizer takes it off just those,
        /// and items that already had it keep it.
        /// </summary>
        private static void Prefix(out List<Item>? __state)
        {
            __state = new List<Item>();
            foreach (var item in MysticalItems.Templates())
                if ((item.itemTags & Item.ItemTags.Mystical) == 0)
                {
                    item.itemTags |= Item.ItemTags.Mystical;
                    __state.Add(item);
                }
        }

        /// <summary>
        /// A finalizer also runs when the method throws, so the tag never stays on. Returning
        /// __exception keeps any exception thrown.
        /// </summary>
        private static Exception? Finalizer(List<Item>? __state, Exception? __exception)
        {
            if (__state != null) foreach (var item in __state) item.itemTags &= ~Item.ItemTags.Mystical;
            return __exception;
        }
    }

    // The longer item list pushes the panel's elements below it down, and rows are made shorter if the mystical list would otherwise run past the panel's bottom.
    [HarmonyPatch(typeof(CustomOptionsWindow), nameof(CustomOptionsWindow.SpawnItemToggles))]
    private static class RoomForLongerList
    {
        private const float ShortestRow = 22f;
        private const float BottomMargin = 10f;

        private static int Rows(Transform list, GridLayoutGroup grid)
        {
            var columns = grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount ? Mathf.Max(1, grid.constraintCount) : 1;
            return Mathf.CeilToInt(list.childCount / (float)columns);
        }

        private static float Height(Transform list, GridLayoutGroup grid)
        {
            var rows = Rows(list, grid);
            // padding.bottom is not counted. Example: padding 10, 3 rows of 40, spacing 5 gives 10
            // + 120 + 10 = 140.
            return grid.padding.top + rows * grid.cellSize.y + Mathf.Max(0, rows - 1) * grid.spacing.y;
        }

        // The elements below the list are moved down by the list's overflow; if the mystical list's bottom would fall below the panel's bottom plus BottomMargin, both lists' rows are shortened, down to ShortestRow at most.
        private static void Postfix(CustomOptionsWindow __instance)
        {
            if (__instance.spawnPoolList is not RectTransform drinks || drinks.parent == null || !drinks.TryGetComponent<GridLayoutGroup>(out var grid)) return;
            var panel = drinks.parent;
            var below = new List<RectTransform>();
            for (var i = drinks.GetSiblingIndex() + 1; i < panel.childCount; i++) if (panel.GetChild(i) is RectTransform rect) below.Add(rect);
            if (below.Count == 0) return;
            var drinksTop = Top(drinks, panel);
            // The topmost of the elements below. fit is the room between the list's top and that
            // element. Example: list top 100, element top 20, so fit is 80; a list 140 tall then
            // overflows by 60.
            var fit = drinksTop - below.Max(below => Top(below, panel));
            var stretch = Height(drinks, grid) - fit;
            if (__instance.mysticalSpawnPoolList is RectTransform mystical && mystical.parent == panel && mystical.TryGetComponent<GridLayoutGroup>(out var mysticalGrid) && panel is RectTransform panelRect)
            {
                var bottom = panelRect.rect.yMin + BottomMargin;
                var remaining = Top(mystical, panel) - Mathf.Max(0f, stretch) - Height(mystical, mysticalGrid);
                if (remaining < bottom)
                {
                    // The shortfall is spread over every row of both lists and capped so no row
                    // drops below ShortestRow. Example: 30 short over 3+3 rows shortens each by 5,
                    // from 40 to 35; with a 24 row the cap is 2. Rows at or under ShortestRow give
                    // zero or less, and nothing changes.
                    var shrink = Mathf.Min(grid.cellSize.y - ShortestRow, (bottom - remaining) / Mathf.Max(1, Rows(drinks, grid) + Rows(mystical, mysticalGrid)));
                    if (shrink > 0f)
                    {
                        grid.cellSize = new Vector2(grid.cellSize.x, grid.cellSize.y - shrink);
                        mysticalGrid.cellSize = new Vector2(mysticalGrid.cellSize.x, mysticalGrid.cellSize.y - shrink);
                        // The list's height changed, so the overflow is worked out again before
                        // the elements below are moved.
                        stretch = Height(drinks, grid) - fit;
                    }
                }
            }
            // Overflow under half a unit is ignored, and a list that fits never moves the elements
            // below upward.
            if (stretch <= 0.5f) return;
            foreach (var rect in below) rect.anchoredPosition -= new Vector2(0f, stretch);
        }

        private static float Top(RectTransform rect, Transform panel)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 1 is
            // the top-left corner, taken into the panel's local space.
            return panel.InverseTransformPoint(corners[1]).y;
        }
    }

    // The Roots parasol's toggle is labelled as the lightweight parasol.
    [HarmonyPatch(typeof(CustomOptionItemToggle), nameof(CustomOptionItemToggle.Init))]
    private static class LightweightParasolLabel
    {
        private static void Postfix(CustomOptionItemToggle __instance, Item item)
        {
            if (__instance.text == null || item == null) return;
            if (A14_Items.IsRootsParasol(item)) __instance.text.SetIndex(A14_Items.LightweightParasolKey);
        }
    }

    // In a custom run an item whose variant is switched on stays valid to spawn, so the variant can take its place, as long as its loot data allows it.
    [HarmonyPatch(typeof(Item), nameof(Item.IsValidToSpawn))]
    private static class VariantKeepsItsItem
    {
        private static void Postfix(Item __instance, ref bool __result)
        {
            if (__result || !RunSettings.IsCustomRun || __instance == null) return;
            var item = __instance.gameObject.name;
            var variant = item == "Lollipop" && CherryLollipop.Template != null ? "UA_PinkLollipop"
                : item == "ScoutCookies" ? "ScoutCookies_Vanilla"
                : null;
            // && binds tighter than ||: the result stays false when there is no variant, the
            // variant's switch is off, or loot data exists and refuses the spawn.
            if (variant == null || !RunSettings.IsItemEnabled(variant)
                || __instance.TryGetComponent<LootData>(out var loot) && !loot.IsValidToSpawn()) return;
            __result = true;
        }
    }

    // In a custom run the Roots parasol spawns only with its own switch on and where its loot data allows it.
    [HarmonyPatch(typeof(Item), nameof(Item.IsValidToSpawn))]
    private static class LightweightParasolSwitch
    {
        private static void Postfix(Item __instance, ref bool __result)
        {
            if (!RunSettings.IsCustomRun || !A14_Items.IsRootsParasol(__instance)) return;
            var loot = __instance.GetComponent<LootData>();
            // This sets the result both ways, overriding what the method returned.
            __result = RunSettings.IsItemEnabled("Parasol_Roots Variant") && (loot == null || loot.IsValidToSpawn());
        }
    }
}

internal static class CustomRunThreats
{
    /// <summary>
    /// Relies on eruptions staying fourth in Threats.
    /// </summary>
    internal static RunSettings.SETTINGTYPE Eruptions => Threats[3].Setting;

    // The added toggles must fit the threats' columns: if they would need another column, rows and spacing are made shorter so the column count stays.
    private static void FitColumns(Transform list, int added)
    {
        if (list.GetComponent<GridLayoutGroup>() is not { } grid || grid.startAxis != GridLayoutGroup.Axis.Vertical)
        {
            Plugin.Log.LogWarning("Custom run threats: the Custom Run screen's threats are not in columns as expected (" + string.Join(", ", list.GetComponents<Component>().Select(c => c.GetType().Name)) + "); the last of them may not fit.");
            return;
        }
        var total = 0;
        foreach (Transform toggle in list) if (toggle.gameObject.activeSelf && (!toggle.TryGetComponent<LayoutElement>(out var element) || !element.ignoreLayout)) total++;
        var rows = grid.constraint == GridLayoutGroup.Constraint.FixedRowCount
            ? grid.constraintCount
            : Mathf.Max(1, Mathf.FloorToInt((((RectTransform)list).rect.height - grid.padding.vertical + grid.spacing.y + 0.01f) / (grid.cellSize.y + grid.spacing.y)));
        // The column count comes from the toggles before the copies were added, and it is the
        // count that must stay; at least one column even when none existed before.
        var columns = Mathf.Max(1, Mathf.CeilToInt((total - added) / (float)rows));
        var needed = Mathf.CeilToInt(total / (float)columns);
        if (needed <= rows) return;
        // 0.998 keeps the shortened rows just under the available height, so float rounding cannot
        // push the last toggle into a new column. Example: 8 toggles in 4 rows make 2 columns;
        // with 4 added, 12 need 6 rows, so the scale is 4/6*0.998, about 0.665.
        var shrink = rows / (float)needed * 0.998f;
        grid.cellSize = new Vector2(grid.cellSize.x, grid.cellSize.y * shrink);
        grid.spacing = new Vector2(grid.spacing.x, grid.spacing.y * shrink);
        // With a fixed row count the grid would still open another column unless the constraint
        // grows to the rows now needed.
        if (grid.constraint == GridLayoutGroup.Constraint.FixedRowCount) grid.constraintCount = needed;
    }

    internal static readonly (RunSettings.SETTINGTYPE Setting, string Key, string En, string Ru, RunSettings.SETTINGTYPE After)[] Threats =
    [
        ((RunSettings.SETTINGTYPE)91000, "UA_THREAT_CRABS", "Crabs", "Крабы", RunSettings.SETTINGTYPE.Treacherous),
        ((RunSettings.SETTINGTYPE)91010, "UA_THREAT_SNAKES", "Snakes", "Змеи", RunSettings.SETTINGTYPE.Snake),
        ((RunSettings.SETTINGTYPE)91020, "UA_THREAT_GOATS", "Mountain Goats", "Горные козлы", RunSettings.SETTINGTYPE.MtnGoats),
        ((RunSettings.SETTINGTYPE)91030, "UA_THREAT_ERUPTIONS", "Eruptions", "Извержения", RunSettings.SETTINGTYPE.BigEruption)
    ];

    [HarmonyPatch(typeof(RunSettings), nameof(RunSettings.InitializeDefaultValues))]
    private static class ThreatSettings
    {
        private static void Postfix()
        {
            foreach (var threat in Threats) RunSettings.AddDefaultSetting(threat.Setting, 1, 1);
        }
    }

    // Each threat switch is a copy of the threat toggle it follows (or of the scorpions' one), placed right after it and given the threat's setting and label.
    [HarmonyPatch(typeof(CustomOptionsWindow), nameof(CustomOptionsWindow.Initialize))]
    private static class ThreatToggles
    {
        private static void Postfix(CustomOptionsWindow __instance)
        {
            var toggles = __instance.GetComponentsInChildren<CustomOptionToggle>(true);
            var scorpions = toggles.FirstOrDefault(t => t.settingType == RunSettings.SETTINGTYPE.Scorps);
            if (scorpions == null)
            {
                Plugin.Log.LogWarning("Custom run threats: the Custom Run screen has no threats to copy; the mod's switches are not on it (custom runs keep those threats on).");
                return;
            }
            var added = 0;
            foreach (var threat in Threats)
            {
                // Threats that already have a toggle are skipped, so running Initialize again adds
                // no duplicates.
                if (toggles.Any(t => t.settingType == threat.Setting)) continue;
                // The source must share the scorpions' parent, so every copy lands in the one list
                // FitColumns resizes.
                var source = toggles.FirstOrDefault(t => t.settingType == threat.After && t.transform.parent == scorpions.transform.parent) ?? scorpions;
                var copy = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
                copy.name = threat.Key;
                copy.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
                // The copy carries the source's setting, so it must be replaced.
                copy.GetComponent<CustomOptionToggle>().settingType = threat.Setting;
                foreach (var text in copy.GetComponentsInChildren<LocalizedText>(true)) text.SetIndex(threat.Key);
                added++;
            }
            if (added > 0) FitColumns(scorpions.transform.parent, added);
        }
    }
}

// On Ascent 25 with tornadoes on, the master client spawns extra tornadoes near a random living player, the next one 40-140 seconds after each spawn. They wander over the ground inside the invisible walls instead of following the map's tornado paths, and are removed while the weather is excluded.
internal static class ExtraTornadoes
{
    internal const string Marker = "UltimateAscent.tornado";

    /// <summary>
    /// The first attempt comes 5 seconds after a reset.
    /// </summary>
    internal static void Reset() => untilNext = 5f;

    internal static bool IsCustom(Tornado tornado)
    {
        // Falls back to the component when the view field is not set.
        var view = tornado.view != null ? tornado.view : tornado.GetComponent<PhotonView>();
        var data = view != null ? view.InstantiationData : null;
        return data is { Length: >= 1 } && data[0] is string { } marker && marker == Marker;
    }

    internal static void Tick()
    {
        if (!Rules.Enabled(25) || !Rules.Hazard(RunSettings.SETTINGTYPE.Tornado) || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient
            || A25_AllWeather.Excluded || LoadingScreenHandler.loading || !MapHandler.ExistsAndInitialized || Tfa.RestPaused) return;
        untilNext -= Time.deltaTime;
        if (untilNext > 0f) return;
        // A failed attempt, where no player has ground to spawn on, is retried 5 seconds later.
        // Only a spawn waits 40-140 seconds.
        untilNext = 5f;
        var candidates = new List<Character>();
        foreach (var character in Character.AllCharacters)
            if (character != null && !character.isBot && !character.isScoutmaster && character.data != null && !character.data.dead) candidates.Add(character);
        while (candidates.Count > 0)
        {
            // Players are drawn at random without repeats, so each is tried at most once per
            // attempt.
            var index = UnityEngine.Random.Range(0, candidates.Count);
            var player = candidates[index];
            candidates.RemoveAt(index);
            if (!Boundary.TrySpawn(player.Center, out var position)) continue;
            // The marker in the instantiation data is how every client's IsCustom tells the extra
            // tornadoes from the map's.
            var view = PhotonNetwork.Instantiate("Tornado", position, Quaternion.identity, 0, new object[] { Marker }).GetComponent<PhotonView>();
            view.RPC("RPCA_InitTornado", RpcTarget.All, view.ViewID);
            untilNext = UnityEngine.Random.Range(40f, 140f);
            Plugin.Debug("Ascent 25: spawned an extra tornado near " + player.characterName + ".");
            return;
        }
    }

    // Seconds until the next spawn attempt.
    private static float untilNext = 5f;

    // The extra tornado picks no path targets.
    [HarmonyPatch(typeof(Tornado), nameof(Tornado.TargetSelection))]
    private static class NoPathTargets
    {
        private static bool Prefix(Tornado __instance) => !IsCustom(__instance);
    }

    // The extra tornado wanders toward random ground points: its owner steers it, every client moves it.
    [HarmonyPatch(typeof(Tornado), nameof(Tornado.Movement))]
    private static class Wander
    {
        private static bool Prefix(Tornado __instance)
        {
            if (!IsCustom(__instance)) return true;
            __instance.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            // A new state has target zero and remaining zero, so the owner picks a target on the
            // first frame.
            var state = states.GetOrCreateValue(__instance);
            if (__instance.view != null && __instance.view.IsMine)
            {
                state.remaining -= Time.deltaTime;
                if (state.remaining <= 0f)
                {
                    // On failure the target is the tornado's own position, the direction is zero,
                    // and the velocity eases to a stop until the next pick.
                    Boundary.TryTarget(__instance.tornadoPos, out state.target);
                    state.remaining = 5f;
                }
                __instance.vel = FRILerp.Lerp(__instance.vel, (state.target - __instance.tornadoPos).Flat().normalized * 15f, 0.15f, true);
            }
            // Every client moves the tornado by the velocity it has, at half of it, and only the
            // owner changes that velocity.
            __instance.tornadoPos = Boundary.Step(__instance.tornadoPos, __instance.tornadoPos + __instance.vel * Time.deltaTime * 0.5f, Time.deltaTime, out var blocked);
            if (blocked)
            {
                // A blocked step stops the tornado and has a new target picked at once.
                state.remaining = 0f;
                __instance.vel = Vector3.zero;
            }
            __instance.transform.position = __instance.tornadoPos;
            // The game's own movement is skipped.
            return false;
        }

        // A wander state per tornado.
        private static readonly ConditionalWeakTable<Tornado, State> states = new();

        private sealed class State
        {
            internal Vector3 target;
            internal float remaining;
        }
    }

    // While the weather is excluded, the extra tornado is destroyed by its owner and hidden on the other clients.
    [HarmonyPatch(typeof(Tornado), "Update")]
    private static class LeaveInTheNadir
    {
        private static bool Prefix(Tornado __instance)
        {
            if (!A25_AllWeather.Excluded || !IsCustom(__instance)) return true;
            var photon = __instance.view != null ? __instance.view : __instance.GetComponent<PhotonView>();
            // Only the owner can destroy the networked object. The other clients hide their copy
            // meanwhile.
            if (photon != null && photon.IsMine) PhotonNetwork.Destroy(__instance.gameObject);
            else __instance.gameObject.SetActive(false);
            return false;
        }
    }

    // Nor does it run its physics update meanwhile.
    [HarmonyPatch(typeof(Tornado), nameof(Tornado.FixedUpdate))]
    private static class NoPullInTheNadir
    {
        private static bool Prefix(Tornado __instance) => !A25_AllWeather.Excluded || !IsCustom(__instance);
    }

    // Where the extra tornado may go: on the map's ground, kept clear of the invisible walls.
    internal static class Boundary
    {
        private static readonly int WallMask = LayerMask.GetMask("InvisWall");
        private static readonly int GroundMask = LayerMask.GetMask("Terrain", "Map");

        // How far the tornado keeps from an invisible wall.
        private const float WallClearance = 12f;

        // The point reached along the way toward the desired one, stopped short of the first wall in the way.
        private static Vector3 ClipToWalls(Vector3 origin, Vector3 desired)
        {
            // The distance is horizontal only; height is left to the ground.
            var offset = desired - origin; offset.y = 0f;
            var distance = offset.magnitude;
            if (distance < 0.001f) return origin;
            var direction = offset / distance;
            var eye = origin + Vector3.up * 2f;
            var allowed = distance;
            // The ray reaches WallClearance past the desired point, so a wall just beyond it still
            // holds the tornado back. Example: a wall 20 ahead and a desired step of 15 allow only
            // 8.
            if (Physics.Raycast(eye, direction, out var ray, distance + WallClearance, WallMask, QueryTriggerInteraction.Collide)) allowed = Mathf.Min(allowed, Mathf.Max(0f, ray.distance - WallClearance));
            // The sweep, WallClearance wide, catches walls off to the side of the straight line.
            if (Physics.SphereCast(eye, WallClearance, direction, out var sweep, distance, WallMask, QueryTriggerInteraction.Collide)) allowed = Mathf.Min(allowed, Mathf.Max(0f, sweep.distance - 0.1f));
            return origin + direction * allowed;
        }

        // The topmost of the map's ground at or near the point.
        private static bool TryGround(Vector3 point, out Vector3 ground)
        {
            // The ray covers 200 above to 100 below the point, and a hit more than 100 away in
            // height is refused.
            if (Physics.Raycast(point + Vector3.up * 200f, Vector3.down, out var hit, 300f, GroundMask, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.point.y - point.y) <= 100f)
            {
                ground = hit.point;
                return true;
            }
            ground = point;
            return false;
        }

        private static bool TryRandom(Vector3 origin, float spread, float minDistance, int attempts, out Vector3 position)
        {
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                var candidate = origin + new Vector3(UnityEngine.Random.Range(-spread, spread), 0f, UnityEngine.Random.Range(-spread, spread));
                // The candidate is clipped at walls before the ground is looked for, so a point
                // never lies past a wall.
                if (!TryGround(ClipToWalls(origin, candidate), out position)) continue;
                var away = position - origin;
                away.y = 0f;
                // The minimum distance is horizontal. After all attempts fail, the position is the
                // origin and the result false.
                if (away.sqrMagnitude >= minDistance * minDistance) return true;
            }
            position = origin;
            return false;
        }

        // Where the next extra tornado appears: on the ground, away from the player it spawns around.
        internal static bool TrySpawn(Vector3 anchor, out Vector3 position) => TryRandom(anchor, 200f, 30f, 12, out position);

        // Where the extra tornado next heads.
        internal static bool TryTarget(Vector3 current, out Vector3 position) => TryRandom(current, 150f, 2f, 8, out position);

        // The tornado's next position: clipped at walls and eased toward the ground's height. blocked is set when the way was clipped or no ground was found there.
        internal static Vector3 Step(Vector3 current, Vector3 desired, float deltaTime, out bool blocked)
        {
            var to = ClipToWalls(current, desired);
            // Any clipping over a thousandth of a unit counts as blocked.
            blocked = (to - desired).sqrMagnitude > 0.000001f;
            if (!TryGround(to, out var ground))
            {
                blocked = true;
                // Without ground the tornado stays where it is.
                return current;
            }
            // The height is eased, not snapped. Example: at deltaTime 0.02 it closes 1% of the gap
            // each frame.
            to.y = Mathf.Lerp(current.y, ground.y, 0.5f * deltaTime);
            return to;
        }
    }
}

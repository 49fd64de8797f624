/*
 * Registers a copy of the game's Backpack item and uses Harmony patches to give backpacks six item
 * slots. While On (offline and enabled), every backpack grows to six; otherwise only the copy
 * does, and in multiplayer rooms with that setting on, the crashed plane's spawner hands the copy
 * out. Every IsSix check compares against the template that Build sets, and it is false while the
 * template is null. Slot arrays are grown lazily by Ensure wherever the game reads backpack data,
 * deserialization is replaced so it accepts any length, and the visuals loop and the wheel are
 * widened to match. Tick swaps the game prefab's icon, and Load reads a model whose meshes and
 * pouch positions replace the game's on the ground, in the hand and on the back, with the game's
 * own values kept so they can be put back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UltimateAscent.Core;
using UnityEngine;
using Zorro.Core.Serizalization;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace UltimateAscent.Features;

// A copy of the game's own Backpack whose wheel has six slots. It replaces the backpack the
// crashed plane hands out at the start of the climb. When it is not in play, backpacks keep
// the game's four slots, looks and names.
internal static class SixSlotBackpack
{
    internal const int Slots = 6;
    internal const string PrefabName = "UA_SixSlotBackpack";
    internal const string ItemName = "Six-Slot Backpack";
    internal const string NameKey = "NAME_SIX-SLOT BACKPACK";
    /// <summary>
    /// Registered through ModItems.Register in Build; if that registration fails, template stays
    /// null and the copy has no effect.
    /// </summary>
    internal const ushort ItemId = 9006;
    // Cloning the six-slot backpack petrifies the one who does it.
    internal const int ClonePetrify = 100;
    // The start backpack spawns with a SingleItemSpawner under the crashed plane.
    private const string StartSpawnerParent = "crashed plane";
    private const string GameBackpack = "Backpack"; // the vanilla Backpack prefab

    /// <summary>
    /// Set only by Build after a successful registration; every IsSix overload returns false while
    /// it is null.
    /// </summary>
    private static Item? template;
    /// <summary>
    /// Counts how often the start spawner was redirected to the copy; it is only ever incremented
    /// here.
    /// </summary>
    internal static int SpawnedAtStart;
    private const string MeshResource = "UltimateAscent.SixSlotBackpack.bin";
    private const string IconResource = "UltimateAscent.SixSlotBackpack_icon.png";
    private const string WornMeshName = "Cube";
    private const string GroundMeshName = "Backpack_Ground";
    /// <summary>
    /// Angle in degrees of the wheel's slice 0; the six pouch slices follow it in steps of 360/7.
    /// </summary>
    private const float WearAngle = 135f;
    private const float IconTurn = 23.8f;

    /// <summary>
    /// Sibling objects of the wheel's slices that Arrange appends, giving seven slices: index 0
    /// plus six slots.
    /// </summary>
    private static readonly string[] SpareSlices = ["UI_BackpackSegment (6)", "UI_BackpackSegment (7)"];
    /// <summary>
    /// In Arrange, entry p places slice SlotOrder[p]+1 at sector p+1, so slice 6 (content slot 5)
    /// comes right after slice 0 and slice 5 (content slot 4) comes last.
    /// </summary>
    private static readonly int[] SlotOrder = [5, 3, 1, 0, 2, 4]; // content slot -> pouch

    // The game's unexpanded wheel angles, so the vanilla look can be put back.
    private static readonly Dictionary<BackpackWheelSlice, (Quaternion slice, Quaternion image)> gameAngles = [];

    [HarmonyPatch(typeof(BackpackData), nameof(BackpackData.Init))]
    private static class SixSlots
    {
        private static void Prefix(BackpackData __instance)
        {
            // While On, this gives backpack data a six-long array before the game's Init runs; an
            // existing array of six or more is left alone.
            if (On && (__instance.itemSlots == null || __instance.itemSlots.Length < Slots))
                __instance.itemSlots = new ItemSlot[Slots];
        }
    }

    // Backpacks are deserialized into an array as long as the sender's: resize to whatever
    // arrived (never below six when on, never shrinking), and empty the slots it did not cover.
    [HarmonyPatch(typeof(BackpackData), nameof(BackpackData.DeserializeValue))]
    private static class ReadSixSlots
    {
        /// <summary>
        /// Replaces the game's method entirely by returning false. Example: On, four slots sent,
        /// four held gives wanted = max(6,4,4) = 6, so the array grows to six, slots 0 to 3 take
        /// the sent items and slots 4 and 5 are emptied. An item ID missing from the database sets
        /// that slot to no item but still passes on its data.
        /// </summary>
        private static bool Prefix(BackpackData __instance, BinaryDeserializer deserializer)
        {
            var sent = default(InventorySyncData);
            sent.Deserialize(deserializer);
            var wanted = System.Math.Max(System.Math.Max(On ? Slots : 4, sent.slots.Length), __instance.itemSlots?.Length ?? 0);
            if (__instance.itemSlots == null || __instance.itemSlots.Length < wanted)
                System.Array.Resize(ref __instance.itemSlots, wanted);
            for (byte i = 0; i < __instance.itemSlots.Length; i++)
            {
                // Array.Resize leaves new entries null, so each one gets an ItemSlot whose index
                // matches its position.
                __instance.itemSlots[i] ??= new ItemSlot(i);
                if (i < sent.slots.Length)
                    __instance.itemSlots[i].SetItem(ItemDatabase.TryGetItem(sent.slots[i].ItemID, out var conveyed) ? conveyed : null, sent.slots[i].Data);
                else
                    __instance.itemSlots[i].EmptyOut();
            }
            return false;
        }
    }

    // RefreshVisuals loops over four slots; let the backpack's own data say how many.
    [HarmonyPatch(typeof(BackpackVisuals), nameof(BackpackVisuals.RefreshVisuals))]
    private static class ShowAllSlots
    {
        /// <summary>
        /// Rewrites the loop bound: an ldc.i4.4 directly followed by a less-than branch or
        /// comparison becomes ldarg.0 plus a call to SlotCount, so the bound is read from this
        /// backpack's own data. Labels move to the new first instruction so that jumps into the
        /// comparison still land there. Anything other than exactly one match throws, which fails
        /// the patch rather than widening the wrong loop.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var count = 0;
            for (var i = 0; i + 1 < code.Count; i++)
            {
                var bound = code[i + 1].opcode;
                if (code[i].opcode != OpCodes.Ldc_I4_4 ||
                    (bound != OpCodes.Blt && bound != OpCodes.Blt_S && bound != OpCodes.Clt)) continue;
                code[i] = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[i]); // one count per backpack
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SixSlotBackpack), nameof(SlotCount))));
                count++;
            }
            if (count != 1)
                throw new System.InvalidOperationException($"the backpack's four-slot loop was not found ({count} matches); backpacks show only four items.");
            return code;
        }
    }

    // The game opens the wheel with four slots; a six-slot backpack asks for six.
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.OpenBackpackWheel))]
    private static class SixSlotWheel
    {
        /// <summary>
        /// Only the Backpack type is touched. The data is grown before the wheel opens so that all
        /// six slots the wheel shows exist.
        /// </summary>
        private static void Prefix(BackpackReference backpackReference, ref int slotCount, BackpackSlot.BackpackType backpackType)
        {
            if (backpackType != BackpackSlot.BackpackType.Backpack) return;
            if (!On && !IsSix(backpackReference)) return;
            slotCount = Slots;
            Ensure(backpackReference.GetData());
        }
    }

    [HarmonyPatch(typeof(BackpackWheel), nameof(BackpackWheel.InitWheel))]
    private static class SevenSlices
    {
        private static void Prefix(BackpackWheel __instance, int slotCount)
        {
            // Arrange also runs once game angles are recorded, so a wheel that was expanded for a
            // six-slot backpack is turned back for a four-slot one; expand is true only when six
            // or more slots are asked for.
            if (On || slotCount >= Slots || gameAngles.Count > 0) Arrange(__instance, slotCount >= Slots);
        }

        private static void Postfix(BackpackWheel __instance, int slotCount)
        {
            var slices = __instance.slices;
            // Hides every slice past the requested count, but never index 4 or lower. For four
            // slots, slices 5 and 6 are hidden; for six, the loop starts at 7 and hides nothing on
            // a seven-slice wheel.
            for (var i = System.Math.Max(slotCount + 1, 5); slices != null && i < slices.Length; i++)
                if (slices[i] != null) slices[i].gameObject.SetActive(false);
        }
    }

    [HarmonyPatch(typeof(BackpackReference), nameof(BackpackReference.GetData))]
    private static class SixInReference
    {
        private static void Postfix(BackpackReference __instance, BackpackData __result)
        {
            // Grows the data only for six-slot references; other backpacks keep the length the
            // game gave them.
            if (IsSix(__instance)) Ensure(__result);
        }
    }

    /// <summary>
    /// GetBackpackData is not public in the game, so the patch names it by string.
    /// </summary>
    [HarmonyPatch(typeof(ItemBackpackVisuals), "GetBackpackData")]
    private static class SixInItemVisuals
    {
        private static void Postfix(ItemBackpackVisuals __instance, BackpackData __result)
        {
            if (IsSix(__instance.GetComponent<Item>())) Ensure(__result);
        }
    }

    [HarmonyPatch(typeof(BackpackOnBackVisuals), "GetBackpackData")]
    private static class SixOnBack
    {
        /// <summary>
        /// Grows the worn backpack's data before the game reads it to draw the backpack on the
        /// back.
        /// </summary>
        private static void Prefix(BackpackOnBackVisuals __instance) => EnsureWorn(__instance.character);
    }

    [HarmonyPatch(typeof(Backpack), nameof(Backpack.RPCAddItemToBackpack))]
    private static class SixWhenStashed
    {
        /// <summary>
        /// The Item overload of Ensure grows the data only for the six-slot copy, so slots 4 and 5
        /// exist before the add runs.
        /// </summary>
        private static void Prefix(Backpack __instance) => Ensure(__instance);
    }

    [HarmonyPatch(typeof(CharacterBackpackHandler), nameof(CharacterBackpackHandler.RPCAddItemToCharacterBackpack))]
    private static class SixWhenStashedOnBack
    {
        private static void Prefix(CharacterBackpackHandler __instance) => EnsureWorn(__instance.character);
    }

    // A dropped six-slot backpack spawns as itself, not as the game's backpack.
    [HarmonyPatch(typeof(BackpackSlot), nameof(BackpackSlot.GetPrefabName))]
    private static class StaysSixWhenDropped
    {
        private static void Postfix(BackpackSlot __instance, ref string __result)
        {
            // Uses the prefab's own object name so that the drop respawns the copy and not the
            // game's Backpack.
            if (__instance.backpackType == BackpackSlot.BackpackType.Backpack && IsSix(__instance.prefab))
                __result = __instance.prefab.gameObject.name;
        }
    }

    // The crashed plane's backpack spawner hands out the six-slot backpack instead.
    [HarmonyPatch(typeof(SingleItemSpawner), nameof(SingleItemSpawner.TrySpawnItems))]
    private static class AtTheStart
    {
        /// <summary>
        /// Redirects only a spawner whose prefab is named Backpack and whose parent object is named
        /// crashed plane, and only when SpawnsInThisClimb holds, which also guarantees that
        /// template is set. The original prefab is kept in __state.
        /// </summary>
        private static void Prefix(SingleItemSpawner __instance, out GameObject? __state)
        {
            __state = null;
            if (__instance.prefab == null || __instance.prefab.name != GameBackpack ||
                __instance.transform.parent == null || __instance.transform.parent.name != StartSpawnerParent ||
                !SpawnsInThisClimb) return;
            __state = __instance.prefab;
            __instance.prefab = template!.gameObject;
            SpawnedAtStart++;
        }

        /// <summary>
        /// Runs even when TrySpawnItems throws and puts the original prefab back on the spawner;
        /// returning the exception lets it propagate unchanged.
        /// </summary>
        private static System.Exception? Finalizer(SingleItemSpawner __instance, GameObject? __state, System.Exception? __exception)
        {
            if (__state != null) __instance.prefab = __state;
            return __exception;
        }
    }

    // Cloning the six-slot backpack petrifies the cloner.
    [HarmonyPatch(typeof(Action_CloneSelectedItem), nameof(Action_CloneSelectedItem.RunAction))]
    [HarmonyPriority(Priority.Last)]
    private static class DeadlyToClone
    {
        /// <summary>
        /// Priority.Last orders this prefix after other prefixes on the method. It acts only for
        /// the local holder: it repeats the interaction raycast over the action's range and, when
        /// the raycast hits the six-slot copy, saves both petrify values and raises them to
        /// ClonePetrify.
        /// </summary>
        private static void Prefix(Action_CloneSelectedItem __instance, out int[]? __state)
        {
            __state = null;
            var holder = __instance.item != null ? __instance.item.holderCharacter : null;
            if (template == null || holder == null || !holder.IsLocal || Interaction.instance == null) return;
            Interaction.instance.DoInteractableRaycasts(out var target, __instance.range, false);
            if (target is Item item && IsSix(item))
            {
                __state = [__instance.petrify, __instance.petrifyMystical];
                __instance.petrify = ClonePetrify;
                __instance.petrifyMystical = ClonePetrify;
            }
        }

        /// <summary>
        /// Restores both saved values whether or not RunAction threw, so cloning any other item
        /// uses the action's normal amounts.
        /// </summary>
        private static System.Exception? Finalizer(Action_CloneSelectedItem __instance, int[]? __state, System.Exception? __exception)
        {
            if (__state != null)
            {
                __instance.petrify = __state[0];
                __instance.petrifyMystical = __state[1];
            }
            return __exception;
        }
    }

    /// <summary>
    /// Compares item IDs, so any instance of the copy matches, and nothing matches before Build.
    /// </summary>
    internal static bool IsSix(Item item) => item != null && template != null && item.itemID == template.itemID;
    internal static bool HoldsSix(Item prefab)
    {
        if (IsSix(prefab)) return true;
        // True for the copy, and while On for every Backpack-type prefab, since all of them then
        // get six slots.
        return On && prefab is Backpack backpack && backpack.backpackType == BackpackSlot.BackpackType.Backpack;
    }
    /// <summary>
    /// Holds only in offline mode and never while AsMultiplayer is set; a missing config entry
    /// counts as enabled.
    /// </summary>
    internal static bool On => PhotonNetwork.OfflineMode && !AsMultiplayer && (Plugin.SixSlotBackpack is null || Plugin.SixSlotBackpack.Value);

    // The game's Backpack prefab shows the six-slot icon while the six-slot backpack is on.
    internal static void Tick()
    {
        var show = On && Icon() != null;
        // Nothing to do when the state is unchanged, unless the icon should show and the prefab
        // has not been found yet.
        if (show == iconShown && (!show || backpackPrefab != null)) return;

        // The game prefab and its original icons are fetched on the first change to showing; if
        // the prefab cannot be found, iconShown stays as it was, so the next Tick tries again.
        if (backpackPrefab == null)
        {
            var prefab = Resources.Load<GameObject>("0_Items/Backpack");
            backpackPrefab = prefab != null ? prefab.GetComponent<Item>() : null;
            if (backpackPrefab == null) return;
            gameIcon = backpackPrefab.UIData.icon;
            gameAltIcon = backpackPrefab.UIData.altIcon;
        }

        SetIcon(backpackPrefab, show);
        iconShown = show;
    }

    private static void SetIcon(Item item, bool six)
    {
        // Showing false needs gameIcon, which Tick records before its first call; altIcon is left
        // alone when the game had none.
        item.UIData.icon = six ? icon! : gameIcon!;
        if (gameAltIcon != null) item.UIData.altIcon = six ? icon! : gameAltIcon;
    }

    internal static bool AsMultiplayer;
    private static Texture2D? icon, gameIcon, gameAltIcon;
    private static bool iconFailed, iconShown;
    private static Item? backpackPrefab;
    internal static bool SpawnForTests;
    internal static Item? Template => template;

    private static Texture2D? Icon()
    {
        // Loads the embedded icon once; a failed load is remembered and not retried, so Icon stays
        // null from then on.
        if (icon == null && !iconFailed)
        {
            icon = ModItems.LoadTexture(IconResource, "SixSlotBackpack_icon", TextureWrapMode.Clamp);
            iconFailed = icon == null;
        }
        return icon;
    }

    // The backpack's own data says how big it is.
    private static int SlotCount(BackpackVisuals visuals) => visuals.backpackData?.itemSlots?.Length ?? 4;

    private static bool IsSix(BackpackReference reference)
    {
        // A World reference checks the item on its view; any other type checks the backpack in the
        // wearing character's slot.
        if (!reference.exists || template == null) return false;
        if (reference.type == BackpackReference.BackpackType.World) return IsSix(reference.view.GetComponent<Item>());
        var wearer = reference.view.GetComponent<Character>();
        return wearer != null && IsSix(wearer.player.backpackSlot.prefab);
    }

    // Grows a backpack's data to six slots, keeping what is already there.
    internal static void Ensure(BackpackData? data)
    {
        // Null data and arrays of six or more are returned untouched, so this never shrinks an
        // array. Example: four slots become six, with new ItemSlots at indices 4 and 5; a null
        // array becomes six fresh slots.
        if (data == null || (data.itemSlots != null && data.itemSlots.Length >= Slots)) return;
        var slots = data.itemSlots;
        var filled = slots == null ? 0 : slots.Length;
        System.Array.Resize(ref data.itemSlots, Slots);
        for (byte i = (byte)filled; i < Slots; i++) data.itemSlots[i] = new ItemSlot(i);
    }

    private static void Ensure(Item backpack)
    {
        if (IsSix(backpack)) Ensure(backpack.GetData<BackpackData>(DataEntryKey.Backpack));
    }

    private static void EnsureWorn(Character? wearer)
    {
        var slot = wearer != null && wearer.player != null ? wearer.player.backpackSlot : null;
        if (slot == null || slot.IsEmpty() || !IsSix(slot.prefab)) return;
        // A worn backpack may have no backpack entry yet; one is registered so that there is an
        // array to grow.
        if (!slot.data.TryGetDataEntry<BackpackData>(DataEntryKey.Backpack, out var data))
            data = slot.data.RegisterNewEntry<BackpackData>(DataEntryKey.Backpack);
        Ensure(data);
    }

    /// <summary>
    /// Builds and registers the copy, and sets template only when ModItems.Register succeeds; until
    /// then, none of the six-slot checks match.
    /// </summary>
    internal static void Build()
    {
        if (!ItemDatabase.TryGetItem(GameBackpack, out var source) || source is not Backpack)
        {
            Plugin.Log.LogWarning("The Backpack is missing from the item database; there is no six-slot backpack in multiplayer.");
            return;
        }
        var prefab = ModItems.Copy(source, PrefabName);
        prefab.UIData.itemName = ItemName;
        if (Icon() != null) // else the game's backpack icon
        {
            prefab.UIData.icon = icon!;
            prefab.UIData.altIcon = icon!;
        }
        if (prefab.TryGetComponent<LootData>(out var loot))
        {
            loot.spawnLocations = 0;
            loot.excludeFromCustomRunSelection = true;
        }
        if (ModItems.Register(prefab, ItemId))
            template = prefab;
    }

    /// <summary>
    /// True for tests, or in a networked Photon room with the multiplayer setting on; offline play
    /// goes by On instead.
    /// </summary>
    private static bool SpawnsInThisClimb => template != null && (SpawnForTests ||
        (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && Plugin.SixSlotBackpackMultiplayer != null && Plugin.SixSlotBackpackMultiplayer.Value));

    private static void Arrange(BackpackWheel wheel, bool expand)
    {
        var slices = wheel.slices;
        // Needs at least five slices. A shorter wheel is lengthened with the spare slices found as
        // siblings of slice 1; if either is missing, a warning is logged and the slice array is
        // left as it was.
        if (slices == null || slices.Length < 5) return;
        if (slices.Length < Slots + 1)
        {
            // Append the two spare slices the wheel already holds.
            var transform = slices[1].transform.parent;
            var list = new List<BackpackWheelSlice>(slices);
            foreach (var name in SpareSlices)
            {
                var slice = transform.Find(name)?.GetComponent<BackpackWheelSlice>();
                if (slice == null) { Plugin.Log.LogWarning($"Six-slot backpack: the wheel has no '{name}'; it shows four slots."); return; }
                list.Add(slice);
            }
            wheel.slices = slices = list.ToArray();
        }
        // Remember the unexpanded wheel's own angles once, so the unmodded look can be put back.
        foreach (var key in gameAngles.Keys.Where(key => key == null).ToList()) gameAngles.Remove(key);
        // Unity's == null is true for destroyed slices, so their entries are dropped first. Angles
        // are recorded once per slice, so a later call never overwrites them with expanded ones.
        foreach (var slice in slices)
            if (slice != null && !gameAngles.ContainsKey(slice))
                gameAngles[slice] = (slice.transform.localRotation,
                    slice.image != null ? slice.image.transform.localRotation : Quaternion.identity);

        if (!expand)
        {
            // Unmodded players stay exactly as the game shipped: the game's own angles back.
            foreach (var slice in slices)
                if (slice != null && gameAngles.TryGetValue(slice, out var angles))
                {
                    slice.transform.localRotation = angles.slice;
                    if (slice.image != null) slice.image.transform.localRotation = angles.image;
                }
            return;
        }

        // Seven sectors over the ring: slot 0 at the wear angle, the six pouches after it.
        var turning = 360f / (Slots + 1);
        // Sectors are 360/7, about 51.43 degrees: slice 0 sits at 135, and pouch p at 135 + 51.43
        // * (p + 1), so a seventh step would land back at 135.
        Turn(slices[0], WearAngle);

        for (var p = 0; p < SlotOrder.Length; p++)
            Turn(slices[SlotOrder[p] + 1], WearAngle + turning * (p + 1));
    }

    // The image is a child of the slice; turning it back by the slice's own angle levels it.
    private static void Turn(BackpackWheelSlice slice, float angle)
    {
        // Sets absolute z rotations on each call, so repeated Arrange calls do not add up.
        slice.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        if (slice.image != null) slice.image.transform.localRotation = Quaternion.Euler(0f, 0f, -angle - IconTurn);
    }

    // Positions of the four content pouches, read from the model file.
    private static Vector3[] pouches = [];

    private static MeshFilter? Filter(GameObject? holder, string meshName)
    {
        var filter = holder != null ? holder.GetComponent<MeshFilter>() : null;
        // Returns the filter only while it still holds the game mesh of that name; a mesh swapped
        // in from the file is named with " (six slots)" and no longer matches.
        return filter != null && filter.sharedMesh != null && filter.sharedMesh.name == meshName ? filter : null;
    }

    private static void PlaceAnchors(BackpackVisuals? visuals, Transform mesh)
    {
        // Moves anchors 2 to 5 onto the four pouch positions, converted from the mesh's local
        // space to world space; anchors 0 and 1 keep their places, and an anchor list shorter than
        // six is left alone.
        var anchors = visuals != null ? visuals.backpackSlots : null;
        if (anchors == null || anchors.Length < Slots) return;
        for (var i = 0; i < pouches.Length; i++)
        {
            var anchor = anchors[i + 2];
            if (anchor != null) anchor.position = mesh.TransformPoint(pouches[i]);
        }
    }

    private static Mesh? worn, ground;
    private static bool loadFailed;

    internal static bool Load()
    {
        // Reads the model once: success is remembered through worn and failure through loadFailed,
        // so a bad file is logged once and never read again.
        if (worn != null) return true;
        if (loadFailed) return false;
        try
        {
            Read(ClimbingChalkModel.Resource(MeshResource));
            return true;
        }
        catch (System.Exception e)
        {
            loadFailed = true;
            Plugin.Log.LogError($"Six-slot backpack: the model could not be read, backpacks keep the game's look: {e}");
            return false;
        }
    }

    private static void Read(byte[] data)
    {
        // Layout: four ASCII bytes U6BP, version 1 and a mesh count; then, per mesh, a
        // length-prefixed UTF-8 name, a vertex count, all positions, all normals, all UVs, a
        // triangle count and three 16-bit indices per triangle; and finally four pouch positions.
        // Any mismatch or short read throws.
        using var file = new BinaryReader(new MemoryStream(data));
        if (Encoding.ASCII.GetString(file.ReadBytes(4)) != "U6BP" || file.ReadInt32() != 1)
            throw new InvalidDataException("not a six-slot backpack file");
        var meshes = file.ReadInt32();
        var fileMeshes = new Dictionary<string, Mesh>();
        for (var m = 0; m < meshes; m++)
        {
            var name = Encoding.UTF8.GetString(file.ReadBytes(file.ReadInt32()));
            var vertices = file.ReadInt32();
            var vertexArray = new Vector3[vertices];
            var normalArray = new Vector3[vertices];
            var uvArray = new Vector2[vertices];
            for (var i = 0; i < vertices; i++) vertexArray[i] = new Vector3(file.ReadSingle(), file.ReadSingle(), file.ReadSingle());
            for (var i = 0; i < vertices; i++) normalArray[i] = new Vector3(file.ReadSingle(), file.ReadSingle(), file.ReadSingle());
            for (var i = 0; i < vertices; i++) uvArray[i] = new Vector2(file.ReadSingle(), file.ReadSingle());
            // The count read is of triangles, so 100 triangles read 300 indices.
            var indices = new int[file.ReadInt32() * 3];
            for (var i = 0; i < indices.Length; i++) indices[i] = file.ReadUInt16();

            var mesh = new Mesh { name = name + " (six slots)" };
            mesh.vertices = vertexArray;
            mesh.normals = normalArray;
            mesh.uv = uvArray;
            // Every vertex gets opaque white vertex colour.
            mesh.colors32 = Enumerable.Repeat(new Color32(255, 255, 255, 255), vertices).ToArray();
            mesh.triangles = indices;
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();                    // else the backpack frustum-culls away
            // HideAndDontSave keeps the mesh out of the hierarchy and out of scene saving, and
            // keeps Unity from unloading it as unused.
            mesh.hideFlags = HideFlags.HideAndDontSave;
            fileMeshes[name] = mesh;
        }

        pouches = new Vector3[4];
        for (var i = 0; i < pouches.Length; i++) pouches[i] = new Vector3(file.ReadSingle(), file.ReadSingle(), file.ReadSingle());
        // Both meshes must be present; the statics are assigned only after every read succeeds, so
        // a failed read leaves worn null and Load reports failure.
        if (!fileMeshes.TryGetValue(WornMeshName, out var worn) || !fileMeshes.TryGetValue(GroundMeshName, out var ground))
            throw new InvalidDataException("the worn or the ground mesh is missing");
        SixSlotBackpack.ground = ground;
        SixSlotBackpack.worn = worn;
    }

    // Swap the ground and held meshes of a backpack once, when it starts.
    [HarmonyPatch(typeof(Backpack), "Start")]
    private static class DressBackpack
    {
        private static void Postfix(Backpack __instance)
        {
            // Runs once per backpack at Start, so only the state at that moment counts.
            if (!On && !IsSix(__instance)) return;
            if (__instance.backpackType != BackpackSlot.BackpackType.Backpack) return;
            if (!Load()) return;
            // Shows the six-slot icon on this instance only while On and only once both the new
            // and the game icon are known.
            if (On && Icon() != null && gameIcon != null) SetIcon(__instance, true);
            var groundFilter = Filter(__instance.groundMesh, GroundMeshName);
            if (groundFilter != null) groundFilter.sharedMesh = ground;
            var heldFilter = Filter(__instance.heldMesh, WornMeshName);
            // Anchors are placed relative to the held mesh's transform, where the new model's
            // pouches sit.
            if (heldFilter != null) { heldFilter.sharedMesh = worn; PlaceAnchors(__instance.GetComponent<BackpackVisuals>(), heldFilter.transform); }
        }
    }

    // On the back the mesh is swapped only when the look changes; the game's own mesh and
    // anchor positions are taken once per visuals, so they can be put back.
    private sealed class WornLook
    {
        /// <summary>
        /// The MeshFilter whose mesh is swapped; gameMesh and anchors are the game's values taken
        /// before the first swap, with anchors kept as local positions.
        /// </summary>
        internal MeshFilter? filter;
        internal Mesh? gameMesh;
        internal Vector3[] anchors = [];
        /// <summary>
        /// The look currently applied; it starts false, so the first frame that wants six does the
        /// swap.
        /// </summary>
        internal bool six;
    }

    /// <summary>
    /// Keyed weakly, so an entry does not keep destroyed visuals alive and is dropped along with
    /// them.
    /// </summary>
    private static readonly ConditionalWeakTable<BackpackOnBackVisuals, WornLook> wornLooks = [];

    [HarmonyPatch(typeof(CharacterBackpackHandler), nameof(CharacterBackpackHandler.LateUpdate))]
    private static class DressBack
    {
        private static void Postfix(CharacterBackpackHandler __instance)
        {
            var visuals = __instance.backpackVisuals;
            var player = __instance.character != null ? __instance.character.player : null;
            if (visuals == null || player == null || player.backpackSlot == null) return;
            // Runs every LateUpdate but changes meshes and anchors only when six differs from the
            // applied look. six holds when On or when the worn backpack is the copy, and only if
            // the model loaded.
            var six = (On || (!player.backpackSlot.IsEmpty() && IsSix(player.backpackSlot.prefab))) && Load();

            if (!wornLooks.TryGetValue(visuals, out var look))
            {
                if (!six) return; // a vanilla look is the game's own
                // The game's worn mesh is found by its name Cube, with inactive children included.
                var vanilla = visuals.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(filter =>
                    filter.sharedMesh != null && filter.sharedMesh.name == WornMeshName);
                if (vanilla == null) return;
                look = new WornLook
                {
                    filter = vanilla,
                    gameMesh = vanilla.sharedMesh,
                    anchors = visuals.backpackSlots != null
                        ? visuals.backpackSlots.Select(a => a != null ? a.localPosition : Vector3.zero).ToArray() : [],
                };
                wornLooks.Add(visuals, look);
            }

            if (look.six == six || look.filter == null) return;
            look.six = six;
            look.filter.sharedMesh = six ? worn : look.gameMesh;
            // Going back, anchors return to their recorded local positions, index by index, up to
            // the shorter of the two lists.
            if (six) PlaceAnchors(visuals, look.filter.transform);
            else if (visuals.backpackSlots != null)
                for (var i = 0; i < visuals.backpackSlots.Length && i < look.anchors.Length; i++)
                    if (visuals.backpackSlots[i] != null) visuals.backpackSlots[i].localPosition = look.anchors[i];
        }
    }

}

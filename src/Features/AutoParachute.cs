using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Peak;
using UnityEngine;
using Zorro.Core;

namespace UltimateAscent.Features;

/// <summary>
/// A parachute that folds into a backpack: it is worn as one, it opens itself, and it lasts a number of falls.
/// </summary>
internal static class AutoParachute
{
    internal const string PrefabName = "AutoParachute";
    /// <summary>
    /// IsParachute, registration and the spawn filter all match on this id.
    /// </summary>
    internal const ushort ItemId = 9001;
    /// <summary>
    /// Every patch keys on this backpack type, so any backpack of this type is treated as this
    /// pack.
    /// </summary>
    internal const BackpackSlot.BackpackType Type = BackpackSlot.BackpackType.BugVac;
    internal const int Charges = 8;
    internal const int WorseItemsCost = 2;

    private const string JetpackPrefab = "Jetpack";
    private const string CutParachutePrefab = "Parachute";
    private const string PackChild = "PChute";
    private const string ParachuteTag = "Parachute";

    // The backpack's slot on the character.
    private const byte BackpackSlotIndex = 3;

    // The fold plays at this speed; the game's fold lasts this long at normal speed.
    internal const float FoldSpeed = 3f;
    internal const float GameFoldSeconds = 2f;

    // Scale of the folded pack on the back.
    private const float BackScale = 0.8f;

    private static Backpack template;
    private static Mesh packMesh;
    private static Material[] packMaterials;

    // How long into the air it opens after a jump ...
    internal const float JumpSeconds = 1.6f;

    // ... and after a step off a ledge.
    internal const float StepOffSeconds = 1.4f;

    // No timed opening this soon after a bounce.
    internal const float BounceSeconds = 2.1f;

    // And a drop with nothing underneath: once you have fallen this far, it opens whether you jumped or stepped.
    internal const float OpenAfterFall = 20f;

    // A rise larger than this in one step is taken as a warp.
    private const float WarpStep = 3f;

    internal static bool ShowOwnBackModel;

    /// <summary>The registered pack item, once built.</summary>
    internal static Item Template => template;

    /// <summary>
    /// Always false until Build has registered the template.
    /// </summary>
    internal static bool IsParachute(Item item) => item != null && template != null && item.itemID == ItemId;

    internal static bool Wears(Character character)
        => character != null && character.player != null
           && character.player.backpackSlot != null
           && character.player.backpackSlot.backpackType == Type;

    /// <summary>How many openings it has left. A pack without a recorded count has a full one.</summary>
    internal static int ChargesLeft(ItemInstanceData data)
    {
        // No entry, or an entry without data, reads as a full pack of Charges.
        if (data == null || !data.TryGetDataEntry(DataEntryKey.Uses, out OptionableIntItemData entry) || !entry.HasData)
            return Charges;
        return entry.Value;
    }

    internal static void SetCharges(ItemInstanceData data, int left)
    {
        if (data == null) return;

        OptionableIntItemData entry = data.TryGetDataEntry(DataEntryKey.Uses, out OptionableIntItemData foundUses)
            ? foundUses : data.RegisterNewEntry<OptionableIntItemData>(DataEntryKey.Uses);
        entry.HasData = true;
        entry.Value = left;

        // The bar on the wheel, which is what tells you how many falls it has left.
        FloatItemData fuel = data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData foundFuel)
            ? foundFuel : data.RegisterNewEntry<FloatItemData>(DataEntryKey.Fuel);
        // The bar is the share of charges left: 6 of 8 gives 0.75. The clamp keeps counts below 0
        // or above Charges inside 0 to 1.
        fuel.Value = Mathf.Clamp01(left / (float)Charges);
    }

    /// <summary>How far the character has dropped from the top of the current fall.</summary>
    internal static float Fallen(Character scout)
    {
        // Before the first fixed update has recorded a top, nothing counts as fallen.
        if (scout == null || float.IsNegativeInfinity(airTop)) return 0f;
        return Mathf.Max(0f, airTop - scout.Center.y);
    }

    /// <summary>Builds the pack from the Jetpack with the cut parachute's pack model, and registers it.</summary>
    internal static void Build()
    {
        // The jetpack must be a Backpack, because the copy is cast to one below.
        if (!ItemDatabase.TryGetItem(JetpackPrefab, out Item jetpack) || !(jetpack is Backpack)
            || !ItemDatabase.TryGetItem(CutParachutePrefab, out Item cut) || cut == null)
        {
            Plugin.Log.LogWarning("The Jetpack or the cut Auto-Parachute is missing from the item database; the Auto-Parachute is not added.");
            return;
        }

        Transform pack = cut.transform.Find(PackChild);
        MeshFilter filter = pack != null ? pack.GetComponent<MeshFilter>() : null;
        MeshRenderer packRenderer = pack != null ? pack.GetComponent<MeshRenderer>() : null;
        if (filter == null || packRenderer == null)
        {
            Plugin.Log.LogWarning("The cut Auto-Parachute has no pack model; the Auto-Parachute is not added.");
            return;
        }

        packMesh = filter.sharedMesh;
        packMaterials = packRenderer.sharedMaterials;

        Backpack parachute = (Backpack)Core.ModItems.Copy(jetpack, PrefabName);
        UnityEngine.Object.DestroyImmediate(parachute.GetComponent<JetpackItem>());
        UnityEngine.Object.DestroyImmediate(parachute.GetComponent<ItemImpactSFX>());
        // Listed first so that destroying children does not change the collection being walked.
        foreach (Transform vfx in parachute.transform.Cast<Transform>().Where(c => c.name.StartsWith("vfx", StringComparison.OrdinalIgnoreCase)).ToList())
            UnityEngine.Object.DestroyImmediate(vfx.gameObject);

        // The jetpack's own meshes go, and copies of the cut parachute's pack take their place.
        if (parachute.groundMesh != null) UnityEngine.Object.DestroyImmediate(parachute.groundMesh);
        if (parachute.heldMesh != null) UnityEngine.Object.DestroyImmediate(parachute.heldMesh);

        parachute.groundMesh = CopyPack(pack, parachute.transform, "Pack_Ground");
        parachute.heldMesh = CopyPack(pack, parachute.transform, "Pack_Held");
        parachute.heldMesh.SetActive(false);
        // This needs heldMesh already set, so it comes after the copies are made.
        HoldByItsSides(parachute);

        // Gathered after the swap, so the list holds the new pack's colliders and none of the
        // destroyed ones.
        parachute.colliders = parachute.GetComponentsInChildren<Collider>(true);
        parachute.mainRenderer = parachute.groundMesh.GetComponent<Renderer>();
        parachute.addtlRenderers = new Renderer[] { parachute.heldMesh.GetComponent<Renderer>() };
        parachute.backpackType = Type;
        // No storage slots.
        parachute.slotCount = 0;
        parachute.totalUses = Charges;
        parachute.carryWeight = cut.carryWeight;
        parachute.mass = cut.mass;
        parachute.UIData.itemName = cut.UIData.itemName;
        parachute.UIData.icon = cut.UIData.icon;
        parachute.UIData.hasAltIcon = false;
        parachute.UIData.hideFuel = false;

        // The template is set only when registration succeeds. Most patches treat a null template
        // as the feature being off.
        if (Core.ModItems.Register(parachute, ItemId)) template = parachute;
    }

    private static GameObject CopyPack(Transform pack, Transform parent, string name)
    {
        GameObject copy = UnityEngine.Object.Instantiate(pack.gameObject, parent);
        copy.name = name;
        copy.transform.localPosition = pack.localPosition;
        copy.transform.localRotation = pack.localRotation;
        copy.transform.localScale = pack.localScale;

        // Mesh colliders on a moving item have to be convex.
        foreach (MeshCollider collider in copy.GetComponentsInChildren<MeshCollider>(true)) collider.convex = true;

        return copy;
    }

    /// <summary>Centres the held pack between the two grip points and moves the grips out to its sides.</summary>
    private static void HoldByItsSides(Backpack parachute)
    {
        Transform left = parachute.transform.Find("Hand_L");
        Transform right = parachute.transform.Find("Hand_R");
        Mesh mesh = parachute.heldMesh.GetComponent<MeshFilter>()?.sharedMesh;
        if (left == null || right == null || mesh == null)
        {
            Plugin.Log.LogWarning("The Auto-Parachute has no grip or no pack model; it is held as the Jetpack is.");
            return;
        }

        Transform root = parachute.transform;
        Transform held = parachute.heldMesh.transform;

        // The pack's bounds in the item's own space, from the corners of the mesh's bounds.
        Bounds bounds = new Bounds(root.InverseTransformPoint(held.TransformPoint(mesh.bounds.center)), Vector3.zero);
        for (int corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of corner pick the x, y and z sign, which covers all eight corners.
            Vector3 sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
            bounds.Encapsulate(root.InverseTransformPoint(held.TransformPoint(mesh.bounds.center + Vector3.Scale(mesh.bounds.extents, sign))));
        }

        Vector3 grip = (left.localPosition + right.localPosition) / 2f;
        Vector3 across = (right.localPosition - left.localPosition).normalized;
        // Moves the pack so the centre of its bounds sits on the midpoint of the grips.
        held.localPosition += grip - bounds.center;

        // Half the pack's width along the grip line. With extents (0.2, 0.3, 0.1) and grips along
        // x, this is 0.2, so the grips end up 0.4 apart.
        float half = Vector3.Dot(bounds.extents, new Vector3(Mathf.Abs(across.x), Mathf.Abs(across.y), Mathf.Abs(across.z)));
        left.localPosition = grip - across * half;
        right.localPosition = grip + across * half;
    }

    /// <summary>Whether a game parachute is in hand or in the inventory.</summary>
    private static bool CarriesGameParachute(Character character)
    {
        if (character.data.currentItem != null && character.data.currentItem.CompareTag(ParachuteTag)) return true;
        return character.player.itemSlots.Any(slot => !slot.IsEmpty() && slot.prefab != null && slot.prefab.CompareTag(ParachuteTag));
    }

    /// <summary>The topmost point of the fall so far, read off the character itself: it knows whether it is climbing or being carried, which the game's own trigger cannot.</summary>
    private static float airTop = float.NegativeInfinity;
    /// <summary>
    /// Starts at negative infinity, so the first step can never look like a warp.
    /// </summary>
    private static float lastHeight = float.NegativeInfinity;

    /// <summary>Opens the worn pack's chute once a fall has lasted or dropped long enough.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateVariablesFixed))]
    private static class OpensSooner
    {
        private static void Postfix(Character __instance)
        {
            if (!__instance.IsLocal || __instance.data == null || __instance.refs == null || __instance.refs.balloons == null) return;

            CharacterData data = __instance.data;

            float height = __instance.Center.y;

            // Warping moves you, and climbing is the game's own business: the height it measures ends there.
            bool warped = __instance.warping || height - lastHeight > WarpStep;
            lastHeight = height;

            // Each of these starts the fall afresh from the current height.
            if (data.isGrounded || data.isClimbingAnything || data.isCarried || data.dead || warped)
            {
                airTop = height;
                return;
            }

            airTop = Mathf.Max(airTop, height);

            CharacterBalloons balloons = __instance.refs.balloons;
            // hasParachute comes true for a worn pack with charges through WornParachute below.
            if (balloons._isParachuteOpen || !data.hasParachute) return;
            if (!Wears(__instance)) return;

            // A game parachute that is carried takes precedence.
            if (CarriesGameParachute(__instance)) return;
            if (ChargesLeft(__instance.player.backpackSlot.data) <= 0) return;

            // Unless a bounce is fresh, it opens once long enough has passed since the jump or the step off;
            // a long enough drop opens it regardless.
            bool jumped = data.sinceGrounded - data.sinceJump > -0.05f;
            float since = Mathf.Min(data.sinceJump, data.sinceGrounded);
            // && binds before ||, so a 20-unit drop opens it even right after a bounce.
            if (Time.time - data.lastBouncedTime >= BounceSeconds && since >= (jumped ? JumpSeconds : StepOffSeconds)
                || airTop - height >= OpenAfterFall)
            {
                // The charge is spent in SpendCharge when the RPC this sends arrives.
                balloons.SetParachute(true);
            }
        }
    }

    /// <summary>The inventory model's item type, which is how the load slot picks its prefab.</summary>
    [HarmonyPatch(typeof(BackpackSlot), nameof(BackpackSlot.GetPrefabName))]
    private static class PrefabOfItsKind
    {
        private static void Postfix(BackpackSlot __instance, ref string __result)
        {
            if (__instance.backpackType == Type) __result = PrefabName;
        }
    }

    /// <summary>The backpack wheel loads packs by path; for our kind it is given the template instead.</summary>
    [HarmonyPatch(typeof(BackpackWheelSlice), nameof(BackpackWheelSlice.SharedInit))]
    private static class WheelLoadsItsKind
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Only calls to the generic Resources.Load<GameObject>(string) are redirected. Other
            // overloads are left alone.
            System.Reflection.MethodInfo load = typeof(Resources).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .First(m => m.Name == nameof(Resources.Load) && m.IsGenericMethodDefinition && m.GetParameters().Length == 1
                    && m.GetParameters()[0].ParameterType == typeof(string)).MakeGenericMethod(typeof(GameObject));

            System.Reflection.MethodInfo ours = AccessTools.Method(typeof(AutoParachute), nameof(LoadKind));

            foreach (CodeInstruction instruction in instructions)
            {
                // LoadKind takes a string and returns a GameObject, just as the call it replaces
                // does, so the stack stays the same.
                if (instruction.Calls(load)) instruction.operand = ours;
                yield return instruction;
            }
        }
    }

    // The game builds the path as "0_Items/" + backpackType.
    private static GameObject LoadKind(string path)
        => template != null && path == "0_Items/" + Type.ToString()
            ? template.gameObject
            : Resources.Load<GameObject>(path);

    /// <summary>The folded pack on each character's back: a copy of the jetpack's model with the pack mesh in it.</summary>
    private static readonly ConditionalWeakTable<CharacterBackpackHandler, BackpackOnBackVisuals> onBack = new();

    [HarmonyPatch(typeof(CharacterBackpackHandler), nameof(CharacterBackpackHandler.Awake))]
    private static class BackModel
    {
        private static void Postfix(CharacterBackpackHandler __instance)
        {
            // packMesh is null when Build stopped early, and then no back model is made.
            if (packMesh == null || __instance.jetpackVisuals == null) return;

            BackpackOnBackVisuals original = __instance.jetpackVisuals;
            GameObject copy = UnityEngine.Object.Instantiate(original.gameObject, original.transform.parent);
            copy.name = "OnBack_" + PrefabName;

            // The jetpack's behaviour and effects go; what is left is the shell.
            foreach (Jetpack jet in copy.GetComponentsInChildren<Jetpack>(true)) UnityEngine.Object.DestroyImmediate(jet);
            foreach (Transform vfx in copy.transform.Cast<Transform>().Where(c => c.name.StartsWith("vfx", StringComparison.OrdinalIgnoreCase)).ToList())
                UnityEngine.Object.DestroyImmediate(vfx.gameObject);

            BackpackOnBackVisuals model = copy.GetComponent<BackpackOnBackVisuals>();
            model.backpackType = Type;
            model.slotCount = 0;

            foreach (MeshFilter filter in model.view.GetComponentsInChildren<MeshFilter>(true))
            {
                filter.sharedMesh = packMesh;
                // Multiplied, so each child ends at 0.8 of the jetpack's scale.
                filter.transform.localScale *= BackScale;
                if (filter.TryGetComponent(out MeshRenderer mr)) mr.sharedMaterials = packMaterials;
                if (filter.TryGetComponent(out MeshCollider mc)) mc.sharedMesh = packMesh;
            }

            model.InitRenderers();
            // Hidden until HideModel shows it.
            model.SetViewActive(false);

            // ConditionalWeakTable.Add throws on a key already present, so any earlier entry is
            // removed first.
            onBack.Remove(__instance);
            onBack.Add(__instance, model);
        }
    }

    [HarmonyPatch(typeof(CharacterBackpackHandler), nameof(CharacterBackpackHandler.activeBackpackVisuals), MethodType.Getter)]
    private static class WornModel
    {
        private static void Postfix(CharacterBackpackHandler __instance, ref BackpackOnBackVisuals __result)
        {
            if (__instance.character == null || !Wears(__instance.character)) return;
            // Without a model of its own, the game's choice stands.
            if (onBack.TryGetValue(__instance, out BackpackOnBackVisuals ours) && ours != null) __result = ours;
        }
    }

    /// <summary>Shows the folded pack while it is worn and not in hand; on your own back only while spectating or when asked to.</summary>
    [HarmonyPatch(typeof(CharacterBackpackHandler), nameof(CharacterBackpackHandler.LateUpdate))]
    private static class HideModel
    {
        private static void Postfix(CharacterBackpackHandler __instance)
        {
            if (!onBack.TryGetValue(__instance, out BackpackOnBackVisuals mine) || mine == null || __instance.character == null) return;

            Character character = __instance.character;
            // While the pack slot is selected the pack is in hand, so it is not also shown on the
            // back.
            bool selected = __instance.characterItems.currentSelectedSlot.IsSome
                && __instance.characterItems.currentSelectedSlot.Value == BackpackSlotIndex;

            bool show = Wears(character) && !selected && (!character.photonView.IsMine || MainCameraMovement.IsSpectating || ShowOwnBackModel);
            mine.SetViewActive(show);
        }
    }

    /// <summary>Names the pack on someone's back after the parachute.</summary>
    [HarmonyPatch(typeof(BackpackOnBackVisuals), nameof(BackpackOnBackVisuals.GetName))]
    private static class BackModelName
    {
        private static void Postfix(BackpackOnBackVisuals __instance, ref string __result)
        {
            if (__instance.backpackType == Type && template != null && __instance.character != null)
                __result = LocalizedText.GetText("SOMEONESPACK", true)
                    .Replace("@", LocalizedText.GetText("NAME_" + template.UIData.itemName, true))
                    .Replace("#", __instance.character.characterName);
        }
    }

    [HarmonyPatch(typeof(BackpackWheel), nameof(BackpackWheel.Hover))]
    private static class WheelName
    {
        private static void Postfix(BackpackWheel __instance, BackpackWheelSlice.SliceData sliceData)
        {
            if (__instance.backpackType != Type || template == null) return;
            if (!sliceData.isBackpackWear || sliceData.backpackReference.type == BackpackReference.BackpackType.Nothing) return;
            if (__instance.chosenItemText == null) return;

            __instance.chosenItemText.text = LocalizedText.GetText("WEAR", true).Replace("#", LocalizedText.GetText("NAME_" + template.UIData.itemName, true));
        }
    }

    /// <summary>Folds the chute at a faster animation speed and hides it when the shortened fold is done.</summary>
    [HarmonyPatch(typeof(Parachute), nameof(Parachute.Close))]
    private static class QuickFold
    {
        private static bool Prefix(Parachute __instance)
        {
            // Returning false always skips the game's Close. A call while already folding, or on
            // an inactive object, does nothing.
            if (__instance._closing || !__instance.gameObject.activeInHierarchy) return false;

            __instance._closing = true;
            __instance.StartCoroutine(Fold(__instance));
            return false;
        }

        private static System.Collections.IEnumerator Fold(Parachute parachute)
        {
            Animator animator = parachute.GetComponent<Animator>();
            animator.SetTrigger("Die");
            animator.speed = FoldSpeed;

            // With the values above, 2 / 3 is about 0.67 s.
            yield return new WaitForSeconds(GameFoldSeconds / FoldSpeed);

            animator.speed = 1f;
            parachute.gameObject.SetActive(false);
            parachute._closing = false;
        }
    }

    /// <summary>The chute opens at the animation's normal speed.</summary>
    [HarmonyPatch(typeof(Parachute), nameof(Parachute.Open))]
    private static class OpenAtNormalSpeed
    {
        private static void Prefix(Parachute __instance)
        {
            // Resets any raised speed a fold left behind.
            if (__instance.TryGetComponent(out Animator animator)) animator.speed = 1f;
        }
    }

    /// <summary>A worn pack with charges left counts as carrying a parachute.</summary>
    [HarmonyPatch(typeof(CharacterData), nameof(CharacterData.UpdateHasParachute))]
    private static class WornParachute
    {
        private static void Postfix(CharacterData __instance)
        {
            Character character = __instance.character;
            // Only ever turns hasParachute on, never off.
            if (!__instance.hasParachute && Wears(character) && ChargesLeft(character.player.backpackSlot.data) > 0)
                __instance.hasParachute = true;
        }
    }

    /// <summary>Opening the chute from the worn pack spends a charge, unless a game parachute is carried.</summary>
    [HarmonyPatch(typeof(CharacterBalloons), nameof(CharacterBalloons.RPC_SetParachute))]
    private static class SpendCharge
    {
        /// <summary>
        /// __state records whether the chute was already open, so only a change from closed to open
        /// spends a charge.
        /// </summary>
        private static void Prefix(CharacterBalloons __instance, out bool __state) => __state = __instance._isParachuteOpen;

        private static void Postfix(CharacterBalloons __instance, bool open, bool __state)
        {
            Character character = __instance.character;

            if (!open || __state || !Wears(character) || CarriesGameParachute(character)) return;

            ItemInstanceData data = character.player.backpackSlot.data;
            // Cost is 1, or 2 under rule 15. The Max stops at zero, so 1 left with a cost of 2
            // gives 0.
            int left = Mathf.Max(0, ChargesLeft(data) - Cost);
            SetCharges(data, left);
            Plugin.Debug($"{character.characterName}'s Auto-Parachute opened: {left} of {Charges} charges left.");

            // Out of folds means out of the backpack.
            if (left == 0 && character.IsLocal) character.player.EmptySlot(Optionable<byte>.Some(BackpackSlotIndex), true);
        }
    }

    /// <summary>Keeps the pack out of spawns unless new items are allowed.</summary>
    [HarmonyPatch(typeof(Item), nameof(Item.IsValidToSpawn))]
    private static class OnlyWithNewItems
    {
        private static void Postfix(Item __instance, ref bool __result)
        {
            // Only ever turns true to false.
            if (__result && !Allowed && template != null && __instance.itemID == ItemId) __result = false;
        }
    }

    private static bool Allowed => NewItems.Available;

    /// <summary>
    /// Under rule 15 the 8 charges last 4 openings.
    /// </summary>
    internal static int Cost => Core.Rules.Enabled(15) ? WorseItemsCost : 1;
}

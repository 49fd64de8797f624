/*
 * Builds and registers a spruce branch item from the game's stick. The copy keeps the stick's
 * behaviour but hides its mesh and hangs a generated branch mesh under the same transform. Build
 * needs the stick template to exist, and any failure logs a warning and adds nothing. Template,
 * IsBranch and Look read the registered copy and stay null or false until registration succeeds.
 */
using System.Linq;
using UnityEngine;

namespace UltimateAscent.Features
{
    // A copy of the game's stick whose own look is hidden and replaced with a
    // built spruce branch. It is kept out of the loot pools.
    internal static class SpruceBranch
    {
        internal const string PrefabName = "UA_SpruceBranch";
        internal const string ItemName = "Spruce Branch";
        internal const string NameKey = "NAME_SPRUCE BRANCH";
        internal const ushort ItemId = 9008;
        const string IconResource = "UltimateAscent.SpruceBranch_icon.png";

        internal const string StickLook = "ShitStick";

        static Item template;
        internal static Item Template { get { return template; } }
        /// <summary>
        /// The match is by item ID, so every spawned copy of the branch counts, not just the
        /// template.
        /// </summary>
        internal static bool IsBranch(Item item) { return item != null && template != null && item.itemID == template.itemID; }

        internal static void Build()
        {
            Item vanilla = StickItem.Template;
            if (vanilla == null) { Plugin.Log.LogWarning("The Stick is missing; the Spruce Branch is not added."); return; }

            Item item = Core.ModItems.Copy(vanilla, PrefabName);
            item.UIData.itemName = ItemName;

            // Only a child with the stick's look name and a mesh qualifies; inactive children are
            // searched too.
            MeshFilter look = item.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(f => f.name == StickLook && f.sharedMesh != null);
            if (look == null || !look.TryGetComponent(out MeshRenderer visual))
            {
                Plugin.Log.LogWarning("The Stick's look was not found; the Spruce Branch is not added.");
                // The half-built copy is destroyed so no unfinished item is left in the scene.
                Object.Destroy(item.gameObject);
                return;
            }
            visual.enabled = false;

            GameObject branch = new GameObject("SpruceBranch");
            branch.transform.SetParent(look.transform, false);
            // The branch mesh is sized from the stick mesh's bounds, so it spans the same length.
            branch.AddComponent<MeshFilter>().sharedMesh = SpruceLook.Branch(look.sharedMesh.bounds);
            branch.AddComponent<MeshRenderer>().sharedMaterials = SpruceLook.Materials;

            // The icon is optional; without the embedded resource, the copy keeps the icon it
            // already has.
            Texture2D icon = Core.ModItems.HasResource(IconResource)
                ? Core.ModItems.LoadTexture(IconResource, "SpruceBranch_icon", TextureWrapMode.Clamp) : null;
            if (icon != null) item.UIData.icon = icon;

            if (item.TryGetComponent(out LootData loot)) loot.spawnLocations = 0;
            // template is set only when registration succeeds.
            if (Core.ModItems.Register(item, ItemId)) template = item;
        }

        /// <summary>
        /// Returns the generated branch object inside the template, or null if none was built.
        /// </summary>
        internal static GameObject Look()
        {
            if (template == null) return null;
            Transform branch = template.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "SpruceBranch");
            return branch != null ? branch.gameObject : null;
        }
    }
}

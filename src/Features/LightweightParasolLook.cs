/*
 * Gives one parasol variant its own canopy meshes, material tint and inventory icon through three
 * Harmony postfixes. When an item wakes, its UIData is recorded if it is a Roots parasol, and for
 * the Lightweight variant its canopy meshes are swapped for ones read lazily from an embedded
 * binary resource. Cooking then reapplies the tint under the cook colour, and icon requests for
 * recognised UIData get an icon loaded from an embedded image. Meshes, material and icon are each
 * built at most once and cached in static fields, with failure flags so a broken resource is
 * logged once and never retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>
    /// The Lightweight Parasol's own canopy and icon.
    ///
    /// The canopy meshes carry their stripes as vertex colours, read from an embedded resource, and the
    /// renderer's material is cloned once and given a fixed tint.
    /// </summary>
    internal static class LightweightParasolLook
    {
        /// <summary>
        /// Stripe indices in the canopy file pick from this table, so each index must be 0 to 3; a
        /// larger index makes ReadCanopies throw.
        /// </summary>
        private static readonly Color32[] StripeColours =
        {
            new Color32(0x00, 0x3C, 0xFF, 0xFF),
            new Color32(0x10, 0xAA, 0xBD, 0xFF),
            new Color32(0xD7, 0xFF, 0xFA, 0xFF),
            new Color32(0x08, 0xBB, 0xC1, 0xFF),
        };

        /// <summary>
        /// Written to the cloned material's _Tint, and multiplied by the cook colour when the
        /// canopy is cooked.
        /// </summary>
        private static readonly Color CanopyTint = new Color(0.485f, 0.507f, 0.543f, 1f);

        private const string IconResource = "UltimateAscent.LightweightParasol_icon.png";
        private const string CanopyResource = "UltimateAscent.LightweightParasol_canopy.bin";

        private const string TintProperty = "_Tint";

        /// <summary>
        /// Keyed by the mesh name stored in the file, which OwnCanopy matches against the name of
        /// the item's own mesh.
        /// </summary>
        private static Dictionary<string, Mesh> canopies;
        private static Material canopyMaterial;
        private static Texture2D icon;
        /// <summary>
        /// Once set, LoadCanopies returns false without retrying, so the error is logged only once.
        /// </summary>
        private static bool canopyFailed;
        private static bool iconFailed;

        /// <summary>
        /// Only the presence of a key in the weak table is read, so one shared value serves every
        /// entry.
        /// </summary>
        private static readonly object Marker = new object();

        // UIData seen on a Roots parasol instance.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Item.ItemUIData, object> rootsUIData
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Item.ItemUIData, object>();
        /// <summary>
        /// Looked up again on each IsRoots call until the database lookup succeeds, and then kept.
        /// </summary>
        private static Item.ItemUIData prefabUIData;

        private static bool IsRoots(Item.ItemUIData data)
        {
            if (prefabUIData == null && ItemDatabase.TryGetItem(A14_Items.RootsParasolPrefab, out var prefab) &&
                prefab != null)
            {
                prefabUIData = prefab.UIData;
            }

            // A UIData counts as Roots if it is the prefab's or if OwnCanopy recorded it from a
            // woken instance.
            return data == prefabUIData || rootsUIData.TryGetValue(data, out _);
        }

        // ----- the icon ------------------------------------------------------

        internal static Texture2D Icon()
        {
            // After a failure this returns null every time without reloading.
            if (icon != null || iconFailed)
            {
                return icon;
            }

            try
            {
                // The 2x2 size is replaced by LoadImage with the image's real size; passing true
                // there also drops the CPU-side copy once it is uploaded.
                Texture2D square = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                {
                    name = "LightweightParasol_icon",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                if (!ImageConversion.LoadImage(square, ClimbingChalkModel.Resource(IconResource), true))
                {
                    throw new InvalidDataException("the icon is not a readable image");
                }
                icon = square;
            }
            catch (Exception e)
            {
                iconFailed = true;
                Plugin.Log.LogError("The Lightweight Parasol's icon could not be loaded: " + e.Message);
            }

            return icon;
        }

        // ----- the canopy ----------------------------------------------------

        private static bool LoadCanopies()
        {
            // Returns whether meshes are available, whether they come from the cache or from the
            // first load.
            if (canopies != null || canopyFailed)
            {
                return canopies != null;
            }

            try
            {
                canopies = ReadCanopies(ClimbingChalkModel.Resource(CanopyResource));
            }
            catch (Exception e)
            {
                canopyFailed = true;
                Plugin.Log.LogError("The Lightweight Parasol's canopy could not be loaded: " + e.Message);
            }

            return canopies != null;
        }

        /// <summary>
        /// Only the first material passed is cloned; later calls return that same clone whatever
        /// material they are given, so every swapped canopy shares it.
        /// </summary>
        private static Material CanopyMaterial(Material game)
        {
            if (canopyMaterial == null)
            {
                canopyMaterial = new Material(game)
                {
                    name = game.name + " (Lightweight Parasol)",
                    hideFlags = HideFlags.HideAndDontSave,
                };
                canopyMaterial.SetColor(TintProperty, CanopyTint);
            }

            return canopyMaterial;
        }

        /// <summary>
        /// The format is a 4-byte tag, version 1, a model count, then per model a length-prefixed
        /// UTF-8 name, a vertex count, position, normal, tangent and UV arrays of floats, one
        /// stripe byte per vertex, and length-prefixed triangle lists per submesh. For 3 vertices
        /// that is 36+36+48+24+3 = 147 bytes before the submeshes. Truncated data throws inside the
        /// read, and LoadCanopies discards every mesh built so far.
        /// </summary>
        private static Dictionary<string, Mesh> ReadCanopies(byte[] data)
        {
            var meshes = new Dictionary<string, Mesh>();
            using var r = new BinaryReader(new MemoryStream(data));
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "ULPC" || r.ReadInt32() != 1)
            {
                throw new InvalidDataException("not a canopy file");
            }

            int models = r.ReadInt32();
            for (int m = 0; m < models; m++)
            {
                // A repeated name replaces the earlier mesh in the dictionary.
                string name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));

                int vertexCount = r.ReadInt32();
                var vertices = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var tangents = new Vector4[vertexCount];
                var uv = new Vector2[vertexCount];
                var colors = new Color32[vertexCount];
                for (int v = 0; v < vertexCount; v++) { vertices[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
                for (int v = 0; v < vertexCount; v++) { normals[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
                for (int v = 0; v < vertexCount; v++) { tangents[v] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
                for (int v = 0; v < vertexCount; v++) { uv[v] = new Vector2(r.ReadSingle(), r.ReadSingle()); }

                var stripes = r.ReadBytes(vertexCount);
                for (int v = 0; v < vertexCount; v++)
                {
                    if (stripes[v] >= StripeColours.Length) { throw new InvalidDataException("vertex " + v + " of " + name + " has no stripe"); }
                    colors[v] = StripeColours[stripes[v]];
                }

                var mesh = new Mesh
                {
                    name = name + " (Lightweight Parasol)",
                    hideFlags = HideFlags.HideAndDontSave,
                    vertices = vertices,
                    normals = normals,
                    tangents = tangents,
                    uv = uv,
                    colors32 = colors,
                };

                int submeshes = r.ReadInt32();
                // The count is set first because SetTriangles needs the submesh index to lie below
                // it.
                mesh.subMeshCount = submeshes;
                for (int s = 0; s < submeshes; s++)
                {
                    var triangles = new int[r.ReadInt32()];
                    for (int t = 0; t < triangles.Length; t++) { triangles[t] = r.ReadInt32(); }
                    mesh.SetTriangles(triangles, s);
                }

                mesh.RecalculateBounds();
                // Not readable.
                mesh.UploadMeshData(true);
                meshes[name] = mesh;
            }

            return meshes;
        }

        // ----- wiring --------------------------------------------------------

        [HarmonyPatch(typeof(Item), "Awake")]
        private static class OwnCanopy
        {
            private static void Postfix(Item __instance)
            {
                if (!A14_Items.IsRootsParasol(__instance)) { return; }

                // Every Roots parasol records its UIData here, not only the Lightweight one, so
                // OwnIcon can recognise it; the weak table does not keep the UIData alive.
                rootsUIData.GetValue(__instance.UIData, _ => Marker);

                // The resource is read on the first Awake of a Lightweight parasol, not at
                // startup.
                if (!A14_Items.IsLightweightParasol(__instance) || !LoadCanopies()) { return; }

                foreach (var filter in __instance.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mesh = filter.sharedMesh;
                    // A swapped mesh carries the " (Lightweight Parasol)" suffix, so it no longer
                    // matches a name in the dictionary and is not swapped again; the vertex count
                    // check skips game meshes that differ from the file's.
                    if (mesh == null || !canopies.TryGetValue(mesh.name, out var canopy) || mesh.vertexCount != canopy.vertexCount)
                    {
                        continue;
                    }

                    filter.sharedMesh = canopy;
                    // Only the first shared material slot is replaced, and only when one is
                    // present.
                    if (filter.TryGetComponent<MeshRenderer>(out var renderer) && renderer.sharedMaterial != null)
                    {
                        renderer.sharedMaterial = CanopyMaterial(renderer.sharedMaterial);
                    }
                }
            }
        }

        // Cooking tints the canopy's materials, keeping its own tint underneath the cook colour.
        [HarmonyPatch(typeof(ItemCooking), "CookVisually")]
        private static class CookedCanopy
        {
            private static void Postfix(ItemCooking __instance, int cookedAmount)
            {
                // A zero or negative amount leaves the material as it is, and nothing is done if
                // no canopy has been loaded.
                if (cookedAmount <= 0 || canopies == null || __instance.renderers == null) { return; }

                foreach (var renderer in __instance.renderers)
                {
                    if (renderer == null || !renderer.TryGetComponent<MeshFilter>(out var filter) || filter.sharedMesh == null ||
                        !canopies.ContainsValue(filter.sharedMesh))
                    {
                        continue;
                    }

                    // Reading materials gives this renderer its own copies, so the cook tint does
                    // not reach the shared clone used by other parasols.
                    foreach (var material in renderer.materials)
                    {
                        // The colours multiply per channel: a cook colour of (0.5, 0.5, 0.5, 1)
                        // gives (0.2425, 0.2535, 0.2715, 1).
                        material.SetColor(TintProperty, CanopyTint * ItemCooking.GetCookColor(cookedAmount));
                    }
                }
            }
        }

        // The Parasol's inventory icon is built from its own UIData, so a mesh swap alone leaves the
        // old icon. Only offered when the item exists.
        [HarmonyPatch(typeof(Item.ItemUIData), "GetIcon")]
        private static class OwnIcon
        {
            private static void Postfix(Item.ItemUIData __instance, ref Texture2D __result)
            {
                // Any UIData recognised as Roots gets the icon, not only the Lightweight
                // variant's, and only while that item exists.
                if (!A14_Items.LightweightParasolExists || !IsRoots(__instance)) { return; }

                var own = Icon();
                // If the icon failed to load, the game's own result is kept.
                if (own != null)
                {
                    __result = own;
                }
            }
        }
    }
}

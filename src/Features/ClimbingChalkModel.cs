/*
 * Swaps the Climbing Chalk item's cube for a mesh and palette texture read from resources embedded
 * in the assembly, drawn with a material cloned from the Backpack's renderer. The patch on
 * Item.Awake sets the held position in its prefix, and in its postfix swaps the Cube child's mesh
 * and material, resizes its box collider and poses the hand transforms. The mesh and material are
 * built once by Load and shared by every chalk item after that. A failed load sets a flag that
 * makes both patches leave chalk items alone from then on. A second patch shrinks chalk that
 * enters the backpack state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Replaces the Climbing Chalk's cube with a mesh and palette embedded in
    /// this assembly, using a material copied from the Backpack.
    /// </summary>
    internal static class ClimbingChalkModel
    {
        /// <summary>The game model under `Cube` that the new mesh takes over.</summary>
        const string ModelChild = "Cube";

        /// <summary>
        /// Manifest resource names. Resource throws FileNotFoundException for a missing name, and
        /// Load turns that into a failed load.
        /// </summary>
        const string MeshResource = "UltimateAscent.ClimbingChalk.obj";
        const string PaletteResource = "UltimateAscent.ClimbingChalk_palette.png";

        /// <summary>The item whose material is copied.</summary>
        const string TemplateItem = "Backpack";

        /// <summary>
        /// TemplateMaterial copies only a material whose shader name matches this exactly.
        /// </summary>
        internal const string ItemShader = "W/Peak_Standard";

        internal static readonly Color BagTint = Color.white;

        /// <summary>
        /// Written to the material's _BaseSmooth property.
        /// </summary>
        private const float Smoothness = 0.12f;

        /// <summary>
        /// Uniform local scale for a chalk item with forceScale set once it enters the InBackpack
        /// state.
        /// </summary>
        private const float BackpackScale = 0.8f;

        /// <summary>
        /// Cached results of Load, shared by every chalk item. Nothing in this class clears failed
        /// once it is set.
        /// </summary>
        private static Mesh mesh;
        private static Material material;
        private static bool failed;

        /// <summary>
        /// Returns true at once when both objects are cached. Otherwise it builds them, and on any
        /// exception it nulls both and sets failed.
        /// </summary>
        private static bool Load()
        {
            if (mesh != null && material != null) return true;

            try
            {
                Material template = TemplateMaterial();
                // Checked before any parsing, so the mesh and texture are never built when there
                // is nothing to copy.
                if (template == null) throw new InvalidDataException("the Backpack has no W/Peak_Standard material to copy");

                mesh = ReadObj(Resource(MeshResource));

                // The 2x2 size is only a starting size, because LoadImage replaces it with the
                // PNG's own dimensions. markNonReadable drops the CPU-side copy after upload.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: false) { name = "ClimbingChalk_palette" };
                // Clamp makes UVs at the palette's edges sample the edge texels instead of
                // wrapping to the opposite side.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                if (!tex.LoadImage(Resource(PaletteResource), markNonReadable: true))
                    throw new InvalidDataException("the palette is not a readable image");

                // Copying the template keeps its shader and other settings, and only the listed
                // properties are overridden.
                material = new Material(template) { name = "ClimbingChalk" };
                material.SetTexture("_BaseTexture", tex);
                material.SetColor("_BaseColor", Color.white);
                material.SetColor("_Tint", BagTint);
                material.SetFloat("_BaseSmooth", Smoothness);

                Plugin.Log.LogInfo($"Climbing Chalk model loaded: {mesh.vertexCount} vertices, {mesh.triangles.Length / 3} triangles.");
                return true;
            }
            catch (Exception e)
            {
                failed = true;
                mesh = null;
                material = null;
                Plugin.Log.LogError($"The Climbing Chalk model could not be loaded; it keeps the game's cube. {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Finds the item whose GameObject is named Backpack, then the first shared material on any
        /// of its renderers, inactive ones included, that uses ItemShader. Returns null if either
        /// is missing.
        /// </summary>
        private static Material TemplateMaterial()
        {
            Item item = SingletonAsset<ItemDatabase>.Instance.itemLookup.Values
                .FirstOrDefault(i => i != null && i.gameObject.name == TemplateItem);
            if (item == null) return null;

            return item.GetComponentsInChildren<Renderer>(true)
                .Select(r => r.sharedMaterial)
                .FirstOrDefault(m => m != null && m.shader != null && m.shader.name == ItemShader);
        }

        /// <summary>
        /// Reads the whole resource into a byte array.
        /// </summary>
        internal static byte[] Resource(string name)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (stream == null) throw new FileNotFoundException("missing resource", name);
            using MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }

        /// <summary>
        /// Reads a Wavefront OBJ: faces are expanded into fans, texture and
        /// normal references are optional, negative indices count from the end.
        /// </summary>
        private static Mesh ReadObj(byte[] data)
        {
            // The first three lists are the OBJ's indexed pools. The out lists get one entry per
            // face corner, so no vertex is shared between faces.
            List<Vector3> positions = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector3> outPositions = new List<Vector3>();
            List<Vector2> outUvs = new List<Vector2>();
            List<Vector3> outNormals = new List<Vector3>();
            List<int> indices = new List<int>();
            // Cleared if any corner lacks a normal, and then every normal is recalculated.
            bool hasNormals = true;

            using (StreamReader reader = new StreamReader(new MemoryStream(data)))
            {
                string raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    // A null separator array splits on whitespace, and blank lines yield no parts.
                    string[] parts = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;

                    // Any other keyword, such as o, g, usemtl or #, matches no case and is
                    // skipped.
                    switch (parts[0])
                    {
                        // X is negated to turn the OBJ's right-handed coordinates into Unity's
                        // left-handed ones. The mirror flips winding, which the reversed index
                        // order below undoes.
                        case "v": positions.Add(new Vector3(-Number(parts[1]), Number(parts[2]), Number(parts[3]))); break;
                        case "vt": uvs.Add(new Vector2(Number(parts[1]), Number(parts[2]))); break;
                        case "vn": normals.Add(new Vector3(-Number(parts[1]), Number(parts[2]), Number(parts[3]))); break;
                        case "f":
                            // Index in the out lists of this face's first corner.
                            int start = outPositions.Count;
                            for (int c = 1; c < parts.Length; c++)
                            {
                                // A corner is v, v/vt, v//vn or v/vt/vn. In v//vn the middle part
                                // is empty.
                                string[] corner = parts[c].Split('/');
                                outPositions.Add(positions[Index(corner[0], positions.Count)]);
                                outUvs.Add(corner.Length > 1 && corner[1].Length > 0 ? uvs[Index(corner[1], uvs.Count)] : Vector2.zero);
                                if (corner.Length > 2 && corner[2].Length > 0)
                                {
                                    outNormals.Add(normals[Index(corner[2], normals.Count)]);
                                }
                                else
                                {
                                    hasNormals = false;
                                    outNormals.Add(Vector3.zero);
                                }
                            }
                            // Fans n corners into n-2 triangles. A quad gives (start, start+2,
                            // start+1) and (start, start+3, start+2). A face with fewer than three
                            // corners adds vertices but no triangles.
                            for (int i = 1; i < parts.Length - 2; i++)
                            {
                                indices.Add(start);
                                indices.Add(start + i + 1);
                                indices.Add(start + i);
                            }
                            break;
                    }
                }
            }

            // Caught by Load, so an empty model leaves the cube in place.
            if (indices.Count == 0) throw new InvalidDataException("the model has no faces");

            Mesh result = new Mesh { name = "ClimbingChalk" };
            // Indices of 16 bits cannot address more than 65535 vertices.
            if (outPositions.Count > 65535) result.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            result.SetVertices(outPositions);
            result.SetUVs(0, outUvs);
            result.SetTriangles(indices, 0);
            // Because no vertex is shared, RecalculateNormals gives flat per-face normals.
            if (hasNormals) result.SetNormals(outNormals);
            else result.RecalculateNormals();
            // These bounds later size the chalk's box collider.
            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// OBJ indices start at 1, and negative ones count back from the current end. With count
        /// 10, "3" gives 2 and "-1" gives 9. Zero or an out-of-range value makes the list indexer
        /// throw.
        /// </summary>
        private static int Index(string text, int count)
        {
            int value = int.Parse(text, CultureInfo.InvariantCulture);
            return value > 0 ? value - 1 : count + value;
        }

        /// <summary>
        /// The invariant culture reads "." as the decimal point under any locale, and
        /// NumberStyles.Float accepts exponents.
        /// </summary>
        private static float Number(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The local position given to defaultPos before Awake runs.
        /// </summary>
        internal static readonly Vector3 HeldAt = new Vector3(0.0f, 0.06f, 0.78f);

        [HarmonyPatch(typeof(Item), "Awake")]
        private static class ChalkBag
        {
            /// <summary>
            /// Runs before Awake's body, so Awake already sees the new defaultPos.
            /// </summary>
            private static void Prefix(Item __instance)
            {
                if (failed || !ClimbingChalkItem.IsChalk(__instance)) return;
                __instance.defaultPos = HeldAt;
            }

            private static void Postfix(Item __instance)
            {
                if (failed || !ClimbingChalkItem.IsChalk(__instance)) return;

                Transform model = __instance.transform.Find(ModelChild);
                MeshFilter filter = model != null ? model.GetComponent<MeshFilter>() : null;
                MeshRenderer renderer = model != null ? model.GetComponent<MeshRenderer>() : null;
                // Load comes last, so chalk without the expected Cube parts never triggers
                // loading.
                if (filter == null || renderer == null || !Load()) return;

                filter.sharedMesh = mesh;
                renderer.sharedMaterial = material;

                // The collider follows the mesh so the bag is as grabbable as it looks.
                if (model.TryGetComponent(out BoxCollider box))
                {
                    // The mesh bounds and the collider share the model transform's local space.
                    box.center = mesh.bounds.center;
                    box.size = mesh.bounds.size;
                }

                // The hands are posed only after a successful swap.
                Hold(__instance);
            }

            /// <summary>
            /// Sets Hand_L and Hand_R to fixed local poses that roughly mirror each other across X.
            /// Does nothing unless both are found.
            /// </summary>
            private static void Hold(Item item)
            {
                Transform left = item.transform.Find("Hand_L");
                Transform right = item.transform.Find("Hand_R");
                if (left == null || right == null) return;

                left.localPosition = new Vector3(-0.12f, -0.09f, -0.09f);
                left.localEulerAngles = new Vector3(276.7f, 263.3f, 293.3f);
                right.localPosition = new Vector3(0.124f, -0.09f, -0.09f);
                right.localEulerAngles = new Vector3(276.7f, 96.7f, 66.7f);
            }
        }

        [HarmonyPatch(typeof(Item), "SetState")]
        private static class BagInBackpack
        {
            private static void Postfix(Item __instance, ItemState setState)
            {
                // Runs after SetState's body, so this scale overrides whatever that body set.
                if (setState == ItemState.InBackpack && __instance.forceScale && !failed && ClimbingChalkItem.IsChalk(__instance))
                    __instance.transform.localScale = Vector3.one * BackpackScale;
            }
        }
    }
}

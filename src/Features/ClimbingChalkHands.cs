/*
 * Turns chalked climbers' hands white by laying a second skinned renderer over each body and
 * fading it in and out. Tick steps by Time.deltaTime: it starts tracking characters that become
 * chalked, eases each one's whiteness toward 1 or 0, and builds, rebuilds or tears down its
 * overlay. Create takes a hand mesh from MeshFor, which reads the embedded resource once through
 * Load. Follow copies visibility and opacity from the body each pass, and Remove destroys what
 * Create made. All of this state is static and keyed by character, so Reset clears every overlay
 * at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace UltimateAscent.Features
{
    // While someone is chalked their hands turn white, and fade back to their own colour once
    // the chalk runs out.
    //
    // The hands are a second skin: a copy of the climber's SkinnedMeshRenderer showing the hand
    // vertices only, bound to the very same bones, with a copy of the body's material painted
    // white.
    //
    // Format: "UACH", 2, the model count, and for each model: the bindpose count and the
    // bindposes (4x4, row by row), the vertex count and the vertices (position, normal, uv,
    // colour as RGBA bytes, 4 bone index bytes then 4 weights), the triangle count and the
    // triangles (16-bit). Then the map from bodies to models: its count and for each entry the
    // body mesh's name (length-prefixed UTF-8), its vertex count and the model's index.
    internal static class ClimbingChalkHands
    {
        /// <summary>
        /// Resource name passed to ClimbingChalkModel.Resource; Load reads the whole hand data from
        /// it.
        /// </summary>
        private const string HandsResource = "UltimateAscent.ClimbingChalk_hands.bin";

        /// <summary>
        /// A slightly warm off-white with full alpha, applied to the skin colour and to the RGB of
        /// both paint colours.
        /// </summary>
        private static readonly Color ChalkWhite = new Color(0.95f, 0.95f, 0.92f, 1f);

        /// <summary>
        /// Property IDs are looked up once; each use is guarded by HasProperty, so a shader lacking
        /// one of them is simply skipped for that property.
        /// </summary>
        private static readonly int SkinColorId = Shader.PropertyToID("_SkinColor");
        private static readonly int PaintColor1Id = Shader.PropertyToID("_Color1");
        private static readonly int PaintColor2Id = Shader.PropertyToID("_Color2");
        private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        private static readonly int VertexGhostId = Shader.PropertyToID("_VertexGhost");

        // The hands turn white as the chalk lands - over a little under a second - and fade
        // back to the climber's own colour more slowly once it wears off.
        private const float WhitenSeconds = 0.4f;
        /// <summary>
        /// Whiteness moves by deltaTime divided by these durations: at 60 fps whitening steps about
        /// 0.042 per frame and reaches 1 in 24 frames, while fading steps about 0.011 and takes 90
        /// frames.
        /// </summary>
        private const float FadeSeconds = 1.5f;

        /// <summary>
        /// Null until Load succeeds; once set, the models stay loaded for the rest of the run.
        /// </summary>
        private static List<Hands> hands;
        /// <summary>
        /// Keyed by body mesh name and vertex count joined with "|", the same key MeshFor builds.
        /// </summary>
        private static Dictionary<string, Hands> handsByBody;
        /// <summary>
        /// Once set, Load returns false at once and never reads the resource again.
        /// </summary>
        private static bool loadFailed;
        /// <summary>
        /// Keys already warned about, so each unknown body is logged only once.
        /// </summary>
        private readonly static HashSet<string> unknownBodies = new HashSet<string>();

        /// <summary>
        /// One hand model as read from the resource; mesh is built on first use and shared by every
        /// overlay using this model.
        /// </summary>
        private sealed class Hands
        {
            internal Matrix4x4[] bindposes;
            internal Vector3[] positions;
            internal Vector3[] normals;
            internal Vector2[] uvs;
            internal Color32[] colours;
            internal BoneWeight[] weights;
            internal int[] triangles;

            internal Mesh mesh;
        }

        /// <summary>
        /// Per-character progress: body and bodyMesh record what the overlay was built for so Tick
        /// can notice a swap, and white runs from 0 to 1.
        /// </summary>
        private sealed class Chalked
        {
            internal SkinnedMeshRenderer body;
            internal Mesh bodyMesh;
            internal SkinnedMeshRenderer overlay;
            internal Material material;
            internal float white;
        }

        private static readonly Dictionary<Character, Chalked> chalked = new Dictionary<Character, Chalked>();
        /// <summary>
        /// A copy of the keys, so entries can be removed from chalked while looping.
        /// </summary>
        private static readonly List<Character> scratch = new List<Character>();

        /// <summary>
        /// Destroys every overlay and forgets all characters; the loaded models and their meshes
        /// are kept.
        /// </summary>
        internal static void Reset()
        {
            foreach (Chalked state in chalked.Values)
                Remove(state);
            chalked.Clear();
        }

        internal static void Tick()
        {
            // New entries start at white 0; characters already tracked are skipped even once their
            // chalk has run out, so the fade continues.
            foreach (Character character in Character.AllCharacters)
                if (character != null && !chalked.ContainsKey(character) && ClimbingChalkItem.Chalked(character))
                    chalked[character] = new Chalked();

            if (chalked.Count == 0)
                return;

            scratch.Clear();
            scratch.AddRange(chalked.Keys);

            foreach (Character character in scratch)
            {
                Chalked state = chalked[character];
                // A destroyed character compares equal to null under Unity's rules; its overlay is
                // destroyed and its entry dropped.
                if (character == null)
                {
                    Remove(state);
                    chalked.Remove(character);
                    continue;
                }

                bool is_chalked = ClimbingChalkItem.Chalked(character);
                // MoveTowards never overshoots, so white stays within 0 to 1.
                state.white = Mathf.MoveTowards(
                    state.white,
                    is_chalked ? 1f : 0f,
                    Time.deltaTime / (is_chalked ? WhitenSeconds : FadeSeconds));

                // A character without customization refs has no body, which is handled like a
                // fully faded one below.
                CustomizationRefs refs =
                    character.refs.customization != null ? character.refs.customization.refs : null;
                SkinnedMeshRenderer body = refs != null ? refs.mainRenderer : null;

                // The overlay goes, but the entry survives while still chalked, so the hands
                // whiten again once a body is available.
                if (body == null || state.white <= 0f)
                {
                    Remove(state);
                    if (!is_chalked)
                        chalked.Remove(character);
                    continue;
                }

                // Rebuilt when there is no overlay, the body renderer was replaced, or its mesh
                // changed. If no model matches, overlay stays null and this is retried next pass,
                // with MeshFor warning only the first time.
                if (state.overlay == null || state.body != body || state.bodyMesh != body.sharedMesh)
                {
                    Remove(state);
                    Create(state, body);
                    if (state.overlay == null)
                        continue;
                }

                Follow(state);
            }
        }

        // The hands take the body's bones, root bone and bounds, so they are culled together
        // with the body.
        private static void Create(Chalked state, SkinnedMeshRenderer body)
        {
            state.body = body;
            state.bodyMesh = body.sharedMesh;

            Mesh mesh = MeshFor(body.sharedMesh);
            Material source = body.sharedMaterial;
            if (mesh == null || source == null)
                return;

            // Parented to the body without keeping world position and put on its layer, so the
            // same cameras render it.
            var holder = new GameObject("UltimateAscent Chalked Hands") { layer = body.gameObject.layer };
            holder.transform.SetParent(body.transform, false);

            var overlay = holder.AddComponent<SkinnedMeshRenderer>();
            overlay.sharedMesh = mesh;
            // Sharing the body's bones means the bone indices and bindposes in the resource must
            // follow the order of body.bones.
            overlay.bones = body.bones;
            overlay.rootBone = body.rootBone;
            overlay.localBounds = body.localBounds;
            overlay.updateWhenOffscreen = body.updateWhenOffscreen;
            // Shadows are off so the hands do not cast a second shadow over the body's own.
            overlay.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            overlay.receiveShadows = body.receiveShadows;
            overlay.lightProbeUsage = body.lightProbeUsage;

            // A copy, so the body's material stays untouched; this copy belongs to the state and
            // is destroyed by Remove.
            var material = new Material(source) { name = "ClimbingChalk White Hands" };

            // Drawn right after the body, so the hands land on top of it.
            material.renderQueue = source.renderQueue + 1;

            if (material.HasProperty(SkinColorId))
                material.SetColor(SkinColorId, ChalkWhite);

            // The paint colours turn white too, keeping their own alpha.
            foreach (int id in new int[] { PaintColor1Id, PaintColor2Id })
                if (material.HasProperty(id))
                {
                    // A paint colour of (0.2, 0.5, 0.1, 0.6) becomes (0.95, 0.95, 0.92, 0.6).
                    Color c = material.GetColor(id);
                    material.SetColor(id, new Color(ChalkWhite.r, ChalkWhite.g, ChalkWhite.b, c.a));
                }

            overlay.sharedMaterial = material;

            state.overlay = overlay;
            state.material = material;
        }

        // Keeps the hands in step with the body: shown when it is, its opacity scaled by how
        // white the hands are, and its vertex ghost passed through.
        private static void Follow(Chalked state)
        {
            SkinnedMeshRenderer body = state.body;
            // Mirrors the body every pass, so the hands are hidden whenever the body is.
            state.overlay.enabled = body.enabled;

            Material source = body.sharedMaterial;
            if (source == null)
                return;

            if (state.material.HasProperty(OpacityId))
            {
                // A body material lacking opacity counts as 1: with white at 0.5 the hands draw at
                // 0.5, and at body opacity 0.8 they draw at 0.4.
                float opacity = source.HasProperty(OpacityId) ? source.GetFloat(OpacityId) : 1f;
                state.material.SetFloat(OpacityId, opacity * state.white);
            }
            // The ghost value is copied only when both materials have it.
            if (state.material.HasProperty(VertexGhostId) && source.HasProperty(VertexGhostId))
                state.material.SetFloat(VertexGhostId, source.GetFloat(VertexGhostId));
        }

        /// <summary>
        /// Safe to call repeatedly; clearing the fields makes Tick see no overlay and rebuild. The
        /// shared model mesh is left alone.
        /// </summary>
        private static void Remove(Chalked state)
        {
            if (state.overlay != null)
                UnityEngine.Object.Destroy(state.overlay.gameObject);
            if (state.material != null)
                UnityEngine.Object.Destroy(state.material);

            state.overlay = null;
            state.material = null;
            state.body = null;
            state.bodyMesh = null;
        }

        // Which model belongs to the climber's current body: bodies are told apart by their
        // mesh's name and vertex count.
        private static Mesh MeshFor(Mesh body)
        {
            if (body == null || !Load())
                return null;

            // A mesh named Body with 5000 vertices gives "Body|5000".
            string key = body.name + "|" + body.vertexCount;

            if (!handsByBody.TryGetValue(key, out Hands model))
            {
                // Warned about once per body, not once per frame.
                if (unknownBodies.Add(key))
                    Plugin.Log.LogWarning("Climbing Chalk: no hands known for the body mesh " +
                        body.name + " (" + body.vertexCount + " vertices); its hands do not turn white.");
                return null;
            }

            // Built once per model; HideAndDontSave keeps it out of saved scenes and alive across
            // scene unloads.
            if (model.mesh == null)
            {
                var mesh = new Mesh { name = "ClimbingChalk hands" };
                mesh.SetVertices(model.positions);
                mesh.SetNormals(model.normals);
                mesh.SetUVs(0, model.uvs);
                mesh.SetColors(model.colours);
                mesh.boneWeights = model.weights;
                mesh.bindposes = model.bindposes;
                mesh.SetTriangles(model.triangles, 0);
                mesh.RecalculateBounds();
                mesh.hideFlags = HideFlags.HideAndDontSave;
                model.mesh = mesh;
            }

            return model.mesh;
        }

        private static bool Load()
        {
            // The outcome is cached: success returns true from then on, failure returns false from
            // then on.
            if (handsByBody != null || loadFailed)
                return handsByBody != null;

            try
            {
                // BinaryReader reads its integers and floats little-endian.
                using (var reader = new BinaryReader(new MemoryStream(
                    ClimbingChalkModel.Resource(HandsResource)), Encoding.UTF8))
                {
                    // Anything but the "UACH" tag and version 2 is rejected before any data is
                    // read.
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "UACH" || reader.ReadInt32() != 2)
                        throw new InvalidDataException("unknown format");

                    int model_count = reader.ReadInt32();

                    var models = new List<Hands>(model_count);
                    for (int m = 0; m < model_count; m++)
                    {
                        var model = new Hands();

                        int bindpose_count = reader.ReadInt32();
                        model.bindposes = new Matrix4x4[bindpose_count];
                        for (int b = 0; b < bindpose_count; b++)
                        {
                            // The matrix indexer takes row then column, matching the row-by-row
                            // order in the data.
                            var matrix = new Matrix4x4();
                            for (int row = 0; row < 4; row++)
                                for (int column = 0; column < 4; column++)
                                    matrix[row, column] = reader.ReadSingle();
                            model.bindposes[b] = matrix;
                        }

                        int vertex_count = reader.ReadInt32();
                        model.positions = new Vector3[vertex_count];
                        model.normals = new Vector3[vertex_count];
                        model.uvs = new Vector2[vertex_count];
                        model.colours = new Color32[vertex_count];
                        model.weights = new BoneWeight[vertex_count];
                        for (int v = 0; v < vertex_count; v++)
                        {
                            model.positions[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                            model.normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                            model.uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                            byte[] colour = reader.ReadBytes(4);
                            model.colours[v] = new Color32(colour[0], colour[1], colour[2], colour[3]);

                            // Bone indices are single bytes, so only the first 256 bones can be
                            // referenced.
                            byte[] bones = reader.ReadBytes(4);
                            model.weights[v] = new BoneWeight
                            {
                                boneIndex0 = bones[0],
                                boneIndex1 = bones[1],
                                boneIndex2 = bones[2],
                                boneIndex3 = bones[3],
                                weight0 = reader.ReadSingle(),
                                weight1 = reader.ReadSingle(),
                                weight2 = reader.ReadSingle(),
                                weight3 = reader.ReadSingle()
                            };
                        }

                        // This count is of index entries, three per triangle, each stored as an
                        // unsigned 16-bit value, so vertices past 65535 cannot be reached.
                        int triangle_count = reader.ReadInt32();
                        model.triangles = new int[triangle_count];
                        for (int t = 0; t < triangle_count; t++)
                            model.triangles[t] = reader.ReadUInt16();

                        models.Add(model);
                    }

                    var by_body = new Dictionary<string, Hands>();
                    int body_count = reader.ReadInt32();
                    for (int b = 0; b < body_count; b++)
                    {
                        // Each name is an int32 byte length followed by that many UTF-8 bytes.
                        string name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                        int vertex_count = reader.ReadInt32();
                        int model_index = reader.ReadInt32();
                        // A repeated key keeps the later entry; a model index out of range throws
                        // and ends up in the catch below.
                        by_body[name + "|" + vertex_count] = models[model_index];
                    }

                    // Assigned only after everything parsed, so a failed read never leaves partial
                    // data visible.
                    hands = models;
                    handsByBody = by_body;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any read error, such as truncated data ending the stream early, is logged once
                // and turns the feature off for good.
                loadFailed = true;
                Plugin.Log.LogError("The Climbing Chalk's white hands could not be loaded: " + ex.Message);
                return false;
            }
        }
    }
}

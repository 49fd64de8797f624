/*
 * Builds a red sash material once by cloning the spotted sash material and swapping in layers from
 * it and the galaxy sash. A Harmony postfix on each footstep calls Step, which checks that the
 * scout's drawn sash uses that material, raycasts under the foot that is down, and places a pooled
 * quad there. Tick must run regularly to age the prints. From seven seconds each print's alpha
 * cutoff rises until it is gone, and at ten seconds the quad is switched off for reuse. The print
 * material is derived from the sash material, so no print appears until MaterialFrom has
 * succeeded.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateAscent.Features
{
    // The pain sash is two of the game's sashes: the spotted sash's layers and the galaxy
    // sash's wisps, tinted red. A scout wearing it leaves bloody prints that fade away.
    internal static class PainSash
    {
        /// <summary>
        /// Wears and Find both compare by prefix, so any material whose name begins with this
        /// counts.
        /// </summary>
        internal const string MaterialName = "UA_M_Sash_Pain";

        private const string SpottedSash = "M_Sash_Ascent8";
        private const string GalaxySash = "M_Sash_Ascent9";

        // Ten seconds, three of them fading.
        internal const float PrintSeconds = 10f;
        private const float ErodeSeconds = 3f;
        /// <summary>
        /// Raising a print's alpha cutoff from this value toward GoneCutoff clips away more of the
        /// footprint picture until nothing is left.
        /// </summary>
        private const float FreshCutoff = 0.3f;
        private const float GoneCutoff = 1f;
        /// <summary>
        /// The quad is one unit square, so these scales give the print's size in metres: 0.15 wide
        /// and 0.3 long.
        /// </summary>
        private const float PrintLength = 0.3f;
        private const float PrintWidth = 0.15f;
        /// <summary>
        /// Lifts the print 1.5 cm along the ground normal so it does not sit exactly in the
        /// surface.
        /// </summary>
        private const float OverGround = 0.015f;
        private const float FootAhead = 0.05f;
        /// <summary>
        /// A step within 0.2 s of the scout's last print is dropped; one within 1 s counts as
        /// walking and alternates feet.
        /// </summary>
        private const float StepGap = 0.2f;
        private const float WalkGap = 1f;
        /// <summary>
        /// At 40 prints a scout reuses his own oldest; at 160 prints in all, the oldest anyone made
        /// is reused.
        /// </summary>
        private const int PrintsPerScout = 40;
        private const int PrintsInAll = 160;

        private static MaterialPropertyBlock block;
        private static Material material;
        private static Material printMaterial;
        private static Mesh quad;
        /// <summary>
        /// Latches a failed build so MaterialFrom neither retries nor warns again.
        /// </summary>
        private static bool failed;
        /// <summary>
        /// Only the first exception from Step is logged.
        /// </summary>
        private static bool stepFailed;

        internal static int PrintsShown
        {
            get
            {
                // Destroyed bodies and inactive pooled quads are not counted.
                int shown = 0;
                foreach (Print print in prints)
                    if (print.Body != null && print.Body.activeSelf) shown++;
                return shown;
            }
        }

        internal static IEnumerable<Transform> PrintsOnGround()
        {
            foreach (Print print in prints)
                if (print.Body != null && print.Body.activeSelf) yield return print.Body.transform;
        }

        internal static Material MaterialFrom(Material[] sashes)
        {
            // Once built or failed, the cached result (null on failure) is returned without
            // searching again.
            if (material != null || failed) return material;

            Material spotted = Find(sashes, SpottedSash);
            Material galaxy = Find(sashes, GalaxySash);

            Texture stamp = spotted != null ? spotted.GetTexture("_Texture1") : null;
            Texture bar = spotted != null ? spotted.GetTexture("_Texture3") : null;
            Texture wisps = galaxy != null ? galaxy.GetTexture("_Texture1") : null;

            if (stamp == null || bar == null || wisps == null)
            {
                failed = true;
                Plugin.Log.LogWarning("Pain Sash: the game's sash layers are missing "
                    + $"(spotted sash {spotted != null}, galaxy sash {galaxy != null}).");
                return null;
            }

            // The clone keeps the spotted sash's shader and all its other properties, which the
            // calls below overwrite layer by layer.
            Material m = new(spotted) { name = MaterialName, hideFlags = HideFlags.DontUnloadUnusedAsset };

            m.SetVector("_HueShifts", Vector4.zero);
            m.SetColor("_Tint", Color.white);
            m.SetColor("_BaseColor", new Color(.05f, .004f, .006f, 1f));

            Layer(m, 1, stamp, new Color(.2f, .055f, .055f, .8f), .12f, .2f, .3f);
            Layer(m, 2, wisps, new Color(.02f, .001f, .002f, .9f), .3f, .45f, .5f,
                new Vector2(.004f, -.008f));

            // Layer three keeps the texture cloned from the spotted sash; only its color, range
            // and scale are changed.
            m.SetColor("_Color3", new Color(.16f, .006f, .008f, 1f));
            m.SetVector("_Remap3", new Vector4(.4f, .6f, 0f, 0f));
            m.SetFloat("_UV3", .35f);
            Layer(m, 4, bar, new Color(.4f, .02f, .02f, 1f), .7f, .8f, .6f,
                new Vector2(-.003f, .006f));

            material = m;
            return material;
        }

        private static Material Find(Material[] sashes, string name)
        {
            if (sashes == null) return null;
            foreach (Material sash in sashes)
                if (sash != null && sash.name.StartsWith(name, StringComparison.Ordinal)) return sash;
            return null;
        }

        /// <summary>
        /// Sets the numbered properties of one shader layer; for example n = 2 sets _Texture2,
        /// _Color2, _Remap2, _UV2 and _Tex2Movement, with no drift unless one is given.
        /// </summary>
        private static void Layer(Material m, int n, Texture texture, Color color, float from, float to,
            float scale, Vector2 drift = default)
        {
            m.SetTexture($"_Texture{n}", texture);
            m.SetColor($"_Color{n}", color);
            m.SetVector($"_Remap{n}", new Vector4(from, to, 0f, 0f));
            m.SetFloat($"_UV{n}", scale);
            m.SetVector($"_Tex{n}Movement", new Vector4(drift.x, drift.y, 0f, 0f));
            m.SetFloat($"_Height{n}", 0f);
            m.SetFloat($"_Triplanar{n}On", 0f);
            m.SetFloat($"_UseHeightMask{n}", 0f);
        }

        // Decided against the sash that was actually drawn.
        internal static bool Wears(Character scout)
        {
            // Any missing link in the customization chain means the scout is not wearing it.
            if (scout == null || scout.refs == null || scout.refs.customization == null
                || scout.refs.customization.refs == null) return false;
            Renderer sash = scout.refs.customization.refs.sashRenderer;
            if (sash == null || !sash.enabled || !sash.gameObject.activeInHierarchy) return false;
            Material[] worn = sash.sharedMaterials;
            // Only the second material slot is checked, so a renderer with a single material never
            // counts.
            return worn.Length > 1 && worn[1] != null && worn[1].name.StartsWith(MaterialName, StringComparison.Ordinal);
        }

        // ---- the prints ------------------------------------------------------------------

        private static void Step(Character scout, LayerMask floor)
        {
            // Without the sash material no print material can be made.
            if (material == null || !Wears(scout)) return;
            CharacterData data = scout.data;
            // Only a foot that is down counts.
            if (data.dead || data.passedOut || data.fullyPassedOut || data.isClimbingAnything
                || !data.isGrounded || data.isInWater) return;

            // Example: last print at 5.0 s. At 5.1 s the step is dropped; at 5.5 s it is walking
            // and the other foot is used; at 6.2 s the lower foot is chosen.
            bool walking = lastPrint.TryGetValue(scout, out (float t, bool left) last)
                && Time.time - last.t < WalkGap;
            if (walking && Time.time - last.t < StepGap) return;

            // While walking the feet alternate; otherwise the lower foot is the one down.
            Vector3 leftFoot = scout.GetBodypart(BodypartType.Foot_L).transform.position;
            Vector3 rightFoot = scout.GetBodypart(BodypartType.Foot_R).transform.position;
            bool left = walking ? !last.left : leftFoot.y < rightFoot.y;

            Vector3 velocity = Vector3.ProjectOnPlane(data.avarageVelocity, Vector3.up);
            // 0.09 is 0.3 m/s squared. Slower than that, the flat look direction sets the print's
            // heading.
            Vector3 ahead = velocity.sqrMagnitude > .09f ? velocity.normalized : data.lookDirection_Flat;
            Vector3 origin = (left ? leftFoot : rightFoot) + ahead * FootAhead;

            // The ray starts half a metre above the foot and reaches a metre below it, ignoring
            // triggers.
            if (ahead.sqrMagnitude < 0.0001f
                || !Physics.Raycast(origin + Vector3.up * .5f, Vector3.down, out RaycastHit hit, 1.5f,
                    floor, QueryTriggerInteraction.Ignore)) return;

            // The print lies along the walk, in the plane of the ground under him.
            Vector3 along = Vector3.ProjectOnPlane(ahead, hit.normal);
            // This is zero when the heading runs along the ground normal, as on a wall facing the
            // walk.
            if (along.sqrMagnitude < 0.0001f) return;

            Print print = Take(scout);
            if (print == null) return;

            // Only a placed print is remembered, so a missed raycast does not flip the next foot.
            lastPrint[scout] = (Time.time, left);
            // The quad's forward axis follows the walk and its up axis the normal, so it lies flat
            // on the ground.
            print.Body.transform.SetPositionAndRotation(
                hit.point + hit.normal * OverGround, Quaternion.LookRotation(along, hit.normal));
            // The left print is mirrored.
            print.Body.transform.localScale = new Vector3(left ? -PrintWidth : PrintWidth, 1f, PrintLength);

            print.Scout = scout;
            print.Born = Time.time;
            // A reused quad may still hold a faded cutoff, so it is set back to fresh before it
            // shows.
            Cut(print.Renderer, FreshCutoff);
            print.Body.SetActive(true);
        }

        // A dormant quad to wear this step, or the oldest one to give up if none would.
        private static Print Take(Character scout)
        {
            // The order is: the scout's own oldest once he has 40, then any dormant quad, then the
            // oldest of all at 160, and only then a new quad.
            Print free = null, oldest = null, mine = null;
            int shown = 0, own = 0;
            // Drops entries whose GameObject was destroyed, so the loop below can use Body
            // directly.
            prints.RemoveAll(p => p.Body == null);
            foreach (Print print in prints)
            {
                if (!print.Body.activeSelf)
                {
                    free ??= print;
                    continue;
                }
                shown++;
                if (oldest == null || print.Born < oldest.Born) oldest = print;
                if (print.Scout == scout)
                {
                    own++;
                    if (mine == null || print.Born < mine.Born) mine = print;
                }
            }
            if (own >= PrintsPerScout) return mine;
            if (free != null) return free;
            if (shown >= PrintsInAll) return oldest;

            Material found = PrintMaterial();
            if (found == null) return null;

            // No collider.
            GameObject body = new("UltimateAscent Bloody Print");
            // Kept inactive until Step has placed it and set its cutoff.
            body.SetActive(false);
            body.AddComponent<MeshFilter>().sharedMesh = Quad();
            MeshRenderer renderer = body.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = found;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            Print made = new() { Body = body, Renderer = renderer };
            prints.Add(made);
            return made;
        }

        // The picture's own alpha is the shape.
        private static Material PrintMaterial()
        {
            // Built once and shared by every print quad.
            if (printMaterial != null) return printMaterial;
            Texture2D icon = ModCosmetics.Icon("PainSash_footprint.png");
            if (material == null || icon == null) return null;
            icon.wrapMode = TextureWrapMode.Clamp;

            printMaterial = new Material(material) { name = MaterialName + " Print", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Clears the drift cloned from the sash so the print does not move on the ground.
            for (int i = 1; i <= 4; i++) printMaterial.SetVector($"_Tex{i}Movement", Vector4.zero);
            printMaterial.SetColor("_Color1", Color.clear);

            printMaterial.SetTexture("_MainTex", icon);
            printMaterial.SetFloat("_UseTextureAlpha", 1f);
            printMaterial.SetFloat("_AlphaClip", FreshCutoff);
            // Both faces are drawn, so left prints, mirrored by a negative scale, still show.
            printMaterial.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            return printMaterial;
        }

        /// <summary>
        /// A unit square in the XZ plane centred on the origin, with v along +Z so the picture
        /// points the way the print faces.
        /// </summary>
        private static Mesh Quad()
        {
            if (quad != null) return quad;
            quad = new Mesh { name = "UltimateAscent Print Quad" };
            quad.vertices = new[] { new Vector3(-.5f, 0f, -.5f), new Vector3(-.5f, 0f, .5f),
                                    new Vector3(.5f, 0f, .5f), new Vector3(.5f, 0f, -.5f) };
            quad.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            quad.RecalculateNormals();
            quad.RecalculateTangents();
            quad.RecalculateBounds();
            return quad;
        }

        /// <summary>
        /// Each renderer keeps its own cutoff while sharing one material. The block is first read
        /// back from that renderer, so any other values it holds stay.
        /// </summary>
        private static void Cut(Renderer renderer, float cutoff)
        {
            // One block, reused.
            block ??= new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetFloat(AlphaClip, cutoff);
            renderer.SetPropertyBlock(block);
        }

        internal static void Tick()
        {
            if (prints.Count == 0) return;
            float now = Time.time;
            foreach (Print print in prints)
            {
                if (print.Body == null || !print.Body.activeSelf) continue;
                // Example: at 8.5 s of age the cutoff is Lerp(0.3, 1, (8.5 - 7) / 3) = 0.65.
                float age = now - print.Born;
                if (age >= PrintSeconds)
                {
                    // The quad stays in the pool as a dormant print for Take to reuse.
                    print.Body.SetActive(false);
                    continue;
                }
                // Seven seconds fresh, three drying out.
                if (age > PrintSeconds - ErodeSeconds)
                    Cut(print.Renderer, Mathf.Lerp(FreshCutoff, GoneCutoff,
                        (age - (PrintSeconds - ErodeSeconds)) / ErodeSeconds));
            }
        }

        /// <summary>
        /// Destroys all print objects and forgets every scout's last step; the built materials and
        /// quad are kept.
        /// </summary>
        internal static void Reset()
        {
            foreach (Print print in prints)
                if (print.Body != null) UnityEngine.Object.Destroy(print.Body);
            prints.Clear();
            lastPrint.Clear();
        }

        private sealed class Print
        {
            internal GameObject Body;
            internal Renderer Renderer;
            internal Character Scout;
            /// <summary>
            /// Time.time when the print was placed; both aging and the choice of which print to
            /// reuse go by it.
            /// </summary>
            internal float Born;
        }

        private static readonly List<Print> prints = new();
        /// <summary>
        /// Each scout's last print time and foot. Entries are removed only by Reset.
        /// </summary>
        private static readonly Dictionary<Character, (float t, bool left)> lastPrint = new();
        /// <summary>
        /// The same property that PrintMaterial sets by name, cached as an ID for the per-renderer
        /// blocks.
        /// </summary>
        private static readonly int AlphaClip = Shader.PropertyToID("_AlphaClip");

        /// <summary>
        /// The patched method is named by string, so it is found at patch time.
        /// </summary>
        [HarmonyPatch(typeof(FootStepPlayer), "PlayStep")]
        private static class OnStep
        {
            private static void Postfix(FootStepPlayer __instance)
            {
                // Any exception is caught here, so a failed print never escapes into the game's
                // footstep call.
                try { Step(__instance.character, __instance.floorLayer); }
                catch (Exception e)
                {
                    if (!stepFailed) { stepFailed = true; Plugin.Log.LogWarning($"Pain Sash: a footprint could not be left ({e.Message})."); }
                }
            }
        }
    }
}

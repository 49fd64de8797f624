/*
 * Generates the spruce branch's look in code: four materials copied from the snake skin material,
 * each given a small vertical gradient texture, and a procedural mesh whose parts use those
 * materials by index. Branch lays one main shoot along the stick's length axis and adds three side
 * boughs. Shoot draws each one as a tapering bark tube with whorls of scales, paired needles and a
 * brush at the tip. A fixed random seed makes every built branch identical. The materials and the
 * needle mesh are made on first use and then shared.
 */
using System;
using UnityEngine;

namespace UltimateAscent.Features
{
    // The spruce branch mesh and its four materials, each showing a colour
    // gradient along the texture's height.
    internal static class SpruceLook
    {
        /// <summary>
        /// These are mesh part indices in the same order as Materials; Kinds is their count.
        /// </summary>
        internal const int Green = 0, Yellow = 1, Bark = 2, Scales = 3, Kinds = 4;
        static Material[] materials;
        static Mesh needle;

        internal static Material[] Materials
        {
            get
            {
                // Built once on first read; the order must stay Green, Yellow, Bark, Scales to
                // match the indices above.
                return materials ??= new[]
                {
                    Make("UA_SpruceNeedle", Along("UA_SpruceNeedle", new Color(0.60f, 0.61f, 0.38f), new Color(0.35f, 0.49f, 0.35f), new Color(0.29f, 0.43f, 0.31f)), 0.25f),
                    Make("UA_SpruceNeedleYellow", Along("UA_SpruceNeedleYellow", new Color(0.68f, 0.64f, 0.35f), new Color(0.54f, 0.57f, 0.31f), new Color(0.43f, 0.50f, 0.31f)), 0.25f),
                    Make("UA_SpruceBark", Along("UA_SpruceBark", new Color(0.44f, 0.37f, 0.31f), new Color(0.42f, 0.35f, 0.29f), new Color(0.40f, 0.33f, 0.28f)), 0.05f),
                    Make("UA_SpruceScales", Along("UA_SpruceScales", new Color(0.33f, 0.27f, 0.22f), new Color(0.36f, 0.30f, 0.25f), new Color(0.46f, 0.40f, 0.34f)), 0.05f),
                };
            }
        }

        // A copy of the snake skin material showing the given texture untinted.
        static Material Make(string name, Texture2D texture, float smooth)
        {
            Material material = new Material(Snakes.Skin()) { name = name };
            material.SetTexture("_BaseTexture", texture);
            material.SetColor("_Tint", Color.white);
            material.SetColor("_BaseColor", Color.white);
            material.SetFloat("_BaseSmooth", smooth);
            // Secondary textures are set to white only where the shader has them.
            foreach (string property in new[] { "_Texture1", "_Texture2" })
                if (material.HasProperty(property)) material.SetTexture(property, Texture2D.whiteTexture);
            return material;
        }

        /// <summary>
        /// Builds a 4×64 texture that changes colour only along its height: from `from` to `middle`
        /// over the bottom quarter, then to `to` over the rest.
        /// </summary>
        static Texture2D Along(string name, Color from, Color middle, Color to)
        {
            Texture2D colour = new Texture2D(4, 64, TextureFormat.RGBA32, true, false) { name = name };
            colour.wrapMode = TextureWrapMode.Clamp;
            colour.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 64; y++)
            {
                // Sampling at pixel centres: y = 8 gives at = 8.5/64 ≈ 0.133, about 53% of the way
                // from `from` to `middle`.
                float at = (y + 0.5f) / 64f;
                Color c = at < 0.25f ? Color.Lerp(from, middle, at / 0.25f) : Color.Lerp(middle, to, (at - 0.25f) / 0.75f);
                for (int x = 0; x < 4; x++) colour.SetPixel(x, y, c);
            }
            // Builds mipmaps, then makes the texture non-readable, dropping its CPU copy.
            colour.Apply(true, true);
            return colour;
        }

        internal const float NeedleRadius = 0.011f;

        /// <summary>
        /// Built on first use and reused.
        /// </summary>
        internal static Mesh Needle { get { return needle ?? (needle = MakeNeedle()); } }

        static Mesh MakeNeedle()
        {
            GoatMesh mesh = new GoatMesh(1);
            // Along z from -0.5 to 0.5: a narrow base, the full radius just after it, a slight
            // narrowing, then a near point at the tip.
            GoatRing[] rings =
            {
                new GoatRing(0f, 0f, -0.50f, 0.005f, 0.005f, 2f),
                new GoatRing(0f, 0f, -0.48f, NeedleRadius, NeedleRadius, 2.3f),
                new GoatRing(0f, 0f, 0.20f, 0.009f, 0.009f, 2.3f),
                new GoatRing(0f, 0f, 0.50f, 0.0004f, 0.0004f, 2f),
            };
            mesh.Tube(Green, rings, 4, Vector3.up, 1f, true, 1);
            return mesh.Build("UA_SpruceNeedle");
        }

        internal static Mesh Branch(Bounds stick)
        {
            GoatMesh mesh = new GoatMesh(Kinds);
            // A fixed seed of 43 gives the same branch on every build.
            System.Random dice = new System.Random(43);
            // The stick's length is taken along local z, and the stem runs through the bounds'
            // centre from min z to max z.
            float length = stick.size.z;
            Vector3 from = new Vector3(stick.center.x, stick.center.y, stick.min.z);
            Vector3 to = new Vector3(stick.center.x, stick.center.y, stick.max.z);

            // Stem thickness from the stick's length.
            float thick = length * 0.016f;
            // Main shoot: stem radius 1.6% of the length, needles 17% of it long, no needles over
            // the first 16%, and whorls 1.1% apart, so about 91 whorls whatever the length.
            Shoot(mesh, from, to, thick, 0.16f, length * 0.17f, length * 0.011f, dice);

            // Three side boughs on alternating sides, shorter towards the tip.
            float[] at = { 0.38f, 0.55f, 0.70f };
            for (int i = 0; i < at.Length; i++)
            {
                Vector3 base_ = Vector3.Lerp(from, to, at[i]);
                // Angle around the stem: 80–100 degrees on alternating sides, plus 15 per bough;
                // bough 1 lands between -85 and -65.
                float side = (i % 2 == 0 ? 1f : -1f) * (80f + 20f * Dice(dice)) + 15f * i;
                // The bough leans out in that direction (weight 0.75) while still heading toward
                // the tip (weight 1).
                Vector3 lean = (Quaternion.AngleAxis(side, Vector3.forward) * Vector3.up * 0.75f
                    + Vector3.forward).normalized;
                // Bough lengths are 30%, 25% and 20% of the stick length.
                Vector3 tip = base_ + lean * (length * Mathf.Lerp(0.30f, 0.20f, i / 2f));
                // Side boughs are half as thick and bare only over their first 5%.
                Shoot(mesh, base_, tip, thick * 0.5f, 0.05f, length * 0.13f, length * 0.011f, dice);
            }
            return mesh.Build("UA_SpruceBranch");
        }

        static float Dice(System.Random dice) { return (float)dice.NextDouble(); }

        // One shoot: a tapering bark stem with whorls of six scales along it,
        // needle pairs on each scale past the bare share, and a brush of
        // needles at the tip.
        static void Shoot(GoatMesh mesh, Vector3 from, Vector3 to, float thick, float bareShare,
            float needleLength, float spacing, System.Random dice)
        {
            Vector3 along = to - from;
            float length = along.magnitude;
            // from and to must differ, since along is divided by the length.
            along /= length;
            var stem = new System.Collections.Generic.List<GoatRing>();
            // Six rings taper linearly from thick at the base to 35% of it at the tip.
            for (int i = 0; i <= 5; i++)
            {
                float share = i / 5f;
                float radius = Mathf.Lerp(thick, thick * 0.35f, share);
                stem.Add(new GoatRing(from + along * (length * share), radius, radius, 2f));
            }
            // Up is the reference axis unless the shoot is nearly vertical; then right is used so
            // the cross product below can't vanish.
            mesh.Tube(Bark, stem, 8, Mathf.Abs(along.y) < 0.9f ? Vector3.up : Vector3.right, length, true, 1);

            // across and across2 are perpendicular to the shoot and to each other, framing the
            // circle the scales point out into.
            Vector3 across = Vector3.Cross(along, Mathf.Abs(along.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 across2 = Vector3.Cross(along, across);
            // There is at least one whorl per spacing of length, with a minimum of three.
            int whorls = Mathf.Max(3, Mathf.RoundToInt(length / spacing));
            for (int whorl = 0; whorl < whorls; whorl++)
            {
                // Whorls sit at slice middles; 4 whorls fall at 12.5%, 37.5%, 62.5% and 87.5%.
                float share = (whorl + 0.5f) / whorls;
                Vector3 ring = from + along * (length * share);
                float radius = Mathf.Lerp(thick, thick * 0.35f, share);
                for (int arm = 0; arm < 6; arm++)
                {
                    // Six arms 60 degrees apart, every other whorl offset by 30, each jittered up
                    // to about ±10.5 degrees.
                    float angle = Mathf.PI * 2f * (arm + whorl % 2 * 0.5f + (Dice(dice) - 0.5f) * 0.35f) / 6f;
                    Vector3 out_ = across * Mathf.Cos(angle) + across2 * Mathf.Sin(angle);
                    // A scale starts just inside the stem surface and points mostly outward,
                    // leaning toward the tip.
                    Vector3 hub = ring + out_ * (radius * 0.85f);
                    Vector3 tip = hub + (out_ * 0.9f + along * 0.6f).normalized * (thick * 0.55f);
                    mesh.Tuft(Scales, hub, tip, thick * 0.22f);
                    // Every whorl gets scales, but only whorls past the bare share get needles.
                    if (share < bareShare) continue;
                    // Needles shorten to 75% toward the tip and vary by ±15%.
                    float size = needleLength * Mathf.Lerp(1f, 0.75f, share) * (0.85f + 0.3f * Dice(dice));
                    Vector3 lift = (out_ * 0.62f + along).normalized;
                    for (int pair = -1; pair <= 1; pair += 2)
                    {
                        // Each needle splays 5–10 degrees to its side around the shoot and tilts
                        // up to ±7 degrees around the outward axis; about 15% are yellow.
                        Vector3 needleDir = Quaternion.AngleAxis(pair * (5f + 5f * Dice(dice)), along)
                            * Quaternion.AngleAxis((Dice(dice) - 0.5f) * 14f, out_) * lift;
                        int kind = Dice(dice) < 0.15f ? Yellow : Green;
                        // Needles start slightly back from the scale tip.
                        mesh.Tuft(kind, tip - out_ * (thick * 0.1f), tip + needleDir * size, size * 0.012f);
                    }
                }
            }

            // A brush of needles out from the tip.
            for (int diverge = 0; diverge < 10; diverge++)
            {
                // Ten needles spaced evenly around the tip, about 19 degrees off the shoot axis,
                // at 70% of the needle length ±15%.
                float angle = Mathf.PI * 2f * diverge / 10f;
                Vector3 needleDir = ((across * Mathf.Cos(angle) + across2 * Mathf.Sin(angle)) * 0.35f + along).normalized;
                float size = needleLength * 0.7f * (0.85f + 0.3f * Dice(dice));
                mesh.Tuft(Green, to, to + needleDir * size, size * 0.012f);
            }
        }
    }
}

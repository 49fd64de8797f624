/*
 * Builds procedural crab meshes and their materials on first use and returns the cached copies
 * afterwards. Each mesh is assembled from GoatMesh tubes and balls tagged with a part kind, and
 * that same kind index picks the colour in Tints and the material in Materials, so all three must
 * stay in the same order. The body, the cooked leg and the materials are built lazily by their
 * properties. Leg and claw pieces are cached per side and size. Knee, Wrist and ClawTip return the
 * points where the matching meshes end, so a child piece placed there lines up with its parent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimateAscent.Features
{
    /// <summary>
    /// Shared crab meshes and materials, built once and cached.
    /// </summary>
    internal static class CrabBody
    {
        /// <summary>
        /// Part kinds double as indices into Tints, Materials and the names and smoothness arrays
        /// in MakeMaterials; Kinds is their count and the number of kinds each GoatMesh is given.
        /// </summary>
        internal const int Shell = 0, Belly = 1, Joint = 2, Tip = 3, Eye = 4, Meat = 5, Kinds = 6;
        /// <summary>
        /// Claw size factors: every coordinate and radius of the claw meshes and joint helpers is
        /// multiplied by this value.
        /// </summary>
        internal const float BigClaw = 1.4f, SmallClaw = 1.15f;
        internal const float LegScale = 1.5f;
        /// <summary>
        /// Shell, belly, joint, tip and eye tints are halved when cooked, while meat keeps its full
        /// cooked colour.
        /// </summary>
        internal const float CookedShade = 0.5f;

        /// <summary>
        /// Returns the tint a part of the given kind should take at the given cooking level.
        /// </summary>
        internal static Color CookedTint(int kind, int cooked)
        {
            // Colour times Colour multiplies each channel, and Colour times float scales alpha
            // too. With a white cook colour, the shell would become (0.37, 0.05, 0.03) with alpha
            // 0.5.
            Color c = Tints[kind] * ItemCooking.GetCookColor(cooked) * (kind == Meat ? 1f : CookedShade);
            // Alpha is reset here because the shade factor above would otherwise leave non-meat
            // parts half transparent.
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Entries follow the kind constants, from Shell = 0 to Meat = 5. Adding a kind means
        /// adding a tint here and a name and smoothness in MakeMaterials.
        /// </summary>
        internal static readonly Color[] Tints =
        {
            new Color(0.74f, 0.10f, 0.06f),         //shell
            new Color(0.95f, 0.75f, 0.55f),         //belly
            new Color(0.9f, 0.4f, 0.24f),           //joint
            new Color(0.18f, 0.06f, 0.05f),         //tip
            new Color(0.03f, 0.03f, 0.03f),         //eye
            new Color(0.98f, 0.95f, 0.9f),          //meat
        };

        private static Material[] materials;
        private static Mesh body, legMesh;
        /// <summary>
        /// Leg and claw meshes keyed by piece name plus side and size, such as "upper-1" or
        /// "arm11.4".
        /// </summary>
        private static readonly Dictionary<string, Mesh> parts = new Dictionary<string, Mesh>();

        internal static Material[] Materials => materials ?? (materials = MakeMaterials());
        internal static Mesh BodyMesh => body ?? (body = MakeBody());
        internal static Mesh LegMesh => legMesh ?? (legMesh = MakeLeg());

        /// <summary>
        /// Builds a mesh through make only when the key is absent or its stored mesh tests null,
        /// then stores it, so each key is built once.
        /// </summary>
        private static Mesh Cached(string key, System.Func<Mesh> make)
        {
            // The == null test uses Unity's object equality, so a mesh that has been destroyed but
            // is still in the dictionary gets rebuilt.
            if (!parts.TryGetValue(key, out Mesh mesh) || mesh == null)
            {
                mesh = make();
                parts[key] = mesh;
            }
            return mesh;
        }

        //hip knuckles at the reference spreads, lean in local x so rotations fan them out
        private static readonly float[] HipZ = { 0.046f, 0.014f, -0.02f, -0.054f }, HipFan = { 28, 9, -10, -30 };

        /// <summary>
        /// j picks one of the four leg pairs, with 0 at the front, and side is +1 or -1 to mirror
        /// across x. Any j outside 0 to 3 throws.
        /// </summary>
        internal static Vector3 Hip(int j, float side) => new Vector3(side * 0.112f, 0.105f, HipZ[j]);
        /// <summary>
        /// Turns the hip around y by HipFan degrees, mirrored by side. For j = 0 and side = 1 that
        /// is -28 degrees, so front and back legs splay apart.
        /// </summary>
        internal static Quaternion HipTurn(int j, float side) => Quaternion.Euler(0, -side * HipFan[j], 0);

        //leg: thigh (upper) bends at the knee, so the lower leg is a child of it
        internal static Vector3 Knee(float side) => new Vector3(side * 0.078f, 0.036f, 0f);
        /// <summary>
        /// The thigh ends in a joint ball at exactly Knee(side), so a lower leg parented at Knee
        /// pivots on that ball.
        /// </summary>
        internal static Mesh LegUpper(float side) => Cached("upper" + side, () =>
        {
            var m = new GoatMesh(Kinds);
            m.Tube(Shell, new[] { new GoatRing(0, 0, 0, .018f, .015f, 2.2f), new GoatRing(side * 0.04f, 0.022f, 0f, .017f, .015f, 2.2f),
                                  new GoatRing(side * 0.078f, 0.036f, 0f, .015f, .014f, 2.2f) }, 8, Vector3.up, 0.2f, true, 1);
            m.Ball(Joint, new Vector3(side * 0.078f, 0.036f, 0f), new Vector3(.0155f, .0155f, .0155f), 6, 8);
            return m.Build("UA_Crab Leg");
        });
        /// <summary>
        /// The shin hangs downward from its origin. Its tip tube starts slightly inside the end of
        /// the shell tube so the two overlap with no gap.
        /// </summary>
        internal static Mesh LegLower(float side) => Cached("lower" + side, () =>
        {
            var m = new GoatMesh(Kinds);
            m.Tube(Shell, new[] { new GoatRing(0, 0, 0, .0145f, .013f, 2.2f), new GoatRing(side * 0.032f, -0.05f, 0.0f, .0115f, .0105f, 2.2f),
                                  new GoatRing(side * 0.052f, -0.098f, 0f, .008f, .0072f, 2.2f) }, 8, Vector3.forward, 0.2f, true, 1);
            //the tapered tip
            m.Tube(Tip, new[] { new GoatRing(side * 0.05f, -0.094f, 0f, .008f, .0072f, 2.2f), new GoatRing(side * 0.058f, -0.112f, 0f, .0052f, .0047f, 2.2f),
                                new GoatRing(side * 0.062f, -0.124f, 0f, .0014f, .0014f, 2.2f) }, 8, Vector3.forward, 0.2f, true, 1);
            return m.Build("UA_Crab Shin");
        });

        //claw: an upper arm swelling into a hand with its pincer
        internal static Vector3 Shoulder(float side) => new Vector3(side * 0.082f, 0.11f, 0.082f);
        /// <summary>
        /// Same point as the arm's last ring and joint ball. For side 1 and size 1.4 it is (0.0476,
        /// 0.0168, 0.0868).
        /// </summary>
        internal static Vector3 Wrist(float side, float size) => new Vector3(side * 0.034f, 0.012f, 0.062f) * size;
        internal static Vector3 FingerHinge(float side, float size) => new Vector3(side * 0.002f, 0.013f, 0.05f) * size;
        /// <summary>
        /// Matches the last ring of the hand's tip tube, the point of the fixed thumb.
        /// </summary>
        internal static Vector3 ClawTip(float side, float size) => new Vector3(-side * 0.005f, -0.004f, 0.104f) * size;

        /// <summary>
        /// Keys include size, so the big and small claws on each side get separate meshes.
        /// </summary>
        internal static Mesh ClawArm(float side, float size) => Cached("arm" + side + size, () =>
        {
            var m = new GoatMesh(Kinds);
            m.Tube(Shell, new[] { new GoatRing(Vector3.zero, .015f * size, .013f * size, 2.2f),
                                  new GoatRing(new Vector3(side * 0.024f, 0.007f, 0.036f) * size, .016f * size, .014f * size, 2.2f),
                                  new GoatRing(new Vector3(side * 0.034f, 0.012f, 0.062f) * size, .017f * size, .015f * size, 2.2f) }, 10, Vector3.up, 0.2f, true, 1);
            // The joint ball sits on the Wrist point, which is where the hand is meant to pivot.
            m.Ball(Joint, new Vector3(side * 0.034f, 0.012f, 0.062f) * size, Vector3.one * .016f * size, 6, 10);
            return m.Build("UA_Crab Arm");
        });
        /// <summary>
        /// The thumb and its tip use -side, which mirrors them in x against the arm and finger on
        /// the same side.
        /// </summary>
        internal static Mesh ClawHand(float side, float size) => Cached("hand" + side + size, () =>
        {
            var m = new GoatMesh(Kinds);
            //palm wrapping the thumb
            m.Tube(Shell, new[] { new GoatRing(new Vector3(0, 0, -0.006f) * size, .019f * size, .016f * size, 2.3f),
                                  new GoatRing(new Vector3(0, 0.004f, 0.026f) * size, .029f * size, .023f * size, 2.3f),
                                  new GoatRing(new Vector3(0, 0.003f, 0.056f) * size, .024f * size, .019f * size, 2.3f) }, 12, Vector3.up, 0.2f, true, 1);
            //the fixed thumb opposing the finger
            m.Tube(Shell, new[] { new GoatRing(new Vector3(-side * 0.004f, -0.006f, 0.052f) * size, .013f * size, .010f * size, 2.2f),
                                  new GoatRing(new Vector3(-side * 0.006f, -0.007f, 0.074f) * size, .010f * size, .008f * size, 2.2f) }, 8, Vector3.up, 0.2f, true, 1);
            // This tip tube starts just inside the end of the thumb tube so the colours meet
            // without a gap.
            m.Tube(Tip, new[] { new GoatRing(new Vector3(-side * 0.006f, -0.007f, 0.072f) * size, .0095f * size, .0078f * size, 2.2f),
                                new GoatRing(new Vector3(-side * 0.006f, -0.006f, 0.092f) * size, .006f * size, .005f * size, 2.2f),
                                new GoatRing(new Vector3(-side * 0.005f, -0.004f, 0.104f) * size, .0015f * size, .0015f * size, 2.2f) }, 8, Vector3.up, 0.2f, true, 1);
            return m.Build("UA_Crab Claw");
        });
        /// <summary>
        /// The finger mesh starts at its own origin, so it is placed at the FingerHinge point and
        /// swings around it.
        /// </summary>
        internal static Mesh ClawFinger(float side, float size) => Cached("finger" + side + size, () =>
        {
            var m = new GoatMesh(Kinds);
            m.Tube(Shell, new[] { new GoatRing(Vector3.zero, .012f * size, .0095f * size, 2.2f), new GoatRing(new Vector3(side * 0.002f, -0.002f, 0.024f) * size, .0095f * size, .0078f * size, 2.2f) }, 8, Vector3.up, 0.2f, true, 1);
            m.Tube(Tip, new[] { new GoatRing(new Vector3(side * 0.002f, -0.002f, 0.022f) * size, .009f * size, .0074f * size, 2.2f),
                                new GoatRing(new Vector3(side * 0.002f, -0.006f, 0.042f) * size, .0055f * size, .0045f * size, 2.2f),
                                new GoatRing(new Vector3(side * 0.001f, -0.011f, 0.054f) * size, .0014f * size, .0014f * size, 2.2f) }, 8, Vector3.up, 0.2f, true, 1);
            return m.Build("UA_Crab Finger");
        });

        /// <summary>
        /// The shell rings run along z from -0.100 to 0.098 and are widest at z = 0. The first
        /// belly ball fills the underside.
        /// </summary>
        private static Mesh MakeBody()
        {
            var m = new GoatMesh(Kinds);
            //shell loaf
            m.Tube(Shell, new[] { new GoatRing(0, .108f, -0.100f, .035f, .017f, 2.2f), new GoatRing(0, .112f, -.085f, .085f, .031f, 2.4f),
                                  new GoatRing(0, .118f, -.050f, .124f, .042f, 2.6f), new GoatRing(0, .121f, 0, .137f, .046f, 2.6f), new GoatRing(0, .120f, .045f, .130f, .043f, 2.6f),
                                  new GoatRing(0, .116f, .080f, .100f, .034f, 2.4f), new GoatRing(0, .112f, .098f, .055f, .020f, 2.2f) }, 22, Vector3.up, 0.3f, false, 2);
            // The second ball sits at the front edge of the shell.
            m.Ball(Belly, new Vector3(0f, .083f, -0.004f), new Vector3(.112f, .022f, .080f), 8, 16);
            // This small ball sits at the front edge of the shell, just behind the last shell ring
            // at z = 0.098.
            m.Ball(Belly, new Vector3(0f, .102f, .097f), new Vector3(.030f, .012f, .009f), 6, 10);
            // The loop runs twice, once with d = 1 and once with d = -1, to mirror the stalk and
            // eye across x.
            foreach (float d in new[] { 1f, -1f })
            {
                //stalk finishing at the eyeball
                m.Tube(Joint, new[] { new GoatRing(d * 0.031f, .142f, .083f, .0085f, .0085f, 2f), new GoatRing(d * 0.037f, .162f, .089f, .0078f, .0078f, 2f),
                                      new GoatRing(d * 0.040f, .178f, .093f, .0072f, .0072f, 2f) }, 8, Vector3.forward, 0.2f, true, 1);
                // The eyeball centre lies just past the stalk's last ring at (0.040, 0.178,
                // 0.093), so the stalk ends inside the ball.
                m.Ball(Eye, new Vector3(d * 0.041f, .186f, .095f), new Vector3(.0135f, .0135f, .0135f), 8, 12);
            }
            return m.Build("UA_Crab Body");
        }

        /// <summary>
        /// A lone leg lying along z: two shell tubes meet at a joint ball at z = 0, and the tip
        /// runs out to z = 0.150.
        /// </summary>
        private static Mesh MakeLeg()
        {
            var m = new GoatMesh(Kinds);
            m.Tube(Shell, new[] { new GoatRing(0, .030f, -0.13f, .027f, .024f, 2.3f), new GoatRing(0, .032f, -0.07f, .029f, .026f, 2.3f), new GoatRing(0, .031f, -0.012f, .025f, .022f, 2.3f) }, 14, Vector3.up, 0.2f, false, 2);
            m.Ball(Joint, new Vector3(0f, .031f, 0f), new Vector3(.0225f, .021f, .020f), 8, 12);
            m.Tube(Shell, new[] { new GoatRing(0, .031f, 0.012f, .021f, .019f, 2.3f), new GoatRing(0, .033f, .070f, .019f, .017f, 2.3f), new GoatRing(0, .029f, .115f, .012f, .011f, 2.2f) }, 12, Vector3.up, 0.2f, false, 2);
            m.Tube(Tip, new[] { new GoatRing(0, .029f, .112f, .0125f, .0115f, 2.2f), new GoatRing(0, .024f, .135f, .007f, .0065f, 2.2f), new GoatRing(0, .019f, .150f, .0015f, .0015f, 2.2f) }, 10, Vector3.up, 0.2f, false, 1);
            // The meat ball caps the open end near the first shell ring at z = -0.13, so the
            // exposed end shows meat.
            m.Ball(Meat, new Vector3(0f, .030f, -0.133f), new Vector3(.024f, .021f, .009f), 8, 12);
            return m.Build("UA_Crab Cooked Leg");
        }

        /// <summary>
        /// Makes one material per kind, each a copy of the Snakes.Skin() material with its own
        /// name, tint and smoothness.
        /// </summary>
        private static Material[] MakeMaterials()
        {
            // names and smooth are indexed by kind and must keep Kinds entries each.
            var names = new[] { "UA_CrabShell", "UA_CrabBelly", "UA_CrabJoint", "UA_CrabTip", "UA_CrabEye", "UA_CrabMeat" };
            var smooth = new[] { .45f, .25f, .35f, .55f, .9f, .2f };
            var res = new Material[Kinds];
            for (int i = 0; i < Kinds; i++)
            {
                // new Material(source) copies the source shader and its property values, so each
                // kind can change its colour without touching the others.
                res[i] = new Material(Snakes.Skin()) { name = names[i] };
                //colours go through both property routes
                res[i].SetTexture("_BaseTexture", Texture2D.whiteTexture);
                res[i].SetColor("_Tint", Tints[i]);
                res[i].SetColor("_BaseColor", Tints[i]);
                res[i].SetFloat("_BaseSmooth", smooth[i]);
                // These textures are set to white only when the shader has the slot.
                foreach (string slot in new[] { "_Texture1", "_Texture2" })
                    if (res[i].HasProperty(slot)) res[i].SetTexture(slot, Texture2D.whiteTexture);
            }
            return res;
        }
    }
}

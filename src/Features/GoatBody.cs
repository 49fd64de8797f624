/*
 * Builds a mountain goat's parts (body, tail, neck, head, upper and lower legs, hooves) and their
 * materials in code, each on first request and then cached. Each part starts as a GoatMesh with
 * Kinds material slots; most parts lay skin tubes over lists of GoatRing cross-sections and then
 * add hair locks. Hair smooths the rings with Smooth, spreads rows along them and places each lock
 * on the outline from OnRing. Every random generator has a fixed seed, so the meshes and textures
 * come out the same each run, as long as the order of draws stays the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UltimateAscent.Features;

/// <summary>The meshes and materials of a mountain goat: body, tail, neck, head, legs and hooves, each
/// built from rings and covered in locks of hair.</summary>
internal static class GoatBody
{
    /// <summary>
    /// Slot indices into Materials and into each GoatMesh; Kinds is the slot count. Lock, Tube and
    /// Ball pick a slot by index, so these numbers must match the order MakeMaterials fills the
    /// array in.
    /// </summary>
    internal const int Coat = 0, Shade = 1, Horn = 2, Hoof = 3, Eye = 4, Nose = 5, Face = 6, Kinds = 7;
    internal static readonly Vector3 BodyPivot = new Vector3(0f, 0.7f, 0f);
    internal static readonly Vector3 NeckPivot = new Vector3(0, 0.08f, 0.38f);
    internal static readonly Vector3 TailPivot = new Vector3(0f, 0.1f, -0.53f);
    /// <summary>
    /// Leg roots: entries 0 and 1 are front (z = 0.30) and 2 and 3 are back. Even entries sit at +x
    /// and odd ones at -x, which matches Upper, where side is +1 for even legs.
    /// </summary>
    internal static readonly Vector3[] Hips =
    [
        new Vector3(0.12f, -0.08f, 0.30f), new Vector3(-0.12f, -0.08f, 0.30f),
        new Vector3(0.12f, -0.02f, -0.36f), new Vector3(-0.12f, -0.02f, -0.36f),
    ];
    /// <summary>
    /// These lie close to where the upper legs' rings end. The back leg's last ring sits at rest *
    /// 0.262 = (0, -0.259, -0.039), and the front leg's at y = -0.25.
    /// </summary>
    internal static readonly Vector3 FrontKnee = new Vector3(0, -0.24f, 0), BackKnee = new Vector3(0, -0.257f, -0.039f);
    internal static readonly Vector3 Forehead = new Vector3(0, 0.09f, 0.06f);
    internal static readonly Vector3 Muzzle = new Vector3(0, -0.02f, 0.30f);

    // The neck's and the head's rest pitch, as rotations about X.
    internal const float NeckLength = 0.36f, NeckRest = -55, HeadRest = 95;
    /// <summary>
    /// FrontShin and BackShin set how far MakeLower's tube reaches down.
    /// </summary>
    internal const float FrontShin = 0.28f, BackShin = 0.34f, HoofHeight = 0.09f;
    /// <summary>
    /// Degrees about X. The head's rest frame composes both pitches, so about one axis the head
    /// ends up at -55 + 95 = 40 degrees.
    /// </summary>
    private static Quaternion NeckWorldRest => Quaternion.AngleAxis(NeckRest, Vector3.right);
    private static Quaternion HeadWorldRest => NeckWorldRest * Quaternion.AngleAxis(HeadRest, Vector3.right);

    // Rump to nape, +Z forward. The croup sits under the tail.
    private static readonly GoatRing[] Torso =
    [
        new GoatRing(0f, 0.070f, -0.58f, 0.040f, 0.050f, 2.0f),   // rump, narrowing to the tailhead
        new GoatRing(0f, 0.075f, -0.53f, 0.120f, 0.140f, 2.4f),   // croup — under the tail
        new GoatRing(0f, 0.075f, -0.44f, 0.185f, 0.205f, 2.6f),   // rear quarters, swelling
        new GoatRing(0f, 0.065f, -0.28f, 0.210f, 0.230f, 2.7f),   // barrel
        new GoatRing(0f, 0.055f, -0.08f, 0.215f, 0.240f, 2.7f),   // barrel
        new GoatRing(0f, 0.070f, 0.12f, 0.210f, 0.255f, 2.7f),    // plate, under the shoulders
        new GoatRing(0f, 0.090f, 0.28f, 0.200f, 0.270f, 2.6f),    // brisket
        new GoatRing(0f, 0.085f, 0.40f, 0.175f, 0.245f, 2.5f),    // shoulders
        new GoatRing(0f, 0.070f, 0.49f, 0.120f, 0.170f, 2.3f),    // withers
        new GoatRing(0f, 0.060f, 0.55f, 0.040f, 0.060f, 2.0f),    // nape, under the neck's root
    ];
    internal static readonly Quaternion TailRest = Quaternion.identity;

    /// <summary>
    /// Caches filled on first read by the properties below and kept afterwards.
    /// </summary>
    private static Material[] materials;
    private static Mesh body, tail, neck, head;
    private static Mesh[] uppers;
    private static Mesh[] lowers;
    private static Mesh hoof;

    internal static Material[] Materials => materials ??= MakeMaterials();
    internal static Mesh BodyMesh => body ??= MakeBody();
    internal static Mesh TailMesh => tail ??= MakeTail();
    internal static Mesh NeckMesh => neck ??= MakeNeck();
    internal static Mesh HeadMesh => head ??= MakeHead();
    /// <summary>
    /// Legs 0 and 1 are front and 2 and 3 are back; even legs get side +1. All four are built on
    /// the first call for any leg, and an index outside 0..3 throws.
    /// </summary>
    internal static Mesh Upper(int leg) => (uppers ??= Enumerable.Range(0, 4)
        .Select(i => MakeUpper(front: i < 2, side: i % 2 == 0 ? 1 : -1)).ToArray())[leg];
    /// <summary>
    /// Only front and back differ here, so legs 0 and 1 (and 2 and 3) get separately built meshes
    /// of the same shape.
    /// </summary>
    internal static Mesh Lower(int leg) => (lowers ??= Enumerable.Range(0, 4)
        .Select(i => MakeLower(front: i < 2)).ToArray())[leg];
    internal static Mesh HoofMesh => hoof ??= MakeHoof();

    /// <summary>Rounds a run of rings off with a Catmull-Rom spline, <paramref name="between"/> extra rings per gap.</summary>
    internal static List<GoatRing> Smooth(IList<GoatRing> rings, int between)
    {
        var smooth = new List<GoatRing>();
        // For n rings the result has (n - 1) * (between + 1) + 1 rings: the ten Torso rings with
        // between = 2 give 28. An empty list skips the loop and then throws at the final index.
        for (var i = 0; i < rings.Count - 1; i++)
        {
            // At the ends the missing neighbour is clamped to the end ring itself, so the curve
            // still passes through the first and last rings.
            var before = rings[Mathf.Max(i - 1, 0)];
            var from = rings[i];
            var to = rings[i + 1];
            var after = rings[Mathf.Min(i + 2, rings.Count - 1)];
            for (var step = 0; step <= between; step++)
            {
                // t runs from 0 up to between / (between + 1) and never reaches 1, so each gap's
                // end ring comes from the next gap, or from the append after the loop for the last
                // one.
                var t = (float)step / (between + 1);
                var at = new Vector3(
                    Spline(before.at.x, from.at.x, to.at.x, after.at.x, t),
                    Spline(before.at.y, from.at.y, to.at.y, after.at.y, t),
                    Spline(before.at.z, from.at.z, to.at.z, after.at.z, t));
                // The spline can overshoot below its inputs. The floors keep sizes positive and
                // round at least 1.5, which keeps OnRing's exponent 2 / round at most about 1.33.
                smooth.Add(new GoatRing(at,
                    Mathf.Max(0.002f, Spline(before.width, from.width, to.width, after.width, t)),
                    Mathf.Max(0.002f, Spline(before.height, from.height, to.height, after.height, t)),
                    Mathf.Max(1.5f, Spline(before.round, from.round, to.round, after.round, t))));
            }
        }
        smooth.Add(rings[rings.Count - 1]);
        return smooth;
    }

    /// <summary>
    /// Uniform Catmull-Rom in one coordinate: it returns b at t = 0 and c at t = 1, with a and d
    /// shaping the tangents.
    /// </summary>
    private static float Spline(float a, float b, float c, float d, float t) =>
        0.5f * (2f * b + (c - a) * t + (2f * a - 5f * b + 4f * c - d) * t * t + (3f * b - a - 3f * c + d) * t * t * t);

    /// <summary>A point on the ring's rounded outline at the angle, and the outline's normal there.</summary>
    private static Vector3 OnRing(GoatRing ring, float angle, out Vector3 skin)
    {
        var sin = Mathf.Sin(angle);
        var cos = Mathf.Cos(angle);
        // A superellipse: round 2 gives a plain ellipse, and larger values square the outline off.
        // Angle 0 is the top (0, height) and pi / 2 is the +x side (width, 0).
        var power = 2f / ring.round;
        var point = new Vector3(
            ring.width * Mathf.Sign(sin) * Mathf.Pow(Mathf.Abs(sin), power),
            ring.height * Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), power),
            0f);
        // This is the gradient of the ellipse equation. It is exact for round = 2 and only near
        // the true normal for other round values. The point returned is relative to the ring's
        // centre in its XY plane.
        skin = new Vector3(point.x / (ring.width * ring.width), point.y / (ring.height * ring.height), 0f).normalized;
        return point;
    }

    private static float Dice(System.Random dice) => (float)dice.NextDouble();

    /// <summary>Rows of hair locks over a run of rings: <paramref name="grows"/> says where, <paramref name="fall"/>
    /// which way a lock hangs, <paramref name="kind"/> which material it wears.</summary>
    private static void Hair(GoatMesh mesh, IList<GoatRing> rings, int rows, int around, System.Random dice,
        Func<int, float, bool> grows, Func<Vector3, Vector3, Vector3> fall, Func<int, float, int> kind,
        float shortest, float longest, float width)
    {
        // Rows are spread from smooth index 1.5 to Count - 2.5, which keeps them off the end
        // rings. For Torso that is 1.5 to 25.5. With rows = 1 the divisor stays 1 and the only row
        // sits at 1.5.
        var smooth = Smooth(rings, 2);
        for (var row = 0; row < rows; row++)
        {
            var along = Mathf.Lerp(1.5f, smooth.Count - 2.5f, (float)row / Mathf.Max(1, rows - 1));
            var index = Mathf.Clamp((int)along, 0, smooth.Count - 2);
            var t = along - index;
            var ring = new GoatRing(
                Vector3.Lerp(smooth[index].at, smooth[index + 1].at, t),
                Mathf.Lerp(smooth[index].width, smooth[index + 1].width, t),
                Mathf.Lerp(smooth[index].height, smooth[index + 1].height, t),
                Mathf.Lerp(smooth[index].round, smooth[index + 1].round, t));
            for (var facet = 0; facet < around; facet++)
            {
                // Facets are spaced evenly, odd rows are shifted half a facet, and each angle is
                // jittered by up to 0.15 facet. The jitter draw happens before grows is checked,
                // so skipped locks still use up a random number.
                var angle = 2 * Mathf.PI * (facet + row % 2 * 0.5f + (Dice(dice) - 0.5f) * 0.3f) / around;
                if (!grows(row, angle)) continue;
                var offset = OnRing(ring, angle, out var skin);
                // The root is sunk 0.012 beneath the surface so that the lock's base sits inside
                // the skin.
                var root = ring.at + offset - skin * 0.012f;
                // The hanging direction is flattened onto the skin's tangent plane. If fall points
                // straight along the normal, nothing is left, and the lock falls back to pointing
                // -Z.
                var direction = Vector3.ProjectOnPlane(fall(root, skin), skin);
                if (direction.sqrMagnitude < 1e-06f) direction = Vector3.back;
                direction.Normalize();
                var length = Mathf.Lerp(shortest, longest, Dice(dice));
                // The tip lifts off the skin by 30 % of the lock's length. Width varies from 0.8
                // to 1.2 times the given width, and thickness is always 0.35 of the base width.
                var tip = root + direction * length + skin * length * 0.3f;
                mesh.Lock(kind(row, angle), root, tip, skin, width * (0.8f + 0.4f * Dice(dice)), width * 0.35f);
            }
        }
    }

    private static Material[] MakeMaterials()
    {
        // The array order must match the slot constants: Coat at 0, Shade at 1 and Face at 6.
        // Slots 2 to 5 start null and are filled just below. The last Fur argument sets how
        // strongly the bands show, so the face shows its bands least.
        var materials = new Material[]
        {
            Make("UA_GoatCoat", Fur("UA_GoatCoat", belly: true, 0.85f), Color.white, 0.1f),
            Make("UA_GoatHair", Fur("UA_GoatHair", belly: false, 0.80f), new Color(0.9f, 0.89f, 0.87f), 0.1f),
            null, null, null, null,
            Make("UA_GoatFace", Fur("UA_GoatFace", belly: false, 0.45f), Color.white, 0.1f),
        };
        materials[Horn] = Make("UA_GoatHorn", HornBands(), Color.white, 0.35f);
        materials[Hoof] = Make("UA_GoatHoof", null, new Color(0.2f, 0.19f, 0.2f), 0.3f);
        materials[Eye] = Make("UA_GoatEye", null, new Color(0.03f, 0.03f, 0.03f), 0.9f);
        materials[Nose] = Make("UA_GoatNose", null, new Color(0.17f, 0.15f, 0.16f), 0.5f);
        return materials;
    }

    private static Material Make(string name, Texture2D texture, Color tint, float smooth)
    {
        // The material comes from whatever Snakes.Skin() returns. A null texture is replaced with
        // plain white.
        var material = new Material(Snakes.Skin()) { name = name };
        material.SetTexture("_BaseTexture", texture != null ? texture : Texture2D.whiteTexture);
        material.SetColor("_Tint", tint);
        material.SetColor("_BaseColor", tint);
        material.SetFloat("_BaseSmooth", smooth);
        // The extra texture slots are set to white only where the shader declares them, so shaders
        // without them still work.
        foreach (var property in new[] { "_Texture1", "_Texture2" })
            if (material.HasProperty(property)) material.SetTexture(property, Texture2D.whiteTexture);
        return material;
    }

    /// <summary>
    /// The coat: bands of 1 to 3 rows, about a third of them darker, with a little grain; on the belly
    /// texture the middle columns shade over to a paler tone.
    /// </summary>
    private static Texture2D Fur(string name, bool belly, float strength)
    {
        const int u = 64, v = 64;
        var texture = new Texture2D(u, v, TextureFormat.RGBA32, mipChain: true, linear: false) { name = name };
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;

        // The bands: fixed seeds, so the coat is the same every time.
        var rng = new System.Random(belly ? 5 : 6);
        var grows = new float[v];
        for (var row = 0; row < v;)
        {
            var len = 1 + (int)(Dice(rng) * 3);
            var on = Dice(rng) < 0.35f ? 0.4f + 0.6f * Dice(rng) : 0f;
            // A band's first and last rows are scaled by 0.7, so a band of three at 0.7 gives
            // 0.49, 0.7, 0.49, and a one-row band gets 0.7.
            for (var i = 0; i < len && row < v; i++, row++) grows[row] = on * (i == 0 || i == len - 1 ? 0.7f : 1f);
        }

        var forehead = new Color(0.95f, 0.94f, 0.90f);    // pale
        var shaded = new Color(0.74f, 0.73f, 0.70f);      // the darker bands
        var brisket = new Color(0.82f, 0.81f, 0.78f);     // the middle of the belly
        for (var row = 0; row < v; row++)
        {
            var flake = grows[row] * strength;
            for (var column = 0; column < u; column++)
            {
                // On the belly texture, down peaks at 1 in the middle columns and falls to 0 at
                // both edges. Other textures use a flat 0.6.
                var down = belly ? 1f - Mathf.Abs((column + 0.5f) / u * 2 - 1) : 0.6f;
                var mass = Color.Lerp(forehead, shaded, flake * (0.2f + 0.8f * down));
                // down > 0.8 holds only for columns 26 to 37. There the colour moves up to 60 % of
                // the way toward the brisket tone.
                if (belly && down > 0.8f) mass = Color.Lerp(mass, brisket, (down - 0.8f) / 0.2f * 0.6f);
                var grain = (Dice(rng) - 0.5f) * 0.03f;
                mass.r += grain; mass.g += grain; mass.b += grain; mass.a = 1f;
                // The first SetPixel coordinate is x, so grows is laid along the texture's x axis
                // here.
                texture.SetPixel(row, column, mass);
            }
        }
        // Dropping the CPU copy saves memory, but after this the pixels can no longer be read or
        // written.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return texture;
    }

    private static Texture2D HornBands()
    {
        var texture = new Texture2D(8, 64, TextureFormat.RGBA32, mipChain: true, linear: false) { name = "UA_GoatHorn" };
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;
        var g = new Color(0.64f, 0.63f, 0.62f);
        var b = new Color(0.47f, 0.46f, 0.46f);
        var tip = new Color(0.36f, 0.35f, 0.36f);
        for (var row = 0; row < 64; row++)
        {
            var along = (row + 0.5f) / 64f;
            // Three of every nine rows are darker. Colour moves toward tip quadratically with row,
            // reaching about 79 % at row 63.
            var color = Color.Lerp(row % 9 < 3 ? b : g, tip, along * along * 0.8f);
            for (var column = 0; column < 8; column++) texture.SetPixel(column, row, color);
        }
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return texture;
    }

    private static Mesh MakeBody()
    {
        var mesh = new GoatMesh(Kinds);
        mesh.Tube(Coat, Torso, sides: 20, up: Vector3.up, tile: 0.5f, false, 2);
        // Long hair over the back and sides, falling down and back, further back toward the rump;
        // lighter, longer hair under the belly.
        var dice = new System.Random(11);
        // Angle 0 is the ring's top, so cos > -0.6 covers the back and sides. The belly pass takes
        // cos <= -0.55, so the strip between the two thresholds gets both kinds of hair.
        Hair(mesh, Torso, 15, 16, dice, (row, angle) => Mathf.Cos(angle) > -0.6f, ManeDice, (row, angle) => Face, 0.10f, 0.16f, 0.085f);
        Hair(mesh, Torso, 13, 16, dice, (row, angle) => Mathf.Cos(angle) <= -0.55f, BangDice, (row, angle) => Shade, 0.14f, 0.21f, 0.08f);
        return mesh.Build("UA_Goat Body");
    }

    /// <summary>
    /// Locks behind z = -0.4 lean back more strongly. The sideways push follows the side of the
    /// body (Mathf.Sign gives +1 at x = 0) and fades as the normal turns away from up.
    /// </summary>
    private static Vector3 ManeDice(Vector3 root, Vector3 skin) =>
        Vector3.down * 0.9f + Vector3.back * (root.z < -0.4f ? 0.9f : 0.4f) + Vector3.right * Mathf.Sign(root.x) * 0.3f * Mathf.Clamp01(skin.y);
    private static Vector3 BangDice(Vector3 root, Vector3 skin) => Vector3.down * 1f + Vector3.back * 0.15f;

    private static Mesh MakeTail()
    {
        var mesh = new GoatMesh(Kinds);
        var dice = new System.Random(23);
        for (var i = 0; i < 6; i++)
        {
            // The six roots span x from -0.045 to +0.045. Tips spread 1.8 times wider, rise 0.05
            // to 0.08 and reach 0.09 to 0.12 back. Locks 0 and 3 use Shade.
            var across = (i - 2.5f) * 0.018f;
            var rest = new Vector3(across, 0, 0);
            var tip = new Vector3(across * 1.8f, 0.05f + 0.03f * Dice(dice), -0.09f - 0.03f * Dice(dice));
            mesh.Lock(i % 3 == 0 ? Shade : Face, rest, tip, Vector3.up, 0.05f, 0.025f);
        }
        return mesh.Build("UA_Goat Tail");
    }

    private static Mesh MakeNeck()
    {
        var mesh = new GoatMesh(Kinds);
        GoatRing[] rings =
        [
            new GoatRing(0f, 0.000f, -0.08f, 0.120f, 0.140f, 2.3f),
            new GoatRing(0f, 0.000f, -0.02f, 0.135f, 0.155f, 2.4f),
            new GoatRing(0f, 0.005f, +0.10f, 0.125f, 0.140f, 2.4f),
            new GoatRing(0f, 0.010f, +0.22f, 0.105f, 0.115f, 2.3f),
            new GoatRing(0f, 0.010f, +0.32f, 0.092f, 0.098f, 2.2f),
            new GoatRing(0f, 0.010f, +0.39f, 0.060f, 0.065f, 2.0f),
        ];
        mesh.Tube(Face, rings, sides: 16, up: Vector3.up, tile: 0.5f, true, 2);
        // Hair all around the neck, hanging down and back at rest; the throat gets the lighter hair.
        var down = Quaternion.Inverse(NeckWorldRest) * Vector3.down;
        var dice = new System.Random(13);
        Hair(mesh, rings, 7, 12, dice, (row, angle) => true, (root, skin) => down + Vector3.back * 0.3f, HairSide, 0.09f, 0.15f, 0.08f);
        return mesh.Build("UA_Goat Neck");

        // Cos below -0.3 is the underside of the neck, the throat.
        static int HairSide(int row, float angle) => Mathf.Cos(angle) < -0.3f ? Shade : Face;
    }

    /// <summary>
    /// The skull, poll to chin, with a fringe of hair over the top, then eyes, ears and horns on
    /// both sides, a beard under the jaw and the nose.
    /// </summary>
    private static Mesh MakeHead()
    {
        var mesh = new GoatMesh(Kinds);
        GoatRing[] rings =
        [
            new GoatRing(0f, 0.010f, -0.070f, 0.050f, 0.060f, 2.0f),    // poll
            new GoatRing(0f, 0.012f, -0.030f, 0.095f, 0.105f, 2.4f),
            new GoatRing(0f, 0.010f, +0.050f, 0.115f, 0.120f, 2.5f),    // cheeks
            new GoatRing(0f, 0.000f, +0.140f, 0.095f, 0.105f, 2.5f),
            new GoatRing(0f,-0.012f, +0.220f, 0.075f, 0.085f, 2.4f),
            new GoatRing(0f,-0.018f, +0.280f, 0.058f, 0.068f, 2.3f),
            new GoatRing(0f,-0.020f, +0.315f, 0.035f, 0.042f, 2.0f),    // chin
        ];
        mesh.Tube(Face, rings, sides: 16, up: Vector3.up, tile: 0.4f, true, 2);

        // Hair over the back half of the head: on the sides, and over the poll on the first row.
        var toHead = Quaternion.Inverse(HeadWorldRest);
        var down = toHead * Vector3.down;
        var dice = new System.Random(29);
        // Uses only the four rings from poll to just past the cheeks. Since && binds tighter than
        // ||, row 0 grows all around except within 60 degrees of the top, and the other rows grow
        // only on the sides.
        Hair(mesh, rings.Take(4).ToArray(), 4, 12, dice,
            (row, angle) => Mathf.Abs(Mathf.Sin(angle)) > 0.45f || row == 0 && Mathf.Cos(angle) < 0.5f,
            (root, skin) => Vector3.back + down * 0.6f, (row, angle) => Face, 0.05f, 0.08f, 0.06f);

        foreach (var side in new[] { -1f, 1f })
        {
            mesh.Ball(Eye, new Vector3(side * 0.104f, 0.038f, 0.060f), new Vector3(0.02f, 0.024f, 0.022f), 8, 12);

            // The ear, sticking out sideways and back.
            var ear = new Vector3(side * 0.075f, 0.065f, 0);
            // The ear's rings step outward along this direction from just inside its root. Side
            // mirrors the whole ear.
            var outward = new Vector3(side * 0.85f, 0.05f, -0.52f).normalized;
            GoatRing[] earRings =
            [
                new GoatRing(ear - outward * 0.010f, 0.018f, 0.009f, 2.2f),
                new GoatRing(ear + outward * 0.040f, 0.030f, 0.009f, 2.2f),
                new GoatRing(ear + outward * 0.080f, 0.026f, 0.008f, 2.2f),
                new GoatRing(ear + outward * 0.115f, 0.007f, 0.004f, 2.0f),
            ];
            mesh.Tube(Face, earRings, sides: 10, up: Vector3.up, tile: 0.3f, false, 1);

            // The horn: a short hook sweeping up and back from the poll, tapering to a point.
            var hornRoot = new Vector3(side * 0.050f, 0.085f, 0.040f);
            // The points are written for the posed head and turned into the head's frame by
            // toHead. Radius must have one entry per point, tapering from 0.040 to 0.004.
            var segments = new Vector3[] { Vector3.zero, new Vector3(side * 0.010f, 0.070f, -0.015f), new Vector3(side * 0.020f, 0.130f, -0.045f),
                new Vector3(side * 0.028f, 0.180f, -0.095f), new Vector3(side * 0.034f, 0.205f, -0.155f),
                new Vector3(side * 0.038f, 0.205f, -0.215f), new Vector3(side * 0.040f, 0.190f, -0.260f) };
            var radius = new float[] { 0.040f, 0.036f, 0.031f, 0.025f, 0.018f, 0.011f, 0.004f };
            GoatRing[] horn = segments.Select((r, i) => new GoatRing(hornRoot + toHead * r, radius[i], radius[i], 2.0f)).ToArray();
            mesh.Tube(Horn, horn, sides: 12, up: Vector3.right, tile: 0.38f, true, 2);
        }

        // The beard, hanging from under the jaw.
        foreach (var (rest, height) in new[] {
            (new Vector3(0f, -0.075f, 0.19f), 0.17f),
            (new Vector3(0.030f, -0.070f, 0.160f), 0.13f), (new Vector3(-0.030f, -0.070f, 0.160f), 0.13f),
            (new Vector3(0f, -0.080f, 0.130f), 0.12f),
            (new Vector3(0.045f, -0.065f, 0.110f), 0.10f), (new Vector3(-0.045f, -0.065f, 0.110f), 0.10f) })
            mesh.Lock(Shade, rest, rest + down * height + toHead * Vector3.back * 0.02f, toHead * Vector3.forward, 0.05f, 0.025f);
        mesh.Ball(Nose, new Vector3(0f, -0.014f, 0.318f), new Vector3(0.038f, 0.028f, 0.024f), 8, 12);
        return mesh.Build("UA_Goat Head");
    }

    // The upper leg, front or back; side mirrors its hair locks.
    private static Mesh MakeUpper(bool front, float side)
    {
        var mesh = new GoatMesh(Kinds);
        // Both legs of a pair share a seed, so left and right get the same lengths and differ only
        // by the x mirror from side.
        var dice = new System.Random(front ? 17 : 19);
        // The front leg's axis runs straight down, and the back leg's tilts back about 8.5
        // degrees. The back rings are placed along this axis.
        var rest = front ? Vector3.down : new Vector3(0, -1f, -0.15f).normalized;
        GoatRing[] rings = front ? new[] {
            new GoatRing(0f,  0.040f, 0f, 0.080f, 0.077f, 2.2f),
            new GoatRing(0f, -0.080f, 0f, 0.076f, 0.072f, 2.2f),
            new GoatRing(0f, -0.180f, 0f, 0.062f, 0.058f, 2.2f),
            new GoatRing(0f, -0.250f, 0f, 0.053f, 0.050f, 2.1f) }
        : new[] {
            // the back leg slants a little backward
            new GoatRing(rest * -0.04f, 0.097f, 0.102f, 2.2f),
            new GoatRing(rest *  0.09f, 0.092f, 0.097f, 2.2f), new GoatRing(rest *  0.19f, 0.070f, 0.074f, 2.2f),
            new GoatRing(rest *  0.262f, 0.055f, 0.057f, 2.1f), };
        mesh.Tube(Face, rings, sides: 12, up: Vector3.forward, tile: 0.4f, true, 1);

        // Three rows of hair locks around the leg; the lowest row wears the lighter hair.
        for (var pin = 0; pin < 3; pin++)
        {
            // Rows sit at 0.02, 0.095 and 0.17 along the axis. Radius goes from 0.08 to 0.06, plus
            // 0.015 on the thicker back leg.
            var along = 0.02f + pin * 0.075f;
            var radius = Mathf.Lerp(0.08f, 0.06f, (float)pin / 2) + (front ? 0f : 0.015f);
            for (var facet = 0; facet < 9; facet++)
            {
                var angle = 2 * Mathf.PI * (facet + pin % 2 * 0.5f) / 9;
                // The direction stays horizontal even on the tilted back leg. Side flips x so the
                // two legs' locks mirror each other.
                var direction = new Vector3(Mathf.Sin(angle) * side, 0, Mathf.Cos(angle));
                var pinRest = rest * along + direction * (radius - 0.012f);
                var pinLength = 0.10f + 0.05f * Dice(dice);
                var pinTip = pinRest + rest * pinLength + direction * pinLength * 0.3f;
                mesh.Lock(pin == 2 ? Shade : Face, pinRest, pinTip, direction, width: 0.07f, thickness: 0.024f);
            }
        }
        return mesh.Build("UA_Goat Upper Leg");
    }

    private static Mesh MakeLower(bool front)
    {
        var mesh = new GoatMesh(Kinds);
        var shin = front ? FrontShin : BackShin;
        GoatRing[] rings =
        [
            new GoatRing(0f,  0.020f, 0f, 0.054f, 0.052f, 2.2f),
            new GoatRing(0f, -shin * 0.40f, 0f, 0.046f, 0.044f, 2.2f),
            new GoatRing(0f, -shin * 0.85f, 0f, 0.043f, 0.042f, 2.2f),
            new GoatRing(0f, -shin - 0.015f, 0f, 0.044f, 0.043f, 2.2f),   // just over the hoof top
        ];
        mesh.Tube(Face, rings, sides: 12, up: Vector3.forward, tile: 0.4f, true, 1);

        // Three rows of short hair locks down the shin.
        var dice = new System.Random(front ? 31 : 37);
        for (var pin = 0; pin < 3; pin++)
        {
            // With the front shin of 0.28, rows sit at 0.02, 0.096 and 0.171 below the knee, so
            // they scale with shin length.
            var along = 0.02f + pin * shin * 0.27f;
            for (var facet = 0; facet < 7; facet++)
            {
                var angle = 2 * Mathf.PI * (facet + pin % 2 * 0.5f) / 7;
                var direction = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                // The roots sit at radius 0.038, just inside the shin rings' 0.042 to 0.046
                // half-widths.
                var pinRest = new Vector3(0f, -along, 0f) + direction * 0.038f;
                var pinLength = 0.06f + 0.03f * Dice(dice);
                mesh.Lock(Face, pinRest, pinRest + Vector3.down * pinLength + direction * pinLength * 0.25f,
                    direction, width: 0.05f, thickness: 0.018f);
            }
        }
        return mesh.Build(front ? "UA_Goat Front Shin" : "UA_Goat Back Shin");
    }

    private static Mesh MakeHoof()
    {
        var mesh = new GoatMesh(Kinds);
        GoatRing[] rings =
        [
            new GoatRing(0f,  0.020f, 0f, 0.045f, 0.044f, 2.2f),
            new GoatRing(0f, -0.015f, 0.003f, 0.043f, 0.042f, 2.2f),
            new GoatRing(0f, -0.030f, 0.005f, 0.046f, 0.045f, 2.2f),
        ];
        mesh.Tube(Face, rings, sides: 12, up: Vector3.forward, tile: 0.2f, true, 1);

        // The boot's first ring at -0.025 overlaps the skin tube, which ends at -0.030, so no gap
        // shows between skin and hoof. The last ring narrows to close the bottom.
        GoatRing[] boot =
        [
            new GoatRing(0f, -0.025f, 0.005f, 0.048f, 0.047f, 2.2f),
            new GoatRing(0f, -0.055f, 0.008f, 0.053f, 0.052f, 2.4f),
            new GoatRing(0f, -0.086f, 0.010f, 0.055f, 0.053f, 2.6f),
            new GoatRing(0f, -0.090f, 0.010f, 0.035f, 0.033f, 2.0f),
        ];
        mesh.Tube(Hoof, boot, sides: 12, up: Vector3.forward, tile: 0.2f, true, 1);
        return mesh.Build("UA_Goat Hoof");
    }
}

/*
 * GoatMesh gathers vertex positions, normals and UVs in three parallel lists, and triangle indices
 * in one list per material kind. Tube, Tuft, Lock and Ball each append their own vertices and pass
 * every triangle through Face, which winds it to agree with an outward hint. Build then copies
 * everything into a Unity Mesh with one sub-mesh per kind. Triangle indices point into the shared
 * vertex lists, so those lists only ever grow. Build must come after every shape has been added.
 * Every kind passed in must lie in 0 to kinds - 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UltimateAscent.Features
{
    // The goat's hide is built from triangles by hand. Every triangle carries the
    // material its part belongs to, so the whole body is one mesh.
    internal sealed class GoatMesh
    {
        /// <summary>
        /// Each list holds flat triples of vertex indices. The array length fixes the sub-mesh
        /// count in Build.
        /// </summary>
        private readonly List<int>[] triangles;
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();

        internal GoatMesh(int kinds)
        {
            // One sub-mesh per material.
            triangles = Enumerable.Range(0, kinds).Select(_ => new List<int>()).ToArray();
        }

        /// <summary>
        /// Keeps the three vertex lists the same length and returns the new vertex's index; on the
        /// fourth call this is 3.
        /// </summary>
        private int Add(Vector3 point, Vector3 normal, Vector2 uv)
        {
            points.Add(point);
            normals.Add(normal);
            uvs.Add(uv);
            return points.Count - 1;
        }

        // Winds a triangle the way its face points, so nothing is inside-out.
        private void Face(int kind, int a, int b, int c, Vector3 outward)
        {
            // The cross product of edges ab and ac points along the face's front side. If it
            // points against outward, swapping b and c reverses the winding. A dot product of
            // exactly zero keeps the given order.
            if (Vector3.Dot(Vector3.Cross(points[b] - points[a], points[c] - points[a]), outward) < 0f)
            {
                int swap = c; c = b; b = swap;
            }
            triangles[kind].Add(a);
            triangles[kind].Add(b);
            triangles[kind].Add(c);
        }

        // A tube through a smoothed run of rings, each ring a rounded section of
        // its own width and height around its centre.
        internal void Tube(int kind, IList<GoatRing> rings, int sides, Vector3 up, float tile, bool roundU, int between)
        {
            var ring = GoatBody.Smooth(rings, between);
            int count = ring.Count;
            var across = new Vector3[count];
            var forward = new Vector3[count];
            var down = new Vector3[count];
            var t = new float[count];

            for (int r = 0; r < count; r++)
            {
                // Central difference of neighbouring centres; the first and last rings fall back
                // to a one-sided difference.
                Vector3 direction = ring[Mathf.Min(r + 1, count - 1)].at - ring[Mathf.Max(r - 1, 0)].at;
                // When two centres coincide, the direction would be near zero, so the previous
                // ring's forward is reused, or world forward on the first ring.
                forward[r] = direction.sqrMagnitude > 1e-10f ? direction.normalized
                           : r > 0 ? forward[r - 1] : Vector3.forward;
                // If forward runs parallel to up the cross product vanishes, so the previous
                // across or world right is kept.
                Vector3 beside = Vector3.Cross(up, forward[r]);
                across[r] = beside.sqrMagnitude > 1e-8f ? beside.normalized
                          : r > 0 ? across[r - 1] : Vector3.right;
                // Completes a frame of forward, across and down at each ring.
                down[r] = Vector3.Cross(forward[r], across[r]);
                // t is the running distance along the centres, later divided by tile to give the
                // along-tube texture coordinate.
                if (r > 0) t[r] = t[r - 1] + Vector3.Distance(ring[r - 1].at, ring[r].at);
            }

            // sides_[ring, around] are the points themselves; put[] holds the index
            // each of them got in the mesh.
            var sides_ = new Vector3[count, sides];
            for (int r = 0; r < count; r++)
            {
                // The cross section is a superellipse. A round of 2 gives exponent 1, an ellipse;
                // 1 gives a diamond; larger values square the corners.
                float exponent = 2f / ring[r].round;
                for (int s = 0; s < sides; s++)
                {
                    // At angle 0, sin is 0 and cos is 1, so the point lies height below the
                    // centre. A quarter turn puts it width across.
                    float angle = 2f * Mathf.PI * s / sides;
                    float sin = Mathf.Sin(angle), cos = Mathf.Cos(angle);
                    sides_[r, s] = ring[r].at
                        + across[r] * (ring[r].width * Mathf.Sign(sin) * Mathf.Pow(Mathf.Abs(sin), exponent))
                        + down[r] * (ring[r].height * Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), exponent));
                }
            }

            // Each point gets its normal from its neighbours around and along the
            // tube, turned to point away from the ring's centre.
            var put = new int[count, sides + 1];
            // s runs up to sides inclusive. The extra column repeats column 0's position with v =
            // 1, so the texture does not wrap back across the seam.
            for (int r = 0; r < count; r++)
            for (int s = 0; s <= sides; s++)
            {
                int here = s % sides;
                Vector3 around = sides_[r, (here + 1) % sides] - sides_[r, (here + sides - 1) % sides];
                Vector3 along = sides_[Mathf.Min(r + 1, count - 1), here] - sides_[Mathf.Max(r - 1, 0), here];
                Vector3 outward = sides_[r, here] - ring[r].at;
                Vector3 perpendicular = Vector3.Cross(around, along);
                // Falls back to the radial direction when neighbouring points coincide.
                if (perpendicular.sqrMagnitude < 1e-12f) perpendicular = outward;
                perpendicular.Normalize();
                // Flips the normal so it never faces the ring's centre.
                if (Vector3.Dot(perpendicular, outward) < 0f) perpendicular = -perpendicular;

                float u = t[r] / tile;
                float v = (float)s / sides;
                put[r, s] = Add(sides_[r, here], perpendicular,
                    roundU ? new Vector2(v, u) : new Vector2(u, v));
            }

            // Each quad between ring r and r + 1 becomes two triangles. Column s + 1 may be the
            // seam duplicate, which is why put has sides + 1 columns.
            for (int r = 0; r < count - 1; r++)
            for (int s = 0; s < sides; s++)
            {
                // The outward hint is the quad's diagonal midpoint minus the midpoint of the two
                // centres.
                Vector3 outward = (sides_[r, s] + sides_[r + 1, (s + 1) % sides]) * 0.5f
                                - (ring[r].at + ring[r + 1].at) * 0.5f;
                Face(kind, put[r, s], put[r, s + 1], put[r + 1, s + 1], outward);
                Face(kind, put[r, s], put[r + 1, s + 1], put[r + 1, s], outward);
            }

            // The two ends are shut with a point beyond the middle of the ring.
            Cap(kind, ring[0], -forward[0], put, 0, sides, t[0] / tile, roundU);
            // The end rings reuse the tube's own edge vertices, so only each cap's middle point
            // gets the end direction as its normal.
            Cap(kind, ring[count - 1], forward[count - 1], put, count - 1, sides, t[count - 1] / tile, roundU);
        }

        private void Cap(int kind, GoatRing ring, Vector3 outward, int[,] index, int i, int sides, float u, bool roundU)
        {
            // The tip is pushed out by 0.4 of the smaller radius. For width 1 and height 0.5, that
            // is 0.2 beyond the centre.
            int middle = Add(ring.at + outward * Mathf.Min(ring.width, ring.height) * 0.4f, outward,
                roundU ? new Vector2(0.5f, u) : new Vector2(u, 0.5f));
            for (int s = 0; s < sides; s++) Face(kind, middle, index[i, s], index[i, s + 1], outward);
        }

        // A tuft of fur: a five-sided cone from a round base to a point at the tip.
        internal void Tuft(int kind, Vector3 root, Vector3 tip, float radius)
        {
            Vector3 along = (tip - root);
            float length = along.magnitude;
            // A zero-length tuft adds no vertices and no triangles.
            if (length < 0.0001f) return;
            along /= length;
            // The helper axis switches to world right when along is nearly vertical, so the cross
            // product cannot vanish.
            Vector3 beside = Vector3.Cross(along, Mathf.Abs(along.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 below = Vector3.Cross(along, beside);

            const int around = 5;
            var index = new int[around];
            var outward = new Vector3[around];
            for (int s = 0; s < around; s++)
            {
                float angle = 2f * Mathf.PI * s / around;
                outward[s] = beside * Mathf.Cos(angle) + below * Mathf.Sin(angle);
                // Each base normal leans toward the tip by 0.35 before normalising.
                index[s] = Add(root + outward[s] * radius, (outward[s] + along * 0.35f).normalized,
                    new Vector2(s / (float)around, 0.1f));
            }
            int point = Add(tip, along, new Vector2(0.5f, 0.9f));
            // The outward hint is the sum of the two base directions of each side.
            for (int s = 0; s < around; s++)
                Face(kind, index[s], index[(s + 1) % around], point, outward[s] + outward[(s + 1) % around]);
        }

        // A flat lock lying against the skin. Its normals lean toward the normal
        // of the skin it sits on, so it reads flat against the body.
        internal void Lock(int kind, Vector3 root, Vector3 tip, Vector3 skin, float width, float thickness)
        {
            Vector3 along = tip - root;
            float length = along.magnitude;
            if (length < 0.0001f) return;
            along /= length;

            // Sideways lies across both skin and along. If the lock runs along the skin normal,
            // world up stands in for skin.
            Vector3 sideways = Vector3.Cross(skin, along);
            if (sideways.sqrMagnitude < 1e-6f) sideways = Vector3.Cross(Vector3.up, along);
            sideways.Normalize();
            Vector3 flat = Vector3.Cross(along, sideways).normalized;
            // Turns the flat axis to the skin's side.
            if (Vector3.Dot(flat, skin) < 0f) flat = -flat;

            const int around = 6;
            var index = new int[around];
            var outward = new Vector3[around];
            for (int s = 0; s < around; s++)
            {
                float angle = 2f * Mathf.PI * s / around;
                // The base is an ellipse, width across and thickness away from the skin.
                outward[s] = sideways * (Mathf.Cos(angle) * width * 0.5f)
                           + flat * (Mathf.Sin(angle) * thickness * 0.5f);
                // Normals mix 70% skin with 30% radial, so shading mostly follows the body.
                index[s] = Add(root + outward[s], (skin * 0.7f + outward[s].normalized * 0.3f).normalized,
                    new Vector2(s / (float)around, 0.1f));
            }
            int point = Add(tip, (skin * 0.7f + along * 0.3f).normalized, new Vector2(0.5f, 0.9f));
            for (int s = 0; s < around; s++)
                Face(kind, index[s], index[(s + 1) % around], point, outward[s] + outward[(s + 1) % around]);
        }

        // A blob of wool: an ellipsoid of the given radii around its centre.
        internal void Ball(int kind, Vector3 centre, Vector3 radii, int bands = 8, int sides = 12)
        {
            // Records where this ball's vertices start, so the index arithmetic below stays local
            // to it.
            int first = points.Count;
            // Builds bands + 1 rows of sides + 1 vertices; the poles repeat and the seam is
            // duplicated. The defaults give 117 vertices and 192 triangles.
            for (int i = 0; i <= bands; i++)
            {
                float polar = Mathf.PI * i / bands;
                for (int s = 0; s <= sides; s++)
                {
                    float around = 2f * Mathf.PI * s / sides;
                    Vector3 unit = new Vector3(Mathf.Sin(polar) * Mathf.Cos(around),
                                               Mathf.Cos(polar),
                                               Mathf.Sin(polar) * Mathf.Sin(around));
                    // Dividing by the radii gives the ellipsoid's true surface normal rather than
                    // the sphere's.
                    Vector3 normal = new Vector3(unit.x / radii.x, unit.y / radii.y, unit.z / radii.z).normalized;
                    Add(centre + Vector3.Scale(unit, radii), normal,
                        new Vector2(s / (float)sides, i / (float)bands));
                }
            }
            for (int i = 0; i < bands; i++)
            for (int s = 0; s < sides; s++)
            {
                // From vertex a, a + 1 is the next column, a + sides + 1 is the next row, and a +
                // sides + 2 is the diagonal.
                int a = first + i * (sides + 1) + s;
                // The hint adds the diagonal corners' offsets from the centre.
                Vector3 outward = points[a + sides + 2] - centre + (points[a] - centre);
                Face(kind, a, a + 1, a + sides + 2, outward);
                Face(kind, a, a + sides + 2, a + sides + 1, outward);
            }
        }

        internal Mesh Build(string name)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(points);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            // The sub-mesh count must be set before SetTriangles writes to indices up to
            // triangles.Length - 1.
            mesh.subMeshCount = triangles.Length;
            for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
            // Normals come from the shapes themselves, so only the bounds are recalculated here.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}

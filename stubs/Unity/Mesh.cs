// Stand-in for the engine's Mesh (vertex data, submesh triangles, bounds, normals and tangents worked out from them) and BoneWeight.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Vector2[] m_uv = new Vector2[0];
        private Color[] m_colors = new Color[0];
        private List<int[]> submeshes = new List<int[]> { new int[0] };

        public Bounds bounds;
        /// <summary>
        /// Only stored: nothing here limits indices for UInt16, while Unity's 16-bit index buffer
        /// reaches at most 65535 vertices.
        /// </summary>
        public Rendering.IndexFormat indexFormat;
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public bool isReadable { get; private set; } = true;

        public int vertexCount => m_vertices.Length;

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_tangents.Clone(); set => m_tangents = (Vector4[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])value.Clone(); }

        public Color32[] colors32
        {
            get => m_colors.Select(c => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a))).ToArray();
            set => m_colors = value.Select(c => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f)).ToArray();
        }

        // All submeshes' triangles one after another; setting them leaves one submesh.
        public int[] triangles
        {
            get => submeshes.SelectMany(t => t).ToArray();
            // No checks here, while Unity rejects a count that is not a multiple of 3 and indices
            // outside the vertex range.
            set => submeshes = new List<int[]> { (int[])value.Clone() };
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
            }
        }

        public void SetVertices(IList<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        public void SetNormals(IList<Vector3> inNormals) => m_normals = inNormals.ToArray();
        public void SetColors(IList<Color32> inColors) => colors32 = inColors.ToArray();

        public void SetUVs(int channel, IList<Vector2> uvs)
        {
            // Unity accepts UV channels 0 to 7; this stub keeps only channel 0 and throws for any
            // other.
            if (channel != 0) throw new ArgumentOutOfRangeException(nameof(channel), "only UV channel 0 is kept");
            m_uv = uvs.ToArray();
        }

        public void SetTriangles(IList<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= submeshes.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
            foreach (int index in triangles)
                if (index < 0 || index >= m_vertices.Length) throw new ArgumentException("Mesh.SetTriangles: index out of the vertex range");
            submeshes[submesh] = triangles.ToArray();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the normalised sum of the faces' normals it belongs to.
        public void RecalculateNormals()
        {
            var sum = new Vector3[m_vertices.Length];
            int[] all = triangles;
            for (int i = 0; i + 2 < all.Length; i += 3)
            {
                int a = all[i], b = all[i + 1], c = all[i + 2];
                Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                sum[a] += face; sum[b] += face; sum[c] += face;
            }
            m_normals = sum.Select(n => n.normalized).ToArray();
        }

        // Tangents along the U direction of the UVs, made perpendicular to the normals.
        public void RecalculateTangents()
        {
            if (m_normals.Length != m_vertices.Length) RecalculateNormals();
            var tan = new Vector3[m_vertices.Length];
            var bitan = new Vector3[m_vertices.Length];
            int[] all = triangles;
            bool hasUv = m_uv.Length == m_vertices.Length;
            for (int i = 0; hasUv && i + 2 < all.Length; i += 3)
            {
                int a = all[i], b = all[i + 1], c = all[i + 2];
                Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                Vector2 d1 = m_uv[b] - m_uv[a], d2 = m_uv[c] - m_uv[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (Math.Abs(det) < 1e-12f) continue;
                float r = 1f / det;
                Vector3 t = (e1 * d2.y - e2 * d1.y) * r, s = (e2 * d1.x - e1 * d2.x) * r;
                tan[a] += t; tan[b] += t; tan[c] += t;
                bitan[a] += s; bitan[b] += s; bitan[c] += s;
            }
            m_tangents = new Vector4[m_vertices.Length];
            for (int v = 0; v < m_vertices.Length; v++)
            {
                Vector3 n = m_normals[v];
                Vector3 t = (tan[v] - n * Vector3.Dot(n, tan[v])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bitan[v]) < 0f ? -1f : 1f;
                m_tangents[v] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the flag changes here and the data stays readable, while Unity frees the CPU
            // copy and refuses later reads.
            if (markNoLongerReadable) isReadable = false;
        }

        private static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }
}

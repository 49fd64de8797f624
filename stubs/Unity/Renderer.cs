// Stand-in for the engine's renderers: Renderer (materials, property block, world bounds), MeshRenderer,
// SkinnedMeshRenderer, LineRenderer, MeshFilter and LODGroup.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum CullMode { Off, Front, Back }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        // Arrays and the block are replaced, never changed in place, so a cloned renderer shares nothing.
        private Dictionary<int, object> block = new Dictionary<int, object>();
        private bool instanced;

        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Rendering.LightProbeUsage lightProbeUsage = Rendering.LightProbeUsage.BlendProbes;

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set { m_materials = value == null ? new Material[0] : (Material[])value.Clone(); instanced = false; }
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                var all = m_materials.Length == 0 ? new Material[1] : (Material[])m_materials.Clone();
                all[0] = value;
                m_materials = all;
            }
        }

        // The first read of material(s) gives this renderer its own copies, as the engine does.
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    var own = new Material[m_materials.Length];
                    for (int i = 0; i < own.Length; i++)
                        own[i] = m_materials[i] == null ? null : new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
                    m_materials = own;
                    instanced = true;
                }
                return (Material[])m_materials.Clone();
            }
            set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material material
        {
            get { Material[] all = materials; return all.Length > 0 ? all[0] : null; }
            set => sharedMaterial = value;
        }

        // Drawn when on and in the active hierarchy (there is no camera to cull it).
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        // The local bounds carried into world space through the transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Vector3 c = local.center, e = local.extents;
                Vector3 first = transform.TransformPoint(c - e);
                var world = new Bounds(first, Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                    world.Encapsulate(transform.TransformPoint(c + corner));
                }
                return world;
            }
        }

        internal virtual Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            foreach (var pair in block) properties.values[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = properties == null ? new Dictionary<int, object>() : new Dictionary<int, object>(properties.values);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;

        internal override Bounds LocalBounds() => localBounds;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[2];

        public bool useWorldSpace = true;

        public int positionCount
        {
            get => positions.Length;
            set { var all = new Vector3[System.Math.Max(0, value)]; System.Array.Copy(positions, all, System.Math.Min(positions.Length, all.Length)); positions = all; }
        }

        public Vector3 GetPosition(int index) => positions[index];
        public void SetPosition(int index, Vector3 position) { var all = (Vector3[])positions.Clone(); all[index] = position; positions = all; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public Vector3 localReferencePoint;
        public float size = 1f;

        /// <summary>
        /// This only stores a copy, and nothing here reads it back or switches renderers by screen
        /// height, unlike Unity, where the group shows one LOD's renderers at a time.
        /// </summary>
        public void SetLODs(LOD[] lods) => this.lods = (LOD[])lods.Clone();
    }
}

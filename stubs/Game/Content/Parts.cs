// Stand-in for the game's asset building blocks: prefabs (objects kept out of every scene), their
// named children, box meshes, materials and sounds, as the stand-in game's content is made of them.
using System.Collections.Generic;
using UnityEngine;

namespace Game.Content
{
    internal static class Parts
    {
        // The shader of the game's own models.
        internal const string GameShader = "W/Peak_Standard";

        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        static readonly Dictionary<string, SFX_Instance> sounds = new Dictionary<string, SFX_Instance>();

        // A prefab: an object in no scene, so the engine loop never runs its components.
        internal static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.MoveToScene(null);
            return prefab;
        }

        // A child of the given object (made in the parent's place, so a prefab's child is no scene object).
        internal static GameObject Child(Transform parent, string name, Vector3 localPosition = default)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        // A visible box: MeshFilter with a named box mesh, MeshRenderer with a named material, and optionally a collider.
        internal static MeshRenderer Look(Transform parent, string name, string mesh, string material, Vector3 size, bool collider = true)
        {
            GameObject look = Child(parent, name);
            look.AddComponent<MeshFilter>().sharedMesh = Box(mesh, size);
            MeshRenderer renderer = look.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Material(material);
            if (collider) look.AddComponent<BoxCollider>().size = size;
            return renderer;
        }

        // A single triangle spanning that size, one per name: a model whose only use is its name and
        // vertex count (a body or a canopy the plug-in replaces by matching both).
        internal static Mesh Triangle(string name, Vector3 size)
        {
            if (meshes.TryGetValue(name, out Mesh found)) return found;
            Vector3 h = size * 0.5f;
            var mesh = new Mesh { name = name };
            mesh.vertices = new[] { new Vector3(-h.x, -h.y, -h.z), new Vector3(h.x, -h.y, -h.z), new Vector3(0f, h.y, h.z) };
            mesh.triangles = new[] { 0, 2, 1 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return meshes[name] = mesh;
        }

        // A box mesh of that size centred on its origin, one per name.
        internal static Mesh Box(string name, Vector3 size)
        {
            if (meshes.TryGetValue(name, out Mesh found)) return found;
            Vector3 h = size * 0.5f;
            var mesh = new Mesh { name = name };
            mesh.vertices = new[]
            {
                new Vector3(-h.x, -h.y, -h.z), new Vector3(h.x, -h.y, -h.z), new Vector3(h.x, h.y, -h.z), new Vector3(-h.x, h.y, -h.z),
                new Vector3(-h.x, -h.y, h.z), new Vector3(h.x, -h.y, h.z), new Vector3(h.x, h.y, h.z), new Vector3(-h.x, h.y, h.z),
            };
            mesh.triangles = new[]
            {
                0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
                3, 6, 2, 3, 7, 6, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5,
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return meshes[name] = mesh;
        }

        // A material of the game's shader, one per name, white with the game's usual properties.
        internal static Material Material(string name)
        {
            if (materials.TryGetValue(name, out Material found)) return found;
            var material = new Material(Shader.Find(GameShader)) { name = name };
            material.SetColor("_BaseColor", Color.white);
            material.SetColor("_Tint", Color.white);
            material.SetFloat("_BaseSmooth", 0.5f);
            material.SetTexture("_BaseTexture", new Texture2D(4, 4) { name = name + "_Texture" });
            return materials[name] = material;
        }

        // A sound asset of the game, one per name, with a short silent clip.
        internal static SFX_Instance Sound(string name)
        {
            if (sounds.TryGetValue(name, out SFX_Instance found)) return found;
            var sound = ScriptableObject.CreateInstance<SFX_Instance>();
            sound.name = name;
            sound.clips = new[] { AudioClip.Create(name, 4410, 1, 44100, false) };
            return sounds[name] = sound;
        }

        // A particle effect: a GameObject with a ParticleSystem, under the parent or as a prefab.
        internal static ParticleSystem Effect(Transform parent, string name)
        {
            GameObject effect = parent != null ? Child(parent, name) : Prefab(name);
            ParticleSystem system = effect.AddComponent<ParticleSystem>();
            effect.AddComponent<ParticleSystemRenderer>().sharedMaterial = Material("M_" + name);
            return system;
        }
    }
}

// Stand-in for the engine's AssetBundle. A stand-in bundle is NOT the engine's binary format: it is a plain text
// listing of its own, one line per asset "<name> <TypeName>" (e.g. "assets/x/snow.prefab GameObject").
// LoadAsset<T>(name) gives a blank asset of that type: for a GameObject (a prefab) an object carrying a
// ParticleSystem and a ParticleSystemRenderer with a material; for a Texture2D a 2x2 texture; for a Material
// a material. Data that is not such a listing (any real bundle) loads as null.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0) return null;
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(binary);
            }
            catch (ArgumentException)
            {
                return null;
            }
            var bundle = new AssetBundle();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                int gap = line.LastIndexOf(' ');
                if (gap <= 0 || line.IndexOfAny(new[] { '\0', '\t' }) >= 0) return null;
                bundle.types[line.Substring(0, gap).Trim()] = line.Substring(gap + 1);
            }
            return bundle.types.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null || !types.TryGetValue(name, out string type)) return null;
            if (!loaded.TryGetValue(name, out Object asset))
            {
                asset = Make(type, System.IO.Path.GetFileNameWithoutExtension(name));
                if (asset == null) return null;
                asset.hideFlags = HideFlags.HideAndDontSave;
                loaded[name] = asset;
            }
            return asset as T;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Object asset in loaded.Values) DestroyImmediate(asset);
            loaded.Clear();
            types.Clear();
        }

        private static Object Make(string type, string name)
        {
            switch (type)
            {
                case nameof(GameObject):
                    var prefab = new GameObject(name);
                    prefab.MoveToScene(null);
                    prefab.AddComponent<ParticleSystem>();
                    prefab.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = name };
                    return prefab;
                case nameof(Texture2D):
                    return new Texture2D(2, 2) { name = name };
                case nameof(Material):
                    return new Material(Shader.Find("Standard")) { name = name };
                default:
                    return null;
            }
        }
    }
}

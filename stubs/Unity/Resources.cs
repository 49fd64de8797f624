// Stand-in for UnityEngine.Resources: Load<T>(path) from a registry that the stand-in game fills
// with Resources.Register(path, asset), and FindObjectsOfTypeAll.
//
// A GameObject registered here is a prefab: it leaves its scene and the engine loop never runs its
// components (register it before adding components, so that their Awake does not run on the
// prefab itself); Instantiate makes live copies.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new();

        // Stand-in only: makes the asset loadable under path.
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject g)
            {
                g.transform.SetParent(null, true);
                g.MoveToScene(null);
                EngineLoop.Refresh(g);
            }
            assets[path] = asset;
        }

        // A prefab loaded as a component type gives that component of the prefab.
        public static T Load<T>(string path) where T : Object
        {
            if (path == null || !assets.TryGetValue(path, out Object asset) || asset == null) return null;
            if (asset is T found) return found;
            return asset is GameObject g && typeof(Component).IsAssignableFrom(typeof(T)) ? g.GetComponent<T>() : null;
        }

        // Every live object of the type: scene objects (active or not), prefabs and other assets.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>().ToArray();
    }
}

// Stand-in for UnityEngine.SceneManagement: scenes as named containers of root GameObjects.
//
// The stand-in game says what a scene holds with SceneManager.Register(name, build): LoadScene(name)
// destroys the objects of the loaded scenes (not those moved by DontDestroyOnLoad), makes a new
// active scene of that name, runs its build action (the objects it makes go into the new scene and
// are awoken), then raises activeSceneChanged and sceneLoaded. A name with no build action loads an
// empty scene. Before the first load the active scene is an empty one named "".
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    internal sealed class SceneData
    {
        static int lastHandle;

        internal readonly string name;
        internal readonly int handle = ++lastHandle;
        internal readonly List<GameObject> roots = new();
        internal bool loaded = true;

        internal SceneData(string name) => this.name = name;
    }

    public struct Scene
    {
        readonly SceneData data;

        internal Scene(SceneData data) => this.data = data;

        public string name => data?.name;
        public int handle => data?.handle ?? 0;

        public bool IsValid() => data != null && data.loaded;
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new();
        static readonly List<SceneData> loaded = new();
        static SceneData active;
        static SceneData keep;

        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static SceneData ActiveSceneData
        {
            get
            {
                if (active == null)
                {
                    active = new SceneData("");
                    loaded.Add(active);
                }
                return active;
            }
        }

        // The scene DontDestroyOnLoad moves objects to; never unloaded.
        internal static SceneData DontDestroyOnLoadScene => keep ??= new SceneData("DontDestroyOnLoad");

        // Root objects of every loaded scene, the DontDestroyOnLoad one last.
        internal static List<GameObject> AllRoots()
        {
            var all = new List<GameObject>();
            foreach (SceneData s in loaded) all.AddRange(s.roots);
            if (keep != null) all.AddRange(keep.roots);
            return all;
        }

        public static Scene GetActiveScene() => new Scene(ActiveSceneData);

        // Stand-in only: what LoadScene(sceneName) builds.
        public static void Register(string sceneName, Action build) => builders[sceneName] = build;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            Scene previous = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData s in loaded.ToArray())
                {
                    foreach (GameObject g in s.roots.ToArray()) Object.DestroyNow(g);
                    s.loaded = false;
                    loaded.Remove(s);
                }
            }
            var next = new SceneData(sceneName);
            loaded.Add(next);
            SceneData before = active;
            active = next;
            if (builders.TryGetValue(sceneName, out Action build)) build();
            if (mode == LoadSceneMode.Additive) active = before;
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(previous, new Scene(next));
            sceneLoaded?.Invoke(new Scene(next), mode);
        }
    }
}

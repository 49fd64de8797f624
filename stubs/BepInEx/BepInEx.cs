// Stand-in for the mod loader (BepInEx): the plugin base class, its attributes, its folders and the loaded-plugin list; only what src/ uses.
// A plugin component registers itself in Chainloader.PluginInfos under its [BepInPlugin] GUID when it is made,
// and gets a logger named after it and a config file <GUID>.cfg in Paths.ConfigPath. Chainloader.Load<T>() is
// the loader's part: it puts a plugin on a GameObject of its own.

using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string guid = metadata != null ? metadata.GUID : GetType().FullName;
            Logger = new ManualLogSource(metadata != null ? metadata.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
            if (metadata != null)
            {
                Bootstrap.Chainloader.PluginInfos[guid] = new PluginInfo
                {
                    Metadata = metadata,
                    Instance = this,
                    Location = GetType().Assembly.Location,
                };
            }
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    // The loader orders and refuses plugins by these; the stand-in loader does neither.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID)
        {
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        public string Location { get; internal set; }
    }

    // The loader's folders. The root is a fresh folder of this process under the temp folder, so
    // runs do not read each other's settings; a run may point it elsewhere first.
    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
            = Path.Combine(Path.GetTempPath(), "BepInEx-" + Environment.ProcessId);

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The loader's part for one plugin: its component on a GameObject of its own that outlives
        // scene loads (its Awake runs as in the engine). A plugin already loaded is not loaded again.
        public static T Load<T>() where T : BaseUnityPlugin
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(T), typeof(BepInPlugin));
            if (metadata != null && PluginInfos.TryGetValue(metadata.GUID, out PluginInfo known) && known.Instance is T loaded)
            {
                return loaded;
            }
            var host = new GameObject(typeof(T).FullName);
            UnityEngine.Object.DontDestroyOnLoad(host);
            return host.AddComponent<T>();
        }
    }
}

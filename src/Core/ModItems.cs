using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using UltimateAscent.Features;
using Zorro.Core;
using UnityEngine;

namespace UltimateAscent.Core
{
    /// <summary>Makes the mod's items as inactive copies under a hidden root and registers them with the game and the
    /// network, so the originals are never changed.</summary>
    internal static class ModItems
    {
        // The prefix under which the items are kept in the network's prefab pool.
        private const string ItemFolder = "0_Items/";

        private static GameObject root;
        private static bool registered;

        /// <summary>Inactive and kept across scenes, so a copy made under it runs none of its scripts.</summary>
        private static Transform Root
        {
            get
            {
                // Unity's null check also catches a root that has been destroyed, and the root is
                // then built again.
                if (root == null)
                {
                    root = new GameObject("UltimateAscentItems");
                    // The root is switched off before anything is put under it, so no copy ever
                    // starts active in the hierarchy.
                    root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(root);
                    // So it never obscures a scene in the Unity editor.
                    root.hideFlags = HideFlags.HideAndDontSave;
                }
                return root.transform;
            }
        }

        /// <summary>Copies <paramref name="source"/> under a new name, off.</summary>
        internal static Item Copy(Item source, string name)
        {
            // The copy is made straight under the inactive root, so its Awake and OnEnable do not
            // run.
            var clone = UnityEngine.Object.Instantiate(source.gameObject, Root);
            clone.name = name;
            // The copy is off in itself as well, so it stays off if it is ever taken out from
            // under the root.
            clone.SetActive(false);
            return clone.GetComponent<Item>();
        }

        /// <summary>A copy of any object, for what is not an item; the same hidden root keeps it from starting its
        /// scripts.</summary>
        internal static GameObject Keep(GameObject source, string name)
        {
            // Unlike Copy, this clone is not switched off itself. It stays inert only while it
            // sits under the root.
            var clone = UnityEngine.Object.Instantiate(source, Root);
            clone.name = name;
            return clone;
        }

        /// <summary>A texture from the mod's own resources, or null if it cannot be read.</summary>
        internal static Texture2D LoadTexture(string resource, string name, TextureWrapMode wrap)
        {
            try
            {
                // The 2 by 2 size is a placeholder, since LoadImage replaces it with the image's
                // own size. Mipmaps are asked for, and the final true in LoadImage makes the
                // pixels unreadable from script once uploaded.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
                texture.wrapMode = wrap;
                texture.filterMode = FilterMode.Bilinear;
                texture.hideFlags = HideFlags.HideAndDontSave;
                // Any failure, the resource read included, ends in a warning and a null texture.
                if (!ImageConversion.LoadImage(texture, ClimbingChalkModel.Resource(resource), true))
                    throw new System.IO.InvalidDataException("not a readable image");
                return texture;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"The image {resource} could not be loaded: {e.Message}");
                return null;
            }
        }

        /// <summary>Whether a resource is in the mod's assembly.</summary>
        internal static bool HasResource(string resource)
            => typeof(ModItems).Assembly.GetManifestResourceInfo(resource) != null;

        /// <summary>
        /// Gives the item a place in the game's lookup and in the network pool.
        /// </summary>
        internal static bool Register(Item template, ushort id)
        {
            ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
            if (database == null) return false;
            // An id already held by another item is not given twice.
            if (database.itemLookup.TryGetValue(id, out Item taken) && taken != null && taken != template)
            {
                Plugin.Log.LogError($"Item id {id} already belongs to {taken.gameObject.name}; {template.gameObject.name} is not added.");
                return false;
            }
            // Only the game's own pool keeps prefabs by name.
            DefaultPool pool = GamePool();
            if (pool == null)
            {
                Plugin.Log.LogError($"The network's prefab pool is not the game's own ({PhotonNetwork.PrefabPool?.GetType().Name}); {template.gameObject.name} is not added.");
                return false;
            }
            // The id is set on the template before it goes into the lookup, so the key and the
            // item agree.
            template.itemID = id;
            database.itemLookup[id] = template;
            // The Contains check keeps a repeated registration from listing the item twice.
            if (!database.Objects.Contains(template)) database.Objects.Add(template);
            // Photon finds the prefab by this key: the folder prefix plus the object's name. Two
            // items with one name would share one entry, and the later one would win.
            pool.ResourceCache[ItemFolder + template.gameObject.name] = template.gameObject;
            if (RunSettings.initialized)
                RunSettings.AddDefaultSetting("Item_" + template.gameObject.name, 1, 1);
            Plugin.Debug($"Registered item {template.gameObject.name} (id {id}).");
            return true;
        }

        /// <summary>Returns Photon's prefab pool, or the one a wrapping pool exposes as DefaultPool.</summary>
        internal static DefaultPool GamePool()
        {
            var prefabPool = PhotonNetwork.PrefabPool;
            if (prefabPool is DefaultPool pool) return pool;
            // A wrapping pool is asked, by reflection, for a public instance property named
            // DefaultPool. Anything else gives null.
            return prefabPool?.GetType().GetProperty("DefaultPool", BindingFlags.Public | BindingFlags.Instance)
                ?.GetValue(prefabPool) as DefaultPool;
        }

        /// <summary>Builds and registers the mod's items once, however the set-up is reached.</summary>
        internal static void EnsureRegistered()
        {
            if (registered) return;
            // The flag is set before the builders run. A builder that throws, or set-up reached
            // again from inside a builder, never runs the set a second time, and a failed builder
            // is not retried.
            registered = true;
            foreach (var build in Builders)
                try { build(); }
                catch (Exception e)
                {
                    // One failing builder is logged and the rest still run.
                    Plugin.Log.LogError($"{build.Method.DeclaringType?.Name} could not add its items: {e}");
                }
        }

        /// <summary>Registers before the game's own set-up can see a database that does not know the mod's items.</summary>
        [HarmonyPatch(typeof(RunSettings), "Init")]
        private static class BeforeRunSettings
        {
            /// <summary>
            /// This runs before RunSettings.Init, so the game's set-up already finds the mod's
            /// items in the database.
            /// </summary>
            private static void Prefix() => EnsureRegistered();
        }

        // Every feature that adds items.
        private static readonly Action[] Builders =
        {
            A17_Hazards.OwnEnergyDrinkBurst, AutoParachute.Build, WildFoods.Build, VanillaWafers.Build,
            StoneItem.Build, StickItem.Build, SpruceBranch.Build, WarpCompass.Build, CherryLollipop.Build,
            ToxicDrink.Build, TorchItem.Build, SixSlotBackpack.Build, Crabs.Build, A14_Items.BuildPlacedPiton, Snakes.Build, Goats.Build,
        };
    }
    /// <summary>
    /// A small file of key=value lines in the game's data folder. Errors are logged and swallowed, so a missing disk
    /// does not break a feature.
    /// </summary>
    internal static class ModSave
    {
        private static Dictionary<string, string> values;

        internal static string FilePath
            => System.IO.Path.Combine(Application.persistentDataPath, "UltimateAscent", "Save.txt");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    // Keys are compared without case. A key repeated in the file keeps its last
                    // value.
                    values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        if (System.IO.File.Exists(FilePath))
                            foreach (string line in System.IO.File.ReadAllLines(FilePath))
                            {
                                int equals = line.IndexOf('=');
                                // A line needs a non-empty key before its first '='. The value
                                // keeps everything after that, '=' included, and both sides lose
                                // surrounding spaces. So a key must not contain '=', and spaces at
                                // either end are not kept.
                                if (equals > 0) values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                            }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"Could not read {FilePath}: {e.Message}");
                    }
                }
                return values;
            }
        }

        /// <summary>
        /// A missing key reads as the empty string, the same as a value set to empty.
        /// </summary>
        internal static string Get(string key) => Values.TryGetValue(key, out var value) ? value : "";

        /// <summary>Whether the value is "1", the spelling Bool is kept in and written as.</summary>
        internal static bool GetBool(string key) => Get(key) == "1";

        internal static void Set(string key, string value)
        {
            // Null and empty both remove the key. Setting the value already held writes nothing.
            if (value == null) value = "";
            if (Get(key) == value) return;
            if (value.Length == 0) Values.Remove(key);
            else Values[key] = value;
            Write();
        }

        /// <summary>
        /// False is stored as no entry rather than "0". Any value other than exactly "1" reads as
        /// false.
        /// </summary>
        internal static void SetBool(string key, bool value) => Set(key, value ? "1" : "");

        /// <summary>Throws away what has been read, for a file that has been changed by hand while the game ran.</summary>
        internal static void Reload() => values = null;

        private static void Write()
        {
            try
            {
                // Every change rewrites the whole file. The folder is made first in case it does
                // not exist.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                var lines = new List<string>();
                foreach (var pair in Values) lines.Add($"{pair.Key}={pair.Value}");
                // The lines are sorted the same case-blind way keys are compared, so the file's
                // order does not depend on the dictionary's.
                lines.Sort(StringComparer.OrdinalIgnoreCase);
                System.IO.File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not write {FilePath}: {e.Message}");
            }
        }
    }
    /// <summary>
    /// Messages between modded clients, sent as Photon events carrying a kind and its arguments. A receiver with no
    /// handler registered for a kind ignores the message.
    /// </summary>
    internal static class Net
    {
        internal const string Prefix = "UA.";
        /// <summary>The Photon event code of the mod's messages.</summary>
        internal const byte EventCode = 171;

        /// <summary>The actor number of whoever sent the message being handled.</summary>
        internal static int Sender { get; private set; }

        /// <summary>
        /// Registering a kind again replaces its handler.
        /// </summary>
        internal static void Handle(string kind, Action<object[]> handler) => handlers[kind] = handler;

        /// <summary>To one player only; handled here at once if that is ourselves.</summary>
        internal static void SendTo(Photon.Realtime.Player player, string kind, params object[] args)
        {
            // Outside a room, or with no player given, the message goes straight to the local
            // handler instead.
            if (player == null || !PhotonNetwork.InRoom || player.IsLocal) { Receive(kind, args); return; }
            // The kind travels first, then the arguments. The receiving side strips it off again.
            var data = new object[args.Length + 1];
            data[0] = kind;
            Array.Copy(args, 0, data, 1, args.Length);
            PhotonNetwork.RaiseEvent(EventCode, data, new Photon.Realtime.RaiseEventOptions { TargetActors = new[] { player.ActorNumber } }, ExitGames.Client.Photon.SendOptions.SendReliable);
        }

        internal static void SendAll(string kind, params object[] args)
        {
            // Others leaves this client out, and offline nothing is sent. Either way the local
            // handler runs once below, straight away.
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            {
                var data = new object[args.Length + 1];
                data[0] = kind;
                Array.Copy(args, 0, data, 1, args.Length);
                PhotonNetwork.RaiseEvent(EventCode, data, new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.Others }, ExitGames.Client.Photon.SendOptions.SendReliable);
            }
            Receive(kind, args);
        }

        internal static void Receive(ExitGames.Client.Photon.EventData data)
        {
            // Other event codes, and payloads without a leading string kind, are ignored.
            // Arguments arrive as plain objects, so a handler must check their types.
            if (data.Code != EventCode || data.CustomData is not object[] payload
                || payload.Length == 0 || payload[0] is not string kind) return;
            var args = new object[payload.Length - 1];
            Array.Copy(payload, 1, args, 0, args.Length);
            Receive(kind, args, data.Sender);
        }

        private static void Receive(string kind, object[] args) =>
            Receive(kind, args, PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1);

        private static void Receive(string kind, object[] args, int sender)
        {
            // Sender is set before the handler runs and stays set after it. A handler that calls
            // SendAll runs a local Receive, which changes Sender for the rest of that handler's
            // run.
            Sender = sender;
            // A handler that fails is logged rather than thrown into the game's own event handler.
            if (!handlers.TryGetValue(kind, out var handler)) return;
            try { handler(args); }
            catch (Exception e) { Plugin.Log.LogError($"The message '{kind}' could not be handled: {e}"); }
        }

        private static readonly Dictionary<string, Action<object[]>> handlers = new Dictionary<string, Action<object[]>>();

        /// <summary>
        /// The network clock when in a room, and the game's own clock when not.
        /// </summary>
        internal static double Clock => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

        /// <summary>The time between two <see cref="Clock"/> readings, allowing for the network clock, which counts 32
        /// bits of milliseconds, wrapping around between them. Never negative.</summary>
        internal static double Elapsed(double now, double then)
        {
            double difference = now - then;
            // The network clock counts 2^32 milliseconds, 4294967.296 seconds, before it wraps. A
            // difference more negative than half that span is taken as a wrap: then 4294967.0 and
            // now 1.0 give -4294966.0, and adding the span gives 1.296 seconds.
            if (difference < -2147483.648) difference += 4294967.296;
            // Any other backward step reads as zero.
            return Math.Max(0, difference);
        }

        /// <summary>Whether a reading is a real number at all.</summary>
        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>The run's identifier, or null before the game has started one.</summary>
        internal static string RunKey
        {
            get
            {
                if (RunManager.Instance == null) return null;
                var id = RunManager.Instance.RunId;
                // An empty Guid means no run yet. "N" writes the 32 hex digits with no hyphens.
                return id != System.Guid.Empty ? id.ToString("N") : null;
            }
        }

        /// <summary>
        /// A property of the current room, or null outside a room.
        /// </summary>
        internal static object GetRoom(string key)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return null;
            // A missing key reads as null from Photon's Hashtable.
            return PhotonNetwork.CurrentRoom.CustomProperties[key];
        }

        /// <summary>Writes one property to the room; only the master client does.</summary>
        internal static void SetRoom(string key, object value)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient) return;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [key] = value });
        }

        /// <summary>Sets a property on the local player while in a room, if it has changed.</summary>
        internal static void SetLocalPlayer(string key, object value)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
            // Skipping an unchanged value saves a property update over the network. object.Equals
            // compares boxed numbers by value.
            if (!Equals(PhotonNetwork.LocalPlayer.CustomProperties[key], value))
                PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [key] = value });
        }
    }
}

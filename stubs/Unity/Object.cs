// Stand-in for UnityEngine.Object (base of every engine object): name, hide flags, instance id, the
// engine's "== null" for destroyed objects, Instantiate, Destroy/DestroyImmediate, DontDestroyOnLoad
// and the scene searches.
//
// Instantiate clones a GameObject with its children and components: each clone's fields are copied
// from the original's (fields marked [NonSerialized] and delegates keep what the constructor gave).
// References to objects inside the cloned hierarchy are pointed at their clones; other engine
// objects (assets, outside objects) stay shared; arrays, lists, dictionaries and plain data objects
// are copied, except the network, loader and System types, which stay shared.
// Destroy happens at the end of the current frame (EngineLoop.RunFrame), or after t seconds;
// DestroyImmediate at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }

    public class Object
    {
        static int lastInstanceId;

        // Every object not yet collected; scenes, parents and the Resources registry hold them.
        static readonly ConditionalWeakTable<Object, object> everything = new();

        [NonSerialized] int instanceId;
        [NonSerialized] internal bool m_Destroyed;
        string objectName = "";

        public Object()
        {
            instanceId = ++lastInstanceId;
            everything.AddOrUpdate(this, null);
        }

        public string name
        {
            get => GetObjectName();
            set => SetObjectName(value);
        }

        internal virtual string GetObjectName() => objectName;
        internal virtual void SetObjectName(string value) => objectName = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => o is not null && !o.m_Destroyed;

        public static implicit operator bool(Object exists) => Alive(exists);

        public static bool operator ==(Object x, Object y)
        {
            if (y is null) return !Alive(x);
            if (x is null) return !Alive(y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            Transform from = TransformOf(original);
            return from == null
                ? Place(original, null, null, null)
                : Place(original, null, from.position, from.rotation);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => Place(original, parent, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            Transform from = TransformOf(original);
            return worldPositionStays && from != null
                ? Place(original, parent, from.position, from.rotation)
                : Place(original, parent, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Place(original, null, position, rotation);

        static Transform TransformOf(Object o) => o is GameObject g ? g.transform : o is Component c ? c.transform : null;

        static T Place<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // An asset (material, mesh, scriptable object...): a copy of its fields.
                Object copy = NewLike(original);
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.objectName = original.name + "(Clone)";
                return (T)copy;
            }

            GameObject root = CloneTree(source, map);
            root.objectName = source.name + "(Clone)";
            Transform t = root.transform;
            t.parentTransform = null;
            t.Attach(parent);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            EngineLoop.Refresh(root);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var pairs = new List<(Object, Object)>();
            void Create(GameObject g)
            {
                var gc = new GameObject(true);
                map[g] = gc;
                pairs.Add((g, gc));
                foreach (Component c in g.components)
                {
                    Object cc = NewLike(c);
                    map[c] = cc;
                    pairs.Add((c, cc));
                }
                foreach (Transform child in g.transform.children) Create(child.gameObject);
            }
            Create(source);
            foreach ((Object from, Object to) in pairs) CopyFields(from, to, map);
            return (GameObject)map[source];
        }

        static Object NewLike(Object original)
        {
            Type type = original.GetType();
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null)
                return (Object)Activator.CreateInstance(type, true);
            var made = (Object)RuntimeHelpers.GetUninitializedObject(type);
            made.instanceId = ++lastInstanceId;
            everything.AddOrUpdate(made, null);
            return made;
        }

        // ---- field copying for clones ----

        static readonly Dictionary<Type, FieldInfo[]> copiedFields = new();

        static FieldInfo[] FieldsOf(Type type)
        {
            if (copiedFields.TryGetValue(type, out FieldInfo[] found)) return found;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields without [SerializeField], dictionaries and classes not marked
                    // [Serializable] are copied here too, while Unity's Instantiate copies only
                    // what its serializer keeps.
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            return copiedFields[type] = list.ToArray();
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type type = value.GetType();
            if (value is Delegate d) // a saved listener on an object of the hierarchy calls the clone
                return d.Target is Object target && map.TryGetValue(target, out object to) ? Delegate.CreateDelegate(d.GetType(), to, d.Method) : d;
            if (type.IsValueType || value is string || value is Type || value is MemberInfo) return value;
            if (map.TryGetValue(value, out object seen)) return seen;

            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                if (array.Rank == 1 && !type.GetElementType().IsValueType)
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (DictionaryEntry e in (IDictionary)value) copy[CopyValue(e.Key, map)] = CopyValue(e.Value, map);
                return copy;
            }
            string ns = type.Namespace ?? "";
            if (ns == "System.Collections.Generic" && type.IsGenericType)
            {
                // Sets, queues and the like: a new one with the same items.
                Type items = typeof(IEnumerable<>).MakeGenericType(type.GetGenericArguments()[0]);
                if (type.GetConstructor(new[] { items }) != null) return map[value] = Activator.CreateInstance(type, value);
            }
            if (ns.StartsWith("System") || ns.StartsWith("Microsoft") || ns.StartsWith("Photon") || ns.StartsWith("ExitGames")
                || ns.StartsWith("BepInEx") || ns.StartsWith("HarmonyLib") || type.IsCOMObject)
                return value;

            object plain = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            map[value] = plain;
            CopyFields(value, plain, map);
            return plain;
        }

        // ---- Destroy ----

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj == null) return;
            // allowDestroyingAssets is ignored here, so assets are destroyed too, while Unity
            // refuses unless it is true.
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject g:
                    g.DestroyTree();
                    break;
                // Unity logs an error when asked to destroy a Transform; here the call does
                // nothing.
                case Transform:
                    break; // a Transform goes only with its GameObject
                case Component c:
                    c.gameObject.RemoveComponent(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?.gameObject;
            // Unity logs a warning for a non-root object; this stub returns silently.
            if (g == null || g.transform.parent != null) return; // only root objects, as in the engine
            g.MoveToScene(SceneManager.DontDestroyOnLoadScene);
            EngineLoop.Refresh(g);
        }

        // ---- searches of the loaded scenes ----

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        // As in the engine, objects whose flags say DontSave are left out.
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = InScenes<T>(findObjectsInactive == FindObjectsInactive.Include, false);
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.instanceId.CompareTo(b.instanceId));
            return found.ToArray();
        }

        internal static List<T> InScenes<T>(bool includeInactive, bool includeHidden)
        {
            var found = new List<T>();
            foreach (GameObject root in SceneManager.AllRoots())
                foreach (Component c in root.GetComponentsInChildren<Component>(includeInactive))
                    if (c is T t && (includeHidden || (c.gameObject.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)) found.Add(t);
            return found;
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive = FindObjectsInactive.Exclude) where T : Object
        {
            T[] all = FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }

        // Every live object of the type, in scenes or not (Resources.FindObjectsOfTypeAll).
        internal static List<T> AllOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (KeyValuePair<Object, object> pair in (IEnumerable<KeyValuePair<Object, object>>)everything)
                if (pair.Key is T t && !t.m_Destroyed) found.Add(t);
            found.Sort((a, b) => a.instanceId.CompareTo(b.instanceId));
            return found;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity's CreateInstance also runs Awake and OnEnable on the new instance; here only the
        /// constructor runs.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}

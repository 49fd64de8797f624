// Stand-in for UnityEngine.GameObject: a named holder of components (its Transform first), active
// flag, layer and tag, and the component searches over its hierarchy. A new GameObject goes into the
// active scene; adding a component to an active object in a scene runs its Awake and OnEnable.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        bool activeFlag = true;
        int layerIndex;
        string tagName = "Untagged";

        // The scene a root object is in; null for children (they are in their root's scene) and
        // for assets (objects registered with Resources, which the engine loop does not run).
        [NonSerialized] internal SceneData sceneData;

        // For clones: the fields are copied in afterwards.
        internal GameObject(bool forClone)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            SetObjectName(name);
            var t = new Transform();
            t.m_GameObject = this;
            this.components.Add(t);
            MoveToScene(SceneManager.ActiveSceneData);
            foreach (Type type in components) AddComponent(type);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)components[0];
        public Scene scene => new Scene(RootObject.sceneData);

        GameObject RootObject
        {
            get
            {
                Transform t = transform;
                while (t.parentTransform != null) t = t.parentTransform;
                return t.m_GameObject;
            }
        }

        // In a loaded scene (not an asset and not destroyed): the engine loop runs its components.
        internal bool InScene => !m_Destroyed && RootObject.sceneData != null && RootObject.sceneData.loaded;

        public int layer
        {
            get => layerIndex;
            // Any value is taken here, while Unity accepts only layers 0 to 31 and reports an
            // error otherwise.
            set => layerIndex = value;
        }

        public string tag
        {
            get => tagName;
            // Any string is taken as a tag here, while Unity throws a UnityException when the tag
            // is not defined in its tag list.
            set => tagName = value ?? "Untagged";
        }

        /// <summary>
        /// This is a plain string comparison, while Unity reports an error when asked about a tag
        /// that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => tagName == tag;

        public bool activeSelf => activeFlag;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentTransform)
                    if (!t.m_GameObject.activeFlag) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            activeFlag = value;
            EngineLoop.Refresh(this);
        }

        // Moves a root object into a scene's root list (null: out of every scene, as an asset).
        internal void MoveToScene(SceneData target)
        {
            if (sceneData == target) return;
            sceneData?.roots.Remove(this);
            sceneData = target;
            target?.roots.Add(this);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                var rect = new RectTransform();
                transform.ReplaceWith(rect);
                return rect;
            }
            // Components named by a [RequireComponent] attribute are not added here, though Unity
            // adds them first, and [DisallowMultipleComponent] is not checked.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            components.Add(c);
            EngineLoop.Refresh(this);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c.m_Destroyed || !components.Contains(c)) return;
            if (c is MonoBehaviour mb) EngineLoop.Retire(mb);
            components.Remove(c);
            c.m_Destroyed = true;
        }

        // OnDisable and OnDestroy for the whole hierarchy, then it leaves its parent or scene.
        internal void DestroyTree()
        {
            if (m_Destroyed) return;
            var all = new List<GameObject>();
            void Collect(GameObject g)
            {
                all.Add(g);
                foreach (Transform child in g.transform.children) Collect(child.m_GameObject);
            }
            Collect(this);
            foreach (GameObject g in all)
                foreach (Component c in g.components.ToArray())
                    if (c is MonoBehaviour mb) EngineLoop.Retire(mb);
            Transform t = transform;
            if (t.parentTransform != null) t.parentTransform.children.Remove(t);
            t.parentTransform = null;
            MoveToScene(null);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components) c.m_Destroyed = true;
                g.m_Destroyed = true;
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.m_Destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components)
                if (c is T t && !c.m_Destroyed) found.Add(t);
            return found.ToArray();
        }

        public Component[] GetComponents(Type type)
        {
            var found = new List<Component>();
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) found.Add(c);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Visit(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                foreach (Component c in g.components)
                    if (c is T t && !c.m_Destroyed) found.Add(t);
                foreach (Transform child in g.transform.children) Visit(child.m_GameObject);
            }
            Visit(this);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                foreach (Component c in t.m_GameObject.components)
                    if (c is T x && !c.m_Destroyed) found.Add(x);
            }
            return found.ToArray();
        }
    }
}

// Stand-in for the Unity engine (not Unity's code): GameObject, its components, activation and destruction.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>An object in the scene holding a Transform and components.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal readonly bool isAsset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            var t = new Transform { gameObject = this };
            components.Add(t);
            if (!asset) EngineHost.objects.Add(this);
        }

        /// <summary>The object's Transform.</summary>
        public Transform transform { get { return (Transform)components[0]; } }
        /// <summary>Layer index 0..31.</summary>
        public int layer { get; set; }
        /// <summary>Static-batching flag (kept, no effect).</summary>
        public bool isStatic { get; set; }
        /// <summary>Tag name.</summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>True when the tag equals t.</summary>
        public bool CompareTag(string t) { return tag == t; }
        /// <summary>The object's own active flag.</summary>
        public bool activeSelf { get { return activeSelfValue; } }
        /// <summary>Active itself and all its parents (and in the scene).</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t._parent)
                    if (!t.gameObject.activeSelfValue) return false;
                return !transform.root.gameObject.isAsset;
            }
        }

        /// <summary>Activates or deactivates the object, running OnEnable/OnDisable down the hierarchy.</summary>
        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            HierarchyActiveChanged(was);
        }

        internal void HierarchyActiveChanged(bool was)
        {
            bool now = activeInHierarchy;
            if (now && !was) Activate(this);
            else if (was && !now) Deactivate(this);
        }

        internal static void Activate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is not MonoBehaviour mb || mb.destroyed) continue;
                if (!mb.awoken)
                {
                    mb.awoken = true;
                    mb.Send(mb.messages.Awake);
                }
                if (mb.enabled && !mb.enableCalled && !mb.destroyed && go.activeInHierarchy)
                {
                    mb.enableCalled = true;
                    mb.Send(mb.messages.OnEnable);
                }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeInHierarchy) Activate(child.gameObject);
        }

        static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is not MonoBehaviour mb) continue;
                EngineHost.StopCoroutines(mb);
                if (mb.enableCalled)
                {
                    mb.enableCalled = false;
                    mb.Send(mb.messages.OnDisable);
                }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelfValue) Deactivate(child.gameObject);
        }

        internal void DestroyTree()
        {
            dying = true;
            if (activeInHierarchy) Deactivate(this);
            DestroyParts();
            transform._parent?.children.Remove(transform);
            transform._parent = null;
        }

        void DestroyParts()
        {
            dying = true;
            foreach (var c in components.ToArray()) DestroyComponent(c);
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyParts();
            destroyed = true;
        }

        internal void DestroyComponent(Component c)
        {
            c.dying = true;
            if (c is MonoBehaviour mb)
            {
                EngineHost.StopCoroutines(mb);
                EngineHost.CancelInvokes(mb, null);
                if (mb.enableCalled)
                {
                    mb.enableCalled = false;
                    mb.Send(mb.messages.OnDisable);
                }
                if (mb.awoken) mb.Send(mb.messages.OnDestroy);
            }
            c.destroyed = true;
            if (c is not Transform) components.Remove(c);
        }

        /// <summary>Adds a component of type T.</summary>
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        /// <summary>Adds a component: required ones first, Awake and OnEnable at once when active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType.IsInstanceOfType(transform) ? transform : ReplaceTransform(componentType);
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
                return GetComponent(componentType);
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (req != null && !req.IsAbstract && GetComponent(req) == null) AddComponent(req);
            Component c = AttachNew(componentType);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.awoken = true;
                mb.Send(mb.messages.Awake);
                if (mb.enabled && !mb.enableCalled && !mb.destroyed && activeInHierarchy)
                {
                    mb.enableCalled = true;
                    mb.Send(mb.messages.OnEnable);
                }
            }
            return c;
        }

        internal Component AttachNew(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineHost.behaviours.Add(mb);
            return c;
        }

        internal Transform ReplaceTransform(Type type)
        {
            Transform old = transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.gameObject = this;
            t.CopyLocal(old);
            t._parent = old._parent;
            if (t._parent != null) t._parent.children[t._parent.children.IndexOf(old)] = t;
            t.children.AddRange(old.children);
            foreach (var child in t.children) child._parent = t;
            components[0] = t;
            old.destroyed = true;
            return t;
        }

        /// <summary>First component of type T (T may be an interface).</summary>
        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }
        /// <summary>First component of the given type.</summary>
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        /// <summary>All components of type T.</summary>
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }
        /// <summary>Finds a component of type T, true when found.</summary>
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        /// <summary>First T on this object or its descendants, depth first (active objects unless includeInactive).</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }
        /// <summary>All T on this object and its descendants, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list, false);
            return list.ToArray();
        }
        /// <summary>First T on this object or its parents (active objects unless includeInactive).</summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        static bool Collect<T>(GameObject go, bool includeInactive, List<T> list, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (var c in go.components)
            {
                if (c is not T t || c.destroyed) continue;
                list.Add(t);
                if (firstOnly) return true;
            }
            foreach (var child in go.transform.children)
                if (Collect(child.gameObject, includeInactive, list, firstOnly) && firstOnly) return true;
            return false;
        }

        /// <summary>Finds an active object by name, or by a "/"-separated path from a root.</summary>
        public static GameObject Find(string name)
        {
            // A leading "/" is only trimmed off here, so "/Name" matches any active object with
            // that name at any depth. Unity instead matches only root objects for a leading "/".
            // Without the "/", as in "Name" or "A/B", the path is searched the same way Unity
            // does.
            int slash = name.Length > 1 ? name.IndexOf('/', 1) : -1;
            string first = slash < 0 ? name.TrimStart('/') : name.Substring(0, slash).TrimStart('/');
            foreach (var go in EngineHost.objects)
            {
                if (go.destroyed || go.name != first || !go.activeInHierarchy) continue;
                if (slash < 0) return go;
                Transform t = go.transform.Find(name.Substring(slash + 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        /// <summary>Creates a primitive with its mesh, renderer and collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type) { return PrimitiveFactory.Create(type); }
    }

    /// <summary>Built-in primitive shapes.</summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}

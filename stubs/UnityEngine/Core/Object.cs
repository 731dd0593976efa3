// Stand-in for the Unity engine (not Unity's code): Object base, destroyed-equals-null, Destroy, Instantiate and Find*ByType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Base of every engine object.</summary>
    public class Object
    {
        static int nextId;
        [NonSerialized] readonly int instanceId = Interlocked.Increment(ref nextId);
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal bool dying;
        string _name = "";

        /// <summary>Object name (a component's name is its GameObject's).</summary>
        public virtual string name { get { return _name; } set { _name = value; } }
        /// <summary>Editor visibility flags (kept, no effect).</summary>
        public HideFlags hideFlags;

        /// <summary>Unique id of this object.</summary>
        public int GetInstanceID() { return instanceId; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o is not null && !o.destroyed; }
        /// <summary>
        /// In this stub, Equals compares references only, so Equals(null) on a destroyed object is
        /// false. Unity's Equals uses the same null-or-destroyed test as ==, so there it is true.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return instanceId; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        /// <summary>Destroys the object at the end of the frame after t seconds.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj) EngineHost.pendingDestroys.Add((obj, Time.time + t));
        }
        /// <summary>Destroys the object at once.</summary>
        public static void DestroyImmediate(Object obj) { DestroyNow(obj); }
        /// <summary>Keeps the object across scene loads (scenes are not loaded in the stand-in).</summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed || obj.dying) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                // Destroying a Transform is silently ignored here. Unity logs an error instead.
                case Transform: break;
                case Component c: c.gameObject.DestroyComponent(c); break;
                default: obj.destroyed = true; break;
            }
        }

        /// <summary>Clones a GameObject (with its hierarchy) or a component's GameObject.</summary>
        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }
        /// <summary>Clones under a parent, keeping the original's local transform.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject or a Component can be cloned here. Any other Object, such as a
            // ScriptableObject, fails this cast with an InvalidCastException, whereas Unity clones
            // it.
            GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(src, parent, map);
            foreach (var pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            root.name = src.name + "(Clone)";
            if (root.activeInHierarchy) GameObject.Activate(root);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go.activeSelfValue = src.activeSelf;
            if (src.transform.GetType() != typeof(Transform)) go.ReplaceTransform(src.transform.GetType());
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.Attach(parent);
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                map[c] = go.AttachNew(c.GetType());
            }
            foreach (var child in src.transform.children.ToArray())
                CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    // Every public or [SerializeField] field is copied here whatever its type. A
                    // value that CloneValue cannot copy, such as a Dictionary, ends up shared by
                    // reference between original and clone. Unity copies only serializable data,
                    // so in Unity such a field keeps the clone's own initial value.
                    f.SetValue(to, CloneValue(f.GetValue(from), map));
                }
            }
        }

        static object CloneValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CloneValue(a.GetValue(i), map), i);
                    return arr;
            }
            Type t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) list.Add(CloneValue(x, map));
                return list;
            }
            if (t.IsClass && JsonUtility.IsComposite(t))
            {
                object copy = Activator.CreateInstance(t, true);
                CopyFields(v, copy, map);
                return copy;
            }
            return v;
        }

        /// <summary>Any live object of type T in the scene (active objects only).</summary>
        public static T FindAnyObjectByType<T>() where T : Object { return FindFirstObjectByType<T>(); }
        /// <summary>First live object of type T in the scene (active objects only).</summary>
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var o in FindAll<T>(false)) return o;
            return null;
        }
        /// <summary>All objects of type T on active GameObjects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        }
        /// <summary>All objects of type T, optionally including inactive GameObjects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            var list = new List<T>(FindAll<T>(inactive == FindObjectsInactive.Include));
            if (mode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list.ToArray();
        }

        static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var objects = EngineHost.objects;
            for (int i = 0; i < objects.Count; i++)
            {
                GameObject go = objects[i];
                if (go.destroyed || !(includeInactive || go.activeInHierarchy)) continue;
                if (go is T g) { yield return g; continue; }
                foreach (var c in go.components)
                    if (c is T t && !c.destroyed) yield return t;
            }
        }
    }

    /// <summary>Editor visibility flags.</summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideAndDontSave = 61 }
    /// <summary>Sort order of FindObjectsByType.</summary>
    public enum FindObjectsSortMode { None, InstanceID }
    /// <summary>Whether FindObjectsByType includes inactive objects.</summary>
    public enum FindObjectsInactive { Exclude, Include }
}

// Stand-in for the Unity engine (not Unity's code): Component, Behaviour and MonoBehaviour with reflected messages.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of everything attached to a GameObject.</summary>
    public class Component : Object
    {
        /// <summary>The GameObject this component is attached to.</summary>
        [field: NonSerialized] public GameObject gameObject { get; internal set; }
        /// <summary>The GameObject's Transform.</summary>
        public Transform transform { get { return gameObject?.transform; } }
        /// <summary>The GameObject's name.</summary>
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        /// <summary>The GameObject's tag.</summary>
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
        /// <summary>True when the GameObject's tag equals t.</summary>
        public bool CompareTag(string t) { return gameObject.tag == t; }
        /// <summary>First component of type T on the same GameObject.</summary>
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        /// <summary>First component of the given type on the same GameObject.</summary>
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        /// <summary>All components of type T on the same GameObject.</summary>
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        /// <summary>Finds a component of type T on the same GameObject.</summary>
        public bool TryGetComponent<T>(out T component) { return gameObject.TryGetComponent(out component); }
        /// <summary>First T on the GameObject or its descendants.</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        /// <summary>All T on the GameObject and its descendants.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        /// <summary>First T on the GameObject or its parents.</summary>
        public T GetComponentInParent<T>(bool includeInactive = false) { return gameObject.GetComponentInParent<T>(includeInactive); }
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        bool _enabled = true;
        [NonSerialized] internal bool enableCalled;

        /// <summary>Enabled flag; toggling runs OnEnable/OnDisable on an active MonoBehaviour.</summary>
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is not MonoBehaviour mb || gameObject == null || !gameObject.activeInHierarchy || !mb.awoken) return;
                if (value && !enableCalled)
                {
                    enableCalled = true;
                    mb.Send(mb.messages.OnEnable);
                }
                else if (!value && enableCalled)
                {
                    enableCalled = false;
                    mb.Send(mb.messages.OnDisable);
                }
            }
        }
        /// <summary>Enabled and on an active GameObject.</summary>
        public bool isActiveAndEnabled { get { return _enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    /// <summary>Base of scripts: receives Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        [NonSerialized] Messages _messages;
        internal Messages messages { get { return _messages ??= Messages.For(GetType()); } }

        internal void Send(MethodInfo m)
        {
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (r is IEnumerator e) StartCoroutine(e);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex, this);
            }
        }

        /// <summary>Starts a coroutine; its first step runs at once.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            EngineHost.coroutines.Add(c);
            c.Advance();
            return c;
        }
        /// <summary>Stops a coroutine started by this behaviour.</summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) routine.done = true;
        }
        /// <summary>Stops the coroutine started with this enumerator.</summary>
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in EngineHost.coroutines)
                if (c.owner == this && c.routine == routine) c.done = true;
        }
        /// <summary>Stops every coroutine of this behaviour.</summary>
        public void StopAllCoroutines() { EngineHost.StopCoroutines(this); }
        /// <summary>Calls the named method after time seconds.</summary>
        public void Invoke(string methodName, float time)
        {
            EngineHost.invokes.Add(new EngineHost.PendingInvoke { owner = this, method = methodName, due = Time.time + time });
        }
        /// <summary>Cancels every pending Invoke of this behaviour.</summary>
        public void CancelInvoke() { EngineHost.CancelInvokes(this, null); }
    }

    sealed class Messages
    {
        internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit;
        static readonly ConcurrentDictionary<Type, Messages> cache = new ConcurrentDictionary<Type, Messages>();

        internal static Messages For(Type type)
        {
            return cache.GetOrAdd(type, t => new Messages
            {
                Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"),
                Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"), FixedUpdate = Find(t, "FixedUpdate"),
                OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"), OnApplicationQuit = Find(t, "OnApplicationQuit"),
            });
        }

        internal static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }
}

// Stand-in for the Unity engine (not Unity's code): written from how src/ calls it.
// SKELETON: the core helper fills in the real behaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        internal bool destroyed;

        public int GetInstanceID() { return 0; }
        public static bool operator ==(Object a, Object b) { return ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object other) { return base.Equals(other); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public static void Destroy(Object obj) { }
        public static void Destroy(Object obj, float t) { }
        public static void DestroyImmediate(Object obj) { }
        public static void DontDestroyOnLoad(Object target) { }
        public static T Instantiate<T>(T original) where T : Object { return original; }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return original; }
        public static T FindAnyObjectByType<T>() where T : Object { return null; }
        public static T FindFirstObjectByType<T>() where T : Object { return null; }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object { return Array.Empty<T>(); }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        public GameObject() { }
        public GameObject(string name) { }
        public GameObject(string name, params Type[] components) { }
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; }
        public bool activeSelf { get; }
        public bool activeInHierarchy { get; }
        public void SetActive(bool value) { }
        public T AddComponent<T>() where T : Component { return null; }
        public Component AddComponent(Type t) { return null; }
        public T GetComponent<T>() { return default; }
        public T GetComponentInChildren<T>() { return default; }
        public T GetComponentInChildren<T>(bool includeInactive) { return default; }
        public T[] GetComponentsInChildren<T>() { return Array.Empty<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Array.Empty<T>(); }
        public bool TryGetComponent<T>(out T component) { component = default; return false; }
        public static GameObject Find(string name) { return null; }
        public static GameObject CreatePrimitive(PrimitiveType type) { return PrimitiveFactory.Create(type); }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject?.transform; } }
        public string tag { get; set; }
        public T GetComponent<T>() { return default; }
        public T GetComponentInChildren<T>() { return default; }
        public T GetComponentInParent<T>() { return default; }
        public T[] GetComponentsInChildren<T>() { return Array.Empty<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Array.Empty<T>(); }
        public bool TryGetComponent<T>(out T component) { component = default; return false; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return null; }
        public void StopCoroutine(Coroutine routine) { }
        public void StopCoroutine(IEnumerator routine) { }
        public void StopAllCoroutines() { }
        public void Invoke(string methodName, float time) { }
        public void CancelInvoke() { }
    }

    public class Transform : Component, IEnumerable
    {
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 eulerAngles { get; set; }
        public Vector3 localEulerAngles { get; set; }
        public Vector3 localScale { get; set; }
        public Vector3 lossyScale { get; }
        public Vector3 forward { get; set; }
        public Vector3 right { get; set; }
        public Vector3 up { get; set; }
        public Transform parent { get; set; }
        public Transform root { get; }
        public int childCount { get; }
        public Transform GetChild(int index) { return null; }
        public void SetParent(Transform p) { }
        public void SetParent(Transform p, bool worldPositionStays) { }
        public Transform Find(string n) { return null; }
        public int GetSiblingIndex() { return 0; }
        public void SetSiblingIndex(int index) { }
        public void SetAsFirstSibling() { }
        public void SetAsLastSibling() { }
        public Vector3 TransformPoint(Vector3 p) { return p; }
        public Vector3 InverseTransformPoint(Vector3 p) { return p; }
        public Vector3 TransformDirection(Vector3 d) { return d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return d; }
        public void Rotate(Vector3 euler) { }
        public void Rotate(float x, float y, float z) { }
        public void LookAt(Vector3 worldPosition) { }
        public void LookAt(Transform target) { }
        public void Translate(Vector3 t) { }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { }
        public Matrix4x4 localToWorldMatrix { get; }
        public Matrix4x4 worldToLocalMatrix { get; }
        public IEnumerator GetEnumerator() { yield break; }
    }

    public sealed class Coroutine { }
    public class YieldInstruction { }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        public event System.Action<AsyncOperation> completed;
    }

    /// <summary>Stand-in host API (not Unity's): the frame loop that player/ and the tests drive.</summary>
    public static class EngineHost
    {
        /// <summary>Destroys every object at once and resets time, input and the quit flag.</summary>
        public static void Reset() { }
        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime) { }
        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>The scene's root objects in creation order.</summary>
        public static IEnumerable<GameObject> RootObjects { get { yield break; } }
        /// <summary>Queues an action to run on the main thread at the start of the next frame (thread-safe).</summary>
        internal static void Post(Action action) { }
        /// <summary>Raised each frame after input is read and before Update.</summary>
        internal static event Action EarlyFrame;
        /// <summary>Raised after the FixedUpdate calls of each fixed step.</summary>
        internal static event Action FixedStep;
    }
}

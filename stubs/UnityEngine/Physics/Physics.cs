// Stand-in for the Unity engine (not Unity's code): Physics queries (raycasts against live colliders) and the fixed-step world.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Whether queries report trigger colliders (no triggers exist here).</summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    /// <summary>One raycast result.</summary>
    public struct RaycastHit
    {
        /// <summary>World point hit.</summary>
        public Vector3 point { get; internal set; }
        /// <summary>World surface normal at the hit (a mesh triangle's face normal).</summary>
        public Vector3 normal { get; internal set; }
        /// <summary>Distance from the ray origin.</summary>
        public float distance { get; internal set; }
        /// <summary>The collider hit.</summary>
        public Collider collider { get; internal set; }
    }

    /// <summary>Physics queries and settings.</summary>
    public static class Physics
    {
        /// <summary>Every layer but "Ignore Raycast".</summary>
        private const int DefaultRaycastLayers = ~(1 << 2);
        /// <summary>Acceleration applied to rigidbodies that use gravity.</summary>
        internal static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>Makes queries see the current transforms of all colliders.</summary>
        public static void SyncTransforms() { PhysicsWorld.epoch++; }

        /// <summary>Closest hit along the ray.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = PhysicsWorld.Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>The closest hit on each collider along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return PhysicsWorld.Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        /// <summary>As RaycastAll, into results; returns how many were stored.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = PhysicsWorld.Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
    }

    /// <summary>Live colliders and rigidbodies; steps rigidbodies after each FixedUpdate.</summary>
    internal static class PhysicsWorld
    {
        private static readonly List<Collider> Colliders = new List<Collider>();
        private static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        private static readonly List<RaycastHit> Hits = new List<RaycastHit>();

        /// <summary>Bumped by SyncTransforms and each fixed step; colliders re-read their transform when it changes.</summary>
        internal static int epoch;

        static PhysicsWorld() { EngineHost.FixedStep += Step; }

        internal static void Register(Collider c) { Colliders.Add(c); }
        internal static void Register(Rigidbody r) { Bodies.Add(r); }

        private static void Step()
        {
            float dt = Time.fixedDeltaTime;
            Bodies.RemoveAll(b => b == null);
            foreach (Rigidbody b in Bodies.ToArray())
                if (b.gameObject != null && b.gameObject.activeInHierarchy) b.Integrate(dt);
            epoch++;
        }

        /// <summary>Hits along a ray (one per collider), nearest first. The list is reused.</summary>
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Hits.Clear();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return Hits;
            Colliders.RemoveAll(c => c == null);
            foreach (Collider c in Colliders)
            {
                GameObject go = c.gameObject;
                if (ReferenceEquals(go, null) || !c.enabled || (layerMask & (1 << go.layer)) == 0) continue;
                if (!go.activeInHierarchy) { c.syncedEpoch = -1; continue; }
                if (c.syncedEpoch != epoch) { c.Sync(); c.syncedEpoch = epoch; }
                if (!c.worldBounds.IntersectRay(origin, d, out float enter) || enter > maxDistance) continue;
                if (c.Raycast(origin, d, maxDistance, out RaycastHit hit))
                {
                    hit.collider = c;
                    Hits.Add(hit);
                }
            }
            Hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return Hits;
        }
    }
}

// Stand-in for the Unity engine (not Unity's code): Bounds, Rect, Plane and GeometryUtility.
using System;

namespace UnityEngine
{
    /// <summary>An axis-aligned bounding box.</summary>
    public struct Bounds
    {
        private Vector3 _center, _extents;

        /// <summary>Creates a box from its centre and full size.</summary>
        public Bounds(Vector3 center, Vector3 size) { _center = center; _extents = size * 0.5f; }

        /// <summary>Centre of the box.</summary>
        public Vector3 center => _center;
        /// <summary>Full size of the box.</summary>
        public Vector3 size => _extents * 2f;
        /// <summary>Half the size of the box.</summary>
        public Vector3 extents => _extents;
        /// <summary>Minimal corner.</summary>
        public Vector3 min => _center - _extents;
        /// <summary>Maximal corner.</summary>
        public Vector3 max => _center + _extents;

        /// <summary>Sets the box from its corners.</summary>
        internal void SetMinMax(Vector3 min, Vector3 max) { _extents = (max - min) * 0.5f; _center = min + _extents; }
        /// <summary>Grows the box to include a point.</summary>
        public void Encapsulate(Vector3 p) { SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p)); }
        /// <summary>Grows the box to include another box.</summary>
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }

        /// <summary>Distance along the ray to the box (0 when inside), or false.</summary>
        internal bool IntersectRay(Vector3 o, Vector3 d, out float distance)
        {
            float tmin = 0f, tmax = float.PositiveInfinity;
            Vector3 lo = min, hi = max;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i];
                if (MathF.Abs(di) < 1e-12f)
                {
                    if (oi < lo[i] || oi > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - oi) / di, t2 = (hi[i] - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = MathF.Max(tmin, t1);
                tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            distance = tmin;
            return true;
        }

        public override string ToString() { return "Center: " + _center + ", Extents: " + _extents; }
    }

    /// <summary>A 2D rectangle from a position and size.</summary>
    public struct Rect
    {
        public float x, y, width, height;

        /// <summary>Creates a rectangle from its corner and size.</summary>
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    /// <summary>A plane given by a normal and a distance from the origin.</summary>
    public struct Plane
    {
        /// <summary>Unit normal of the plane.</summary>
        public Vector3 normal;
        /// <summary>Signed distance from the origin along the normal (Dot(normal, p) + distance = 0 on the plane).</summary>
        public float distance;
    }

    /// <summary>Geometry tests.</summary>
    public static class GeometryUtility
    {
        /// <summary>True when the box is inside or crosses every plane's positive side.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane p in planes)
            {
                float r = e.x * MathF.Abs(p.normal.x) + e.y * MathF.Abs(p.normal.y) + e.z * MathF.Abs(p.normal.z);
                if (Vector3.Dot(p.normal, c) + p.distance + r < 0f) return false;
            }
            return true;
        }
    }
}

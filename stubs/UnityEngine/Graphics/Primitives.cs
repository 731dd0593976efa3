// Stand-in for the Unity engine (not Unity's code): GameObject.CreatePrimitive's meshes, material and colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Builds primitive GameObjects with a shared mesh, a default material and a collider.</summary>
    internal static class PrimitiveFactory
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material _default;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = GetMesh(type);
            if (_default == null) _default = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = _default;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = GetMesh(type); break;
                // Unity gives both the cylinder and the capsule a CapsuleCollider, but this stub
                // gives each a BoxCollider of 1 by 2 by 1 instead. Contacts and raycasts near
                // their rounded surfaces therefore land on box faces rather than on curves.
                default: go.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f); break; // cylinder, capsule
            }
            return go;
        }

        private static Mesh GetMesh(PrimitiveType type)
        {
            if (Meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: b.Box(Vector3.one); break;
                case PrimitiveType.Plane: b.Grid(10f, 10); break;
                case PrimitiveType.Quad: b.Quad(new Vector3(-0.5f, -0.5f, 0f), Vector3.right, Vector3.up, Vector3.back); break;
                // The sphere (and likewise the capsule) is a lathe of 12 rings and 16 segments.
                // The loops in Lathe turn that into 13 * 17 = 221 vertices and 12 * 16 * 2 = 384
                // triangles, which is coarser than Unity's built-in sphere, so code that counts a
                // primitive's vertices or triangles sees other numbers than in Unity.
                case PrimitiveType.Sphere: b.Lathe(12, 16, t => 0.5f * MathF.Sin(t * MathF.PI), t => -0.5f * MathF.Cos(t * MathF.PI)); break;
                case PrimitiveType.Capsule: b.Lathe(12, 16, t => t < 0.25f ? 0.5f * MathF.Sin(t * 2f * MathF.PI) : t > 0.75f ? 0.5f * MathF.Sin((1f - t) * 2f * MathF.PI) : 0.5f,
                    t => t < 0.25f ? -0.5f - 0.5f * MathF.Cos(t * 2f * MathF.PI) : t > 0.75f ? 0.5f + 0.5f * MathF.Cos((1f - t) * 2f * MathF.PI) : (t - 0.5f) * 2f); break;
                default: b.Lathe(1, 16, t => 0.5f, t => t * 2f - 1f); b.Disc(1f, 16, Vector3.up); b.Disc(-1f, 16, Vector3.down); break;
            }
            m = b.ToMesh(type.ToString());
            Meshes[type] = m;
            return m;
        }

        /// <summary>Accumulates vertices and clockwise (Unity front-facing) triangles.</summary>
        private sealed class Builder
        {
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();

            /// <summary>A quad from corner o spanned by u and v, facing n.</summary>
            public void Quad(Vector3 o, Vector3 u, Vector3 v, Vector3 n)
            {
                int i = _v.Count;
                _v.Add(o); _v.Add(o + v); _v.Add(o + u + v); _v.Add(o + u);
                _uv.Add(new Vector2(0f, 0f)); _uv.Add(new Vector2(0f, 1f)); _uv.Add(new Vector2(1f, 1f)); _uv.Add(new Vector2(1f, 0f));
                Tri(i, i + 1, i + 2, n); Tri(i, i + 2, i + 3, n);
            }

            /// <summary>Adds a triangle, flipping it when its face normal points away from n.</summary>
            private void Tri(int a, int b, int c, Vector3 n)
            {
                if (Vector3.Dot(Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]), n) < 0f) (b, c) = (c, b);
                _t.Add(a); _t.Add(b); _t.Add(c);
            }

            public void Box(Vector3 s)
            {
                Vector3 h = s * 0.5f;
                Quad(new Vector3(-h.x, -h.y, h.z), Vector3.right * s.x, Vector3.up * s.y, Vector3.forward);
                Quad(new Vector3(-h.x, -h.y, -h.z), Vector3.right * s.x, Vector3.up * s.y, Vector3.back);
                Quad(new Vector3(h.x, -h.y, -h.z), Vector3.forward * s.z, Vector3.up * s.y, Vector3.right);
                Quad(new Vector3(-h.x, -h.y, -h.z), Vector3.forward * s.z, Vector3.up * s.y, Vector3.left);
                Quad(new Vector3(-h.x, h.y, -h.z), Vector3.right * s.x, Vector3.forward * s.z, Vector3.up);
                Quad(new Vector3(-h.x, -h.y, -h.z), Vector3.right * s.x, Vector3.forward * s.z, Vector3.down);
            }

            /// <summary>A size x size grid in XZ facing up, with cells x cells quads.</summary>
            public void Grid(float size, int cells)
            {
                int i0 = _v.Count;
                for (int z = 0; z <= cells; z++)
                    for (int x = 0; x <= cells; x++)
                    {
                        _v.Add(new Vector3(size * (x / (float)cells - 0.5f), 0f, size * (z / (float)cells - 0.5f)));
                        _uv.Add(new Vector2(1f - x / (float)cells, 1f - z / (float)cells));
                    }
                for (int z = 0; z < cells; z++)
                    for (int x = 0; x < cells; x++)
                    {
                        int a = i0 + z * (cells + 1) + x;
                        Tri(a, a + cells + 1, a + cells + 2, Vector3.up);
                        Tri(a, a + cells + 2, a + 1, Vector3.up);
                    }
            }

            /// <summary>A surface of revolution about Y: radius(t) and height(t) for t in [0,1].</summary>
            public void Lathe(int rings, int segments, Func<float, float> radius, Func<float, float> y)
            {
                int i0 = _v.Count;
                for (int r = 0; r <= rings; r++)
                {
                    float t = r / (float)rings, rad = radius(t), h = y(t);
                    for (int s = 0; s <= segments; s++)
                    {
                        float a = s / (float)segments * 2f * MathF.PI;
                        var p = new Vector3(MathF.Cos(a) * rad, h, MathF.Sin(a) * rad);
                        _v.Add(p);
                        _uv.Add(new Vector2(s / (float)segments, t));
                    }
                }
                for (int r = 0; r < rings; r++)
                    for (int s = 0; s < segments; s++)
                    {
                        int a = i0 + r * (segments + 1) + s, b = a + segments + 1;
                        Vector3 outward = _v[a] + _v[b + 1];
                        outward.y = 0f;
                        Tri(a, b, b + 1, outward);
                        Tri(a, b + 1, a + 1, outward);
                    }
            }

            /// <summary>A flat disc of radius 0.5 at height y facing n.</summary>
            public void Disc(float y, int segments, Vector3 n)
            {
                int c = _v.Count;
                _v.Add(new Vector3(0f, y, 0f)); _uv.Add(new Vector2(0.5f, 0.5f));
                for (int s = 0; s <= segments; s++)
                {
                    float a = s / (float)segments * 2f * MathF.PI;
                    _v.Add(new Vector3(MathF.Cos(a) * 0.5f, y, MathF.Sin(a) * 0.5f));
                    _uv.Add(new Vector2(0.5f + MathF.Cos(a) * 0.5f, 0.5f + MathF.Sin(a) * 0.5f));
                }
                for (int s = 0; s < segments; s++) Tri(c, c + 1 + s, c + 2 + s, n);
            }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(_v);
                m.SetUVs(0, _uv);
                m.SetTriangles(_t, 0);
                m.RecalculateNormals();
                return m;
            }
        }
    }
}

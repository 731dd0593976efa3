// Stand-in for the Unity engine (not Unity's code): Mesh data (vertices, sub-meshes, uv, normals, bounds) and CombineMeshes.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>Index buffer width.</summary>
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    /// <summary>One mesh and its matrix for Mesh.CombineMeshes.</summary>
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    /// <summary>Triangle mesh data held in memory.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };
        private Bounds _bounds;

        /// <summary>Bumped whenever vertices or indices change (read by MeshCollider).</summary>
        internal int version;

        /// <summary>Creates an empty mesh.</summary>
        public Mesh() { name = ""; }

        /// <summary>Copy of another mesh's data (for MeshFilter.mesh instances).</summary>
        internal Mesh(Mesh src)
        {
            name = src.name;
            _vertices = (Vector3[])src._vertices.Clone();
            _normals = (Vector3[])src._normals.Clone();
            _uv = (Vector2[])src._uv.Clone();
            _subMeshes = src._subMeshes.ConvertAll(s => (int[])s.Clone());
            _bounds = src._bounds;
            indexFormat = src.indexFormat;
        }

        /// <summary>Width of the index buffer (any size works here).</summary>
        public IndexFormat indexFormat { get; set; }
        /// <summary>Number of vertices.</summary>
        public int vertexCount => _vertices.Length;
        /// <summary>Local bounding box (set by RecalculateBounds and triangle assignment).</summary>
        public Bounds bounds => _bounds;

        /// <summary>Vertex positions (a copy).</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set { _vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); version++; }
        }

        /// <summary>First UV channel (a copy).</summary>
        public Vector2[] uv
        {
            get { return (Vector2[])_uv.Clone(); }
            set { _uv = value == null ? Array.Empty<Vector2>() : (Vector2[])value.Clone(); }
        }

        /// <summary>All sub-meshes' triangle indices; setting makes one sub-mesh and recalculates bounds.</summary>
        public int[] triangles
        {
            get { return AllIndices(); }
            set { _subMeshes = new List<int[]> { value == null ? Array.Empty<int>() : (int[])value.Clone() }; version++; RecalculateBounds(); }
        }

        /// <summary>Number of sub-meshes (resizing keeps existing ones).</summary>
        public int subMeshCount
        {
            get { return _subMeshes.Count; }
            set
            {
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>());
                version++;
            }
        }

        /// <summary>Sets the vertex positions from a list.</summary>
        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }

        /// <summary>Sets a UV channel from a list (only channel 0 is kept).</summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }

        /// <summary>Sets one sub-mesh's triangles and recalculates bounds.</summary>
        public void SetTriangles(int[] tris, int submesh) { SetTriangles(tris, submesh, true); }

        /// <summary>Sets one sub-mesh's triangles from a list and recalculates bounds.</summary>
        public void SetTriangles(List<int> tris, int submesh) { SetTriangles(tris.ToArray(), submesh, true); }

        private void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            // The indices are not checked against vertexCount here; Unity rejects triangles that
            // point past the last vertex.
            _subMeshes[submesh] = (int[])tris.Clone();
            version++;
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>One sub-mesh's triangle indices.</summary>
        internal int[] GetSubMesh(int i) { return _subMeshes[i]; }

        internal int[] AllIndices()
        {
            if (_subMeshes.Count == 1) return (int[])_subMeshes[0].Clone();
            var all = new List<int>();
            foreach (int[] s in _subMeshes) all.AddRange(s);
            return all.ToArray();
        }

        /// <summary>Direct access to positions without copying (stand-in internal).</summary>
        internal Vector3[] RawVertices => _vertices;

        /// <summary>Bounding box of the vertices.</summary>
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = default; return; }
            Vector3 min = _vertices[0], max = min;
            foreach (Vector3 v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            _bounds.SetMinMax(min, max);
        }

        /// <summary>Area-weighted smooth normals over shared vertices.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (int[] s in _subMeshes)
                for (int t = 0; t + 2 < s.Length; t += 3)
                {
                    int a = s[t], b = s[t + 1], c = s[t + 2];
                    Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>Merges meshes into this one (one sub-mesh, or one per instance), optionally transforming by each matrix.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData = false)
        {
            // hasLightmapData is ignored, and only positions, normals and the first UV channel are
            // carried over; Unity also combines colours, tangents and the other UV channels.
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            bool anyNormals = false, anyUv = false;
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                anyNormals |= m._normals.Length > 0;
                anyUv |= m._uv.Length > 0;
            }
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int baseIndex = verts.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 nmat = useMatrices ? ci.transform.inverse : Matrix4x4.identity;
                for (int i = 0; i < m._vertices.Length; i++)
                {
                    verts.Add(mat.MultiplyPoint3x4(m._vertices[i]));
                    if (anyNormals)
                    {
                        Vector3 nn = i < m._normals.Length ? m._normals[i] : Vector3.zero;
                        // Normals go through the inverse transpose.
                        norms.Add(new Vector3(
                            nmat.m00 * nn.x + nmat.m10 * nn.y + nmat.m20 * nn.z,
                            nmat.m01 * nn.x + nmat.m11 * nn.y + nmat.m21 * nn.z,
                            nmat.m02 * nn.x + nmat.m12 * nn.y + nmat.m22 * nn.z).normalized);
                    }
                    if (anyUv) uvs.Add(i < m._uv.Length ? m._uv[i] : Vector2.zero);
                }
                int[] src = m._subMeshes[0];
                var idx = new int[src.Length];
                for (int i = 0; i < src.Length; i++) idx[i] = src[i] + baseIndex;
                if (mergeSubMeshes) merged.AddRange(idx); else subs.Add(idx);
            }
            _vertices = verts.ToArray();
            _normals = norms.ToArray();
            _uv = uvs.ToArray();
            _subMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : subs.Count > 0 ? subs : new List<int[]> { Array.Empty<int>() };
            version++;
            RecalculateBounds();
        }
    }
}

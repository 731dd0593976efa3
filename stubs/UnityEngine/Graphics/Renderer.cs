// Stand-in for the Unity engine (not Unity's code): Renderer, MeshFilter, MeshRenderer and MaterialPropertyBlock (hold settings; nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>Whether a renderer casts shadows.</summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
    /// <summary>Whether a renderer uses light probes.</summary>
    public enum LightProbeUsage { Off = 0 }
    /// <summary>Whether a renderer uses reflection probes.</summary>
    public enum ReflectionProbeUsage { Off = 0 }
}

namespace UnityEngine
{
    /// <summary>Holds a renderer's materials and settings; draws nothing.</summary>
    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        [NonSerialized] private HashSet<Material> _instances;
        private MaterialPropertyBlock _block;

        /// <summary>Whether the renderer would draw.</summary>
        public bool enabled { get; set; } = true;
        /// <summary>Shadow casting setting.</summary>
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>Whether shadows are received.</summary>
        public bool receiveShadows { get; set; } = true;
        /// <summary>Light probe setting.</summary>
        public LightProbeUsage lightProbeUsage { get; set; }
        /// <summary>Reflection probe setting.</summary>
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }

        /// <summary>The first material, shared with other renderers.</summary>
        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { SetMaterial(value, false); }
        }

        /// <summary>All materials, shared with other renderers (a copy of the array).</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        }

        /// <summary>The first material; reading copies a shared material once so that edits stay on this renderer.</summary>
        public Material material
        {
            get { return _materials.Length > 0 ? Own(0) : null; }
            set { SetMaterial(value, true); }
        }

        /// <summary>All materials, each copied once on read as with material.</summary>
        public Material[] materials
        {
            get { for (int i = 0; i < _materials.Length; i++) Own(i); return (Material[])_materials.Clone(); }
            set { sharedMaterials = value; foreach (Material m in _materials) MarkOwned(m); }
        }

        private void SetMaterial(Material m, bool owned)
        {
            if (_materials.Length == 0) _materials = new Material[1];
            _materials[0] = m;
            if (owned) MarkOwned(m);
        }

        private void MarkOwned(Material m) { if (m != null) (_instances ??= new HashSet<Material>()).Add(m); }

        private Material Own(int i)
        {
            Material m = _materials[i];
            if (m != null && (_instances == null || !_instances.Contains(m)))
            {
                _materials[i] = m = new Material(m) { name = m.name + " (Instance)" };
                MarkOwned(m);
            }
            return m;
        }

        /// <summary>Stores per-renderer property overrides (copied).</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = properties == null ? null : new MaterialPropertyBlock(properties);
        }

        /// <summary>World-space bounding box of the mesh on this object (a point at the position when there is none).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return TransformBounds(mesh.bounds, transform.localToWorldMatrix);
            }
        }

        /// <summary>World AABB of a local box under a matrix.</summary>
        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 ex = new Vector3(
                MathF.Abs(m.m00) * e.x + MathF.Abs(m.m01) * e.y + MathF.Abs(m.m02) * e.z,
                MathF.Abs(m.m10) * e.x + MathF.Abs(m.m11) * e.y + MathF.Abs(m.m12) * e.z,
                MathF.Abs(m.m20) * e.x + MathF.Abs(m.m21) * e.y + MathF.Abs(m.m22) * e.z);
            return new Bounds(c, ex * 2f);
        }
    }

    /// <summary>Renders the MeshFilter's mesh (holds settings only).</summary>
    public class MeshRenderer : Renderer { }

    /// <summary>Holds the mesh of a GameObject.</summary>
    public class MeshFilter : Component
    {
        private Mesh _mesh;
        [NonSerialized] private bool _instance;

        /// <summary>The mesh, possibly shared with other objects.</summary>
        public Mesh sharedMesh { get { return _mesh; } set { _mesh = value; _instance = false; } }

        /// <summary>This object's own mesh: a shared mesh is copied on first read.</summary>
        public Mesh mesh
        {
            get
            {
                if (!_instance && _mesh != null)
                {
                    _mesh = new Mesh(_mesh) { name = _mesh.name + " Instance" };
                    _instance = true;
                }
                return _mesh;
            }
            set { _mesh = value; _instance = true; }
        }
    }

    /// <summary>Per-renderer material property overrides.</summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _values;

        /// <summary>Creates an empty block.</summary>
        public MaterialPropertyBlock() { _values = new Dictionary<string, object>(); }

        internal MaterialPropertyBlock(MaterialPropertyBlock o) { _values = new Dictionary<string, object>(o._values); }

        /// <summary>Sets a colour override.</summary>
        public void SetColor(string name, Color value) { _values[name] = value; }
        /// <summary>Sets a texture override.</summary>
        public void SetTexture(string name, Texture value) { _values[name] = value; }
    }
}

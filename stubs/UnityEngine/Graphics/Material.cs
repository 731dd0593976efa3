// Stand-in for the Unity engine (not Unity's code): Shader and Material holding named properties.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>Standard render queue values.</summary>
    public enum RenderQueue { Geometry = 2000 }
}

namespace UnityEngine
{
    /// <summary>A shader known only by name (no shader code exists here).</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Cache = new Dictionary<string, Shader>();

        private Shader(string name) { this.name = name; }

        /// <summary>The shader of that name (one object per name); null only for an empty name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (Cache)
            {
                // Any non-empty name gets a shader, created on first request and kept in the
                // cache; Unity's Shader.Find returns null when no shader of that name is
                // available.
                if (!Cache.TryGetValue(name, out Shader s) || s == null) Cache[name] = s = new Shader(name);
                return s;
            }
        }

        /// <summary>URP shaders name their main colour/texture _BaseColor/_BaseMap; others _Color/_MainTex.</summary>
        internal bool IsUrp => name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal);
    }

    /// <summary>A shader plus named property values and keywords.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        /// <summary>
        /// A value below zero reads as the Geometry queue (2000) whatever the shader is; in Unity
        /// it reads as the shader's own queue.
        /// </summary>
        private int _renderQueue = -1;

        /// <summary>Creates a material using a shader (main colours default to white).</summary>
        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            _colors["_Color"] = Color.white;
            _colors["_BaseColor"] = Color.white;
        }

        /// <summary>Copies another material's shader, properties and keywords.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _textures = new Dictionary<string, Texture>(source._textures);
            _keywords = new HashSet<string>(source._keywords);
            _renderQueue = source._renderQueue;
            enableInstancing = source.enableInstancing;
        }

        /// <summary>The shader.</summary>
        public Shader shader { get; set; }
        /// <summary>Whether GPU instancing is on.</summary>
        public bool enableInstancing { get; set; }
        /// <summary>Render queue (the shader's Geometry queue unless set).</summary>
        public int renderQueue { get { return _renderQueue >= 0 ? _renderQueue : (int)Rendering.RenderQueue.Geometry; } set { _renderQueue = value; } }

        private string MainColor => shader != null && shader.IsUrp ? "_BaseColor" : "_Color";
        private string MainTex => shader != null && shader.IsUrp ? "_BaseMap" : "_MainTex";

        /// <summary>Main colour (_BaseColor for URP shaders, else _Color).</summary>
        public Color color { get { return GetColor(MainColor); } set { SetColor(MainColor, value); } }
        /// <summary>Main texture (_BaseMap for URP shaders, else _MainTex).</summary>
        public Texture mainTexture { get { return GetTexture(MainTex); } set { SetTexture(MainTex, value); } }

        /// <summary>True: the stand-in shaders accept every property name.</summary>
        public bool HasProperty(string name) { return !string.IsNullOrEmpty(name); }

        public void SetColor(string name, Color value) { _colors[name] = value; }
        /// <summary>A colour property (black when never set).</summary>
        public Color GetColor(string name) { return _colors.TryGetValue(name, out Color c) ? c : Color.clear; }
        public void SetFloat(string name, float value) { _floats[name] = value; }
        /// <summary>A float property (0 when never set).</summary>
        public float GetFloat(string name) { return _floats.TryGetValue(name, out float f) ? f : 0f; }
        public void SetTexture(string name, Texture value) { _textures[name] = value; }
        /// <summary>A texture property (null when never set).</summary>
        public Texture GetTexture(string name) { return _textures.TryGetValue(name, out Texture t) ? t : null; }

        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return _keywords.Contains(keyword); }
    }
}

// Stand-in for the Unity engine (not Unity's code): Camera and Light hold their settings; nothing is drawn.
namespace UnityEngine
{
    /// <summary>What a camera clears its target to.</summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>Kinds of light.</summary>
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    /// <summary>Holds a camera's settings; Render draws nothing.</summary>
    public class Camera : Behaviour
    {
        private float[] _layerCullDistances = new float[32];

        /// <summary>The first enabled camera tagged "MainCamera", else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (!c.isActiveAndEnabled)
                        continue;
                    if (c.gameObject.tag == "MainCamera")
                        return c;
                    if (ReferenceEquals(first, null))
                        first = c;
                }
                return first;
            }
        }

        /// <summary>Orthographic instead of perspective projection.</summary>
        public bool orthographic { get; set; }
        /// <summary>Half the view height in world units (orthographic).</summary>
        public float orthographicSize { get; set; } = 5f;
        /// <summary>Vertical field of view in degrees (perspective).</summary>
        public float fieldOfView { get; set; } = 60f;
        /// <summary>Near clip distance.</summary>
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>Far clip distance.</summary>
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>Render order among cameras.</summary>
        public float depth { get; set; }
        /// <summary>How the target is cleared.</summary>
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        /// <summary>Clear colour for SolidColor.</summary>
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        /// <summary>Layers the camera sees.</summary>
        public int cullingMask { get; set; } = -1;
        /// <summary>Render target, or null for the screen.</summary>
        public RenderTexture targetTexture { get; set; }
        /// <summary>HDR rendering flag.</summary>
        public bool allowHDR { get; set; } = true;
        /// <summary>MSAA flag.</summary>
        public bool allowMSAA { get; set; } = true;
        /// <summary>Per-layer cull distances (32 entries; copied in and out).</summary>
        public float[] layerCullDistances
        {
            get { return (float[])_layerCullDistances.Clone(); }
            set { _layerCullDistances = (float[])value.Clone(); }
        }

        /// <summary>Renders once; draws nothing here.</summary>
        public void Render() { }
    }

    /// <summary>Holds a light's settings.</summary>
    public class Light : Behaviour
    {
        /// <summary>Kind of light.</summary>
        public LightType type { get; set; } = LightType.Point;
        /// <summary>Light colour.</summary>
        public Color color { get; set; } = Color.white;
        /// <summary>Brightness.</summary>
        public float intensity { get; set; } = 1f;
    }
}

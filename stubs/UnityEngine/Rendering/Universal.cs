// Stand-in for the Unity engine (not Unity's code): the URP per-camera data.
namespace UnityEngine.Rendering.Universal
{
    /// <summary>Base cameras render on their own; overlay cameras stack on a base.</summary>
    public enum CameraRenderType { Base, Overlay }

    /// <summary>URP settings of one camera (held only).</summary>
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        /// <summary>Base or overlay.</summary>
        public CameraRenderType renderType { get; set; }
        /// <summary>Post-processing on.</summary>
        public bool renderPostProcessing { get; set; }
        /// <summary>Shadows on.</summary>
        public bool renderShadows { get; set; } = true;
        /// <summary>Depth texture wanted.</summary>
        public bool requiresDepthTexture { get; set; }
        /// <summary>Colour texture wanted.</summary>
        public bool requiresColorTexture { get; set; }
    }
}

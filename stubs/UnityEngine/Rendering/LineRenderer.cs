// Stand-in for the Unity engine (not Unity's code): LineRenderer holds its points and style; nothing is drawn.
using System;

namespace UnityEngine
{
    /// <summary>How a texture is laid along a line.</summary>
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    /// <summary>Holds a polyline's points and style.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();

        /// <summary>Number of points; resizing keeps the existing ones.</summary>
        public int positionCount
        {
            get { return _positions.Length; }
            set { Array.Resize(ref _positions, value); }
        }
        /// <summary>Points are in world space rather than local space.</summary>
        public bool useWorldSpace { get; set; } = true;
        /// <summary>Connects the last point to the first.</summary>
        public bool loop { get; set; }
        /// <summary>Width factor.</summary>
        public float widthMultiplier { get; set; } = 1f;
        /// <summary>Extra vertices at each corner.</summary>
        public int numCornerVertices { get; set; }
        /// <summary>Extra vertices at each end.</summary>
        public int numCapVertices { get; set; }
        /// <summary>How the texture is laid along the line.</summary>
        public LineTextureMode textureMode { get; set; }
        /// <summary>Colour at the start.</summary>
        public Color startColor { get; set; } = Color.white;
        /// <summary>Colour at the end.</summary>
        public Color endColor { get; set; } = Color.white;

        /// <summary>Sets one point.</summary>
        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }

        /// <summary>Reads one point.</summary>
        public Vector3 GetPosition(int index) { return _positions[index]; }

        /// <summary>Copies the first positionCount points from the array.</summary>
        public void SetPositions(Vector3[] positions) { Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length)); }
    }
}

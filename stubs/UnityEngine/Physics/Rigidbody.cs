// Stand-in for the Unity engine (not Unity's code): Rigidbody integrating forces, gravity and damping each fixed step (no collision response).
using System;

namespace UnityEngine
{
    /// <summary>How AddForce applies its vector.</summary>
    public enum ForceMode { Force = 0 }
    /// <summary>Axes a rigidbody may not move or turn along.</summary>
    [Flags]
    public enum RigidbodyConstraints { FreezeRotationX = 16, FreezeRotationZ = 64 }
    /// <summary>Rendering interpolation of a rigidbody's pose.</summary>
    public enum RigidbodyInterpolation { Interpolate = 1 }
    /// <summary>Collision detection method.</summary>
    public enum CollisionDetectionMode { ContinuousDynamic = 2 }

    /// <summary>A body moved by velocity, forces and gravity at each fixed step.</summary>
    public class Rigidbody : Component
    {
        [NonSerialized] private Vector3 _acceleration;
        [NonSerialized] private bool _hasMovePosition, _hasMoveRotation;
        [NonSerialized] private Vector3 _movePosition;
        [NonSerialized] private Quaternion _moveRotation;

        /// <summary>Registers the body with the physics world.</summary>
        public Rigidbody() { PhysicsWorld.Register(this); }

        /// <summary>Mass in kilograms.</summary>
        public float mass { get; set; } = 1f;
        /// <summary>Velocity in world units per second.</summary>
        public Vector3 linearVelocity { get; set; }
        /// <summary>Linear damping per second.</summary>
        public float linearDamping { get; set; }
        /// <summary>Angular damping per second (no rotation is simulated).</summary>
        public float angularDamping { get; set; } = 0.05f;
        /// <summary>Whether gravity accelerates the body.</summary>
        public bool useGravity { get; set; } = true;
        /// <summary>Pose interpolation setting.</summary>
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>Collision detection setting.</summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>Frozen axes (rotation is only changed by MoveRotation here).</summary>
        public RigidbodyConstraints constraints { get; set; }

        /// <summary>World position (the transform's).</summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        /// <summary>World rotation (the transform's).</summary>
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        /// <summary>Adds a continuous force (mass-scaled) for the next fixed step.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { _acceleration += force / mass; }

        /// <summary>Moves the body to a position at the next fixed step.</summary>
        public void MovePosition(Vector3 position) { _movePosition = position; _hasMovePosition = true; }
        /// <summary>Turns the body to a rotation at the next fixed step.</summary>
        public void MoveRotation(Quaternion rot) { _moveRotation = rot; _hasMoveRotation = true; }

        /// <summary>One step: pending moves, then gravity, forces and damping into velocity, then position.</summary>
        internal void Integrate(float dt)
        {
            Transform t = transform;
            if (_hasMovePosition) t.position = _movePosition;
            if (_hasMoveRotation) t.rotation = _moveRotation;
            Vector3 v = linearVelocity + _acceleration * dt;
            if (useGravity) v += Physics.gravity * dt;
            v *= Mathf.Clamp01(1f - linearDamping * dt);
            linearVelocity = v;
            if (v.sqrMagnitude > 0f) t.position += v * dt;
            _acceleration = Vector3.zero;
            _hasMovePosition = _hasMoveRotation = false;
        }
    }
}

// Stand-in for the Unity engine (not Unity's code): Transform hierarchy and local/world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation, scale and parent/children of a GameObject.</summary>
    public class Transform : Component, IEnumerable
    {
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal List<Transform> children = new List<Transform>();

        /// <summary>Set true whenever the transform changes.</summary>
        public bool hasChanged { get; set; }

        /// <summary>Position relative to the parent.</summary>
        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; hasChanged = true; } }
        /// <summary>Rotation relative to the parent.</summary>
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value; hasChanged = true; } }
        /// <summary>Scale relative to the parent.</summary>
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; hasChanged = true; } }
        /// <summary>World position.</summary>
        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }
        /// <summary>World rotation.</summary>
        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }
        /// <summary>World rotation as Euler angles in degrees.</summary>
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        /// <summary>Local rotation as Euler angles in degrees.</summary>
        public Vector3 localEulerAngles { get { return _localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        /// <summary>Approximate world scale.</summary>
        public Vector3 lossyScale { get { return _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale); } }
        /// <summary>World blue axis.</summary>
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        /// <summary>World red axis.</summary>
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        /// <summary>World green axis.</summary>
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }

        /// <summary>Local-to-world matrix.</summary>
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent == null ? m : _parent.localToWorldMatrix * m;
            }
        }
        /// <summary>World-to-local matrix.</summary>
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        /// <summary>Parent transform (setting keeps the world pose).</summary>
        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        /// <summary>Topmost transform of the hierarchy.</summary>
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        /// <summary>Number of direct children.</summary>
        public int childCount { get { return children.Count; } }
        /// <summary>Direct child by sibling index.</summary>
        public Transform GetChild(int index) { return children[index]; }
        /// <summary>Sets the parent keeping the world pose.</summary>
        public void SetParent(Transform p) { SetParent(p, true); }
        /// <summary>Sets the parent; worldPositionStays keeps the world pose, otherwise the local one.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            Attach(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            hasChanged = true;
            gameObject.HierarchyActiveChanged(was);
        }

        internal void Attach(Transform p)
        {
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
        }

        internal void CopyLocal(Transform o)
        {
            _localPosition = o._localPosition;
            _localRotation = o._localRotation;
            _localScale = o._localScale;
        }

        /// <summary>Direct child by name, or a descendant by "a/b" path (inactive ones too).</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children)
                    if (c.gameObject.name == part && !c.destroyed) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        /// <summary>True when this is p or a descendant of p.</summary>
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        /// <summary>Index among the parent's children.</summary>
        public int GetSiblingIndex() { return _parent == null ? 0 : _parent.children.IndexOf(this); }
        /// <summary>Moves to the given index among the parent's children.</summary>
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            var list = _parent.children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
        /// <summary>Moves to the first sibling place.</summary>
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        /// <summary>Moves to the last sibling place.</summary>
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        /// <summary>Local point to world space.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 w = _localRotation * Vector3.Scale(_localScale, p) + _localPosition;
            return _parent == null ? w : _parent.TransformPoint(w);
        }
        /// <summary>World point to local space.</summary>
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(_localRotation) * ((_parent == null ? p : _parent.InverseTransformPoint(p)) - _localPosition);
            return new Vector3(l.x / _localScale.x, l.y / _localScale.y, l.z / _localScale.z);
        }
        /// <summary>Local direction to world space (rotation only).</summary>
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        /// <summary>World direction to local space (rotation only).</summary>
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        /// <summary>Local vector to world space (rotation and scale).</summary>
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 w = _localRotation * Vector3.Scale(_localScale, v);
            return _parent == null ? w : _parent.TransformVector(w);
        }

        /// <summary>Rotates by Euler angles in local or world space.</summary>
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = _localRotation * q;
            else rotation = q * rotation;
        }
        /// <summary>Rotates by Euler angles in local or world space.</summary>
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) { Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo); }
        /// <summary>Rotates by angle degrees about an axis in local or world space.</summary>
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            Vector3 worldAxis = relativeTo == Space.Self ? TransformDirection(axis) : axis;
            rotation = Quaternion.AngleAxis(angle, worldAxis) * rotation;
        }
        /// <summary>Rotates about a world point and axis.</summary>
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        /// <summary>Turns the forward axis toward a world position.</summary>
        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
        /// <summary>Turns the forward axis toward a world position with the given up hint.</summary>
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        /// <summary>Turns the forward axis toward a target.</summary>
        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }
        /// <summary>Turns the forward axis toward a target with the given up hint.</summary>
        public void LookAt(Transform target, Vector3 worldUp) { LookAt(target.position, worldUp); }
        /// <summary>Moves by a vector in local (default) or world space.</summary>
        public void Translate(Vector3 translation, Space relativeTo = Space.Self)
        {
            position += relativeTo == Space.Self ? TransformDirection(translation) : translation;
        }
        /// <summary>Sets world position and rotation.</summary>
        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        /// <summary>Enumerates the direct children.</summary>
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
    }

    /// <summary>Coordinate space of Transform operations.</summary>
    public enum Space { World, Self }
}

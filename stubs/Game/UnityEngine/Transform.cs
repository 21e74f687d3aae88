// Stand-in for UnityEngine.Transform: parent and children, paths, and world position and rotation
// from the parent chain (no scale).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
            set => _localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => _children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => _children[index];

        /// <summary>A path of direct-child names separated by '/', inactive children included.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                for (int i = 0; i < t._children.Count && next == null; i++)
                    if (t._children[i].name == part) next = t._children[i];
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>True for the parent itself too, as in Unity.</summary>
        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (Transform t = this; t != null; t = t._parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Vector3 InverseTransformPoint(Vector3 world) => Quaternion.Inverse(rotation) * (world - position);

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            GameObject go = gameObject;
            if (_parent == null) go.Scene?.Roots.Remove(go);
            else _parent._children.Remove(this);
            _parent = parent;
            if (parent == null) go.Scene?.Roots.Add(go);
            else
            {
                parent._children.Add(this);
                go.Scene = parent.root.gameObject.Scene;
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        internal void DetachFromParent()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent = null;
        }
    }
}

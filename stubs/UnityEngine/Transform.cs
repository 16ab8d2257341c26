// Stands in for Unity's Transform (UnityEngine): a parent/child hierarchy with local poses and world poses
// derived from them.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => Children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(_parent, newParent)) return;
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (worldPositionStays)
            {
                this.rotation = rotation;
                this.position = position;
                Vector3 parentScale = _parent == null ? Vector3.one : _parent.lossyScale;
                localScale = new Vector3(Divide(scale.x, parentScale.x), Divide(scale.y, parentScale.y), Divide(scale.z, parentScale.z));
            }
            if (wasActive != gameObject.activeInHierarchy) HierarchyActiveChanged();
        }

        static float Divide(float a, float b) => b == 0f ? a : a / b;

        /// <summary>Puts another transform in this one's place (AddComponent of a RectTransform replaces the Transform).</summary>
        internal void HandOver(Transform to)
        {
            to.localPosition = localPosition;
            to.localRotation = localRotation;
            to.localScale = localScale;
            to._parent = _parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = to;
            foreach (Transform child in Children) child._parent = to;
            to.Children.AddRange(Children);
            Children.Clear();
            _parent = null;
            _destroyed = true;
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.Children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == other) return true;
            return false;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// The stub multiplies scales along the parent chain axis by axis, which leaves out the
        /// skew that a rotated parent with non-uniform scale adds; Unity's lossyScale approximates
        /// that case from the full world matrix.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        internal void HierarchyActiveChanged()
        {
            var stack = new List<Transform> { this };
            var order = new List<GameObject>();
            while (stack.Count > 0)
            {
                Transform t = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                order.Add(t.gameObject);
                for (int i = t.Children.Count - 1; i >= 0; i--) stack.Add(t.Children[i]);
            }
            foreach (GameObject go in order) PlayerLoop.ActiveChanged(go);
        }
    }
}

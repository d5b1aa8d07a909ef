// Stand-in for UnityEngine.Transform and RectTransform: the scene hierarchy with local and world
// position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> m_Children = new List<Transform>();
        Transform m_Parent;

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_Parent;

        public Transform GetChild(int index) => m_Children[index];
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        // A child by name, or by a path of names separated by '/'.
        public Transform Find(string path)
        {
            var current = this;
            foreach (var name in path.Split('/'))
            {
                current = current.m_Children.Find(c => c.name == name);
                if (current == null)
                    return null;
            }
            return current;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent)
                return;
            var position = this.position;
            var rotation = this.rotation;
            var wasActive = gameObject.activeInHierarchy;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            // Only world position and rotation are restored here, and localScale is left as it
            // was; Unity also adjusts the scale to keep the world scale.
            if (worldPositionStays)
                SetPositionAndRotation(position, rotation);
            var active = gameObject.activeInHierarchy;
            if (active && !wasActive)
                gameObject.Activate();
            else if (!active && wasActive)
                gameObject.Deactivate();
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? localRotation : m_Parent.rotation * localRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        internal virtual void CopyLocalTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
        }

        // Unity turns a Transform into a RectTransform when a component that needs one is added.
        internal void BecomeA(Type type)
        {
            if (type.IsInstanceOfType(this))
                return;
            var replacement = (Transform)Activator.CreateInstance(type);
            replacement.gameObject = gameObject;
            CopyLocalTo(replacement);
            replacement.m_Parent = m_Parent;
            if (m_Parent != null)
                m_Parent.m_Children[m_Parent.m_Children.IndexOf(this)] = replacement;
            foreach (var child in m_Children)
                child.m_Parent = replacement;
            replacement.m_Children.AddRange(m_Children);
            gameObject.ReplaceTransform(replacement);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        internal override void CopyLocalTo(Transform other)
        {
            base.CopyLocalTo(other);
            if (other is RectTransform rect)
            {
                rect.sizeDelta = sizeDelta;
                rect.pivot = pivot;
            }
        }
    }
}

/*
 * Stand-in for UnityEngine's Transform and RectTransform, written from the mod's calls. A Transform
 * keeps its local pose, its parent and its children; the world pose is worked out through the
 * parents' matrices. A RectTransform keeps the anchors, pivot, anchored position and size delta and
 * works out its rect and local position from its parent's rect as the UI layout does.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each world pose is worked out on every read by multiplying the local TRS matrices up the
    /// parent chain, so nothing is cached and a parent's change shows at once in all its children.
    /// Reparenting also wakes or sleeps the object when its active state in the hierarchy changes.
    /// </summary>
    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) { return m_children[index]; }

        // A child by name, or by a path of names joined with '/'.
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.m_children.Find(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (!was && gameObject.activeInHierarchy) gameObject.Wake();
            else if (was && !gameObject.activeInHierarchy) gameObject.Sleep();
        }

        public void SetAsLastSibling()
        {
            // A transform with no parent keeps its place here, where Unity would move the root
            // object to the end of its scene.
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        private float m_z;

        public enum Axis { Horizontal, Vertical }

        // The parent's size, or the screen's for a rect at the top.
        private Vector2 ParentSize => m_parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);

        // The point in the parent's rect that the anchored position is measured from.
        private Vector2 AnchorPoint
        {
            get
            {
                if (!(m_parent is RectTransform p)) return Vector2.zero;
                Rect pr = p.rect;
                return pr.position + Vector2.Scale(pr.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 at = AnchorPoint + anchoredPosition; return new Vector3(at.x, at.y, m_z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint; m_z = value.z; }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parent = ParentSize, d = sizeDelta;
            int i = (int)axis;
            float span = (anchorMax - anchorMin)[i] * parent[i];
            d[i] = size - span;
            sizeDelta = d;
        }

        // The rect's four corners in world space, from the lower left going clockwise.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}

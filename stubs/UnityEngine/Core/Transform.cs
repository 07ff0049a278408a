// Stand-in for UnityEngine (core module): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        protected internal Transform() { }

        internal virtual Vector3 GetLocalPos() => m_localPosition;
        internal virtual void SetLocalPos(Vector3 v) => m_localPosition = v;
        internal virtual void CopyFrom(Transform src) { m_localPosition = src.m_localPosition; m_localRotation = src.m_localRotation; m_localScale = src.m_localScale; }

        // ---- local / world values ----
        public Vector3 localPosition { get => GetLocalPos(); set => SetLocalPos(value); }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Norm(value); }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_parent is null ? GetLocalPos() : m_parent.TransformPoint(GetLocalPos());
            set => SetLocalPos(m_parent is null ? value : m_parent.InverseTransformPoint(value));
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = Norm(m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Parent scales are multiplied axis by axis and parent rotation is ignored, so under a
        /// rotated, non-uniformly scaled parent this can differ from Unity, whose lossy scale comes
        /// from the world matrix.
        /// </summary>
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        static Quaternion Norm(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m > 1e-6f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { SetLocalPos(localPosition); this.localRotation = localRotation; }

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(GetLocalPos(), m_localRotation, m_localScale); return m_parent is null ? m : m_parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        // ---- space conversion (exact through the TRS chain) ----
        public Vector3 TransformPoint(Vector3 p)
        {
            var v = GetLocalPos() + m_localRotation * Vector3.Scale(m_localScale, p);
            return m_parent is null ? v : m_parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent is not null) p = m_parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(m_localRotation) * (p - GetLocalPos()), m_localScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v)
        {
            var r = m_localRotation * Vector3.Scale(m_localScale, v);
            return m_parent is null ? r : m_parent.TransformVector(r);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (m_parent is not null) v = m_parent.InverseTransformVector(v);
            return Div(Quaternion.Inverse(m_localRotation) * v, m_localScale);
        }
        static Vector3 Div(Vector3 v, Vector3 s) => new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) => RotateBy(Quaternion.Euler(eulers), relativeTo);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => RotateBy(Quaternion.AngleAxis(angle, axis), relativeTo);
        void RotateBy(Quaternion q, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_localRotation * q;
            else rotation = q * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent)) return;
            if (p is not null && (p.m_dead || p == this || p.IsChildOf(this))) return;
            Vector3 wp = default; Quaternion wr = default; Vector3 ws = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            var go = m_gameObject;
            bool wasLive = go.Live;
            bool willLive = go.m_activeSelf && (p is null ? go.IsInScene : p.m_gameObject.Live);
            if (wasLive && !willLive) Host.Deactivate(go);
            var old = m_parent;
            old?.RemoveChild(this);
            m_parent = p;
            if (p is not null) { p.m_children.Add(this); if (p.m_gameObject.m_scene != go.m_scene) go.SetSceneRecursive(p.m_gameObject.m_scene); }
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                m_localScale = Div(ws, p is null ? Vector3.one : p.lossyScale);
            }
            // Only OnTransformChildrenChanged on the old and new parents is sent here; unlike
            // Unity, no OnTransformParentChanged message reaches the moved object or its children.
            old?.ChildrenChanged(); p?.ChildrenChanged();
            if (!wasLive && go.Live) Host.Activate(go);
        }
        internal void SetParentRaw(Transform p) { m_parent = p; p.m_children.Add(this); }
        internal void RemoveChild(Transform c) => m_children.Remove(c);
        void ChildrenChanged() { if (m_gameObject.Live) foreach (var c in m_gameObject.m_components.ToArray()) if (c is Behaviour) Host.Send(c, "OnTransformChildrenChanged"); }

        public Transform root { get { var t = this; while (t.m_parent is not null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_children.Count) throw new UnityException("Transform child out of bounds");
            return m_children[index];
        }
        public Transform Find(string n)
        {
            if (n == null) return null;
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform hit = null;
                foreach (var c in t.m_children) if (c.m_gameObject.name == part) { hit = c; break; }
                if (hit is null) return null;
                t = hit;
            }
            return t;
        }
        public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t.m_parent) if (t == parent) return true; return false; }
        public int GetSiblingIndex() => m_parent is null ? Math.Max(0, m_gameObject.scene.Roots().IndexOf(m_gameObject)) : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root object keeps its place in the scene, unlike Unity, where this also reorders
            // root objects within their scene.
            if (m_parent is null) return;
            var l = m_parent.m_children; l.Remove(this);
            l.Insert(Math.Clamp(index, 0, l.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        /// Replaces this Transform by a RectTransform keeping its place (AddComponent<RectTransform>()).
        internal RectTransform ReplaceWithRect()
        {
            var go = m_gameObject;
            var rt = new RectTransform { m_gameObject = go };
            rt.m_localPosition = m_localPosition; rt.m_localRotation = m_localRotation; rt.m_localScale = m_localScale;
            rt.m_parent = m_parent;
            if (m_parent is not null) m_parent.m_children[m_parent.m_children.IndexOf(this)] = rt;
            rt.SetLocalPos(m_localPosition);
            rt.m_children.AddRange(m_children);
            foreach (var c in m_children) c.m_parent = rt;
            m_children.Clear();
            go.m_components[go.m_components.IndexOf(this)] = rt;
            go.m_transform = rt;
            rt.m_awoken = true;
            MarkDead();
            return rt;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_anchoredPosition, m_sizeDelta = new Vector2(100f, 100f), m_pivot = new Vector2(0.5f, 0.5f);

        public RectTransform() { }

        internal override void CopyFrom(Transform src)
        {
            base.CopyFrom(src);
            if (src is RectTransform r) { m_anchorMin = r.m_anchorMin; m_anchorMax = r.m_anchorMax; m_anchoredPosition = r.m_anchoredPosition; m_sizeDelta = r.m_sizeDelta; m_pivot = r.m_pivot; }
        }

        Vector2 ParentSize => m_parent is RectTransform p ? p.rect.size : Vector2.zero;
        // Where anchoredPosition is measured from, in the parent's local space.
        Vector2 AnchorRef()
        {
            if (m_parent is not RectTransform p) return Vector2.zero;
            var pr = p.rect;
            return new Vector2(pr.x + pr.width * Mathf.Lerp(m_anchorMin.x, m_anchorMax.x, m_pivot.x),
                               pr.y + pr.height * Mathf.Lerp(m_anchorMin.y, m_anchorMax.y, m_pivot.y));
        }
        internal override Vector3 GetLocalPos() { var a = AnchorRef(); return new Vector3(m_anchoredPosition.x + a.x, m_anchoredPosition.y + a.y, m_localPosition.z); }
        internal override void SetLocalPos(Vector3 v) { var a = AnchorRef(); m_anchoredPosition = new Vector2(v.x - a.x, v.y - a.y); m_localPosition = v; }

        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_anchoredPosition.x, m_anchoredPosition.y, m_localPosition.z);
            set { m_anchoredPosition = new Vector2(value.x, value.y); m_localPosition.z = value.z; }
        }
        public Vector2 anchorMin { get => m_anchorMin; set => Resize(() => m_anchorMin = value); }
        public Vector2 anchorMax { get => m_anchorMax; set => Resize(() => m_anchorMax = value); }
        public Vector2 sizeDelta { get => m_sizeDelta; set => Resize(() => m_sizeDelta = value); }
        public Vector2 pivot { get => m_pivot; set => Resize(() => m_pivot = value); }
        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                var d = value - offsetMin;
                Resize(() => { m_sizeDelta -= d; m_anchoredPosition += Vector2.Scale(d, Vector2.one - m_pivot); });
            }
        }
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                var d = value - offsetMax;
                Resize(() => { m_sizeDelta += d; m_anchoredPosition += Vector2.Scale(d, m_pivot); });
            }
        }
        public Rect rect
        {
            get
            {
                var ps = ParentSize;
                var size = new Vector2(m_sizeDelta.x + ps.x * (m_anchorMax.x - m_anchorMin.x), m_sizeDelta.y + ps.y * (m_anchorMax.y - m_anchorMin.y));
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis; var ps = ParentSize;
            var sd = m_sizeDelta; sd[i] = size - ps[i] * (m_anchorMax[i] - m_anchorMin[i]);
            sizeDelta = sd;
        }
        /// <summary>
        /// A null array or one shorter than four elements throws here, whereas Unity logs an error
        /// and returns without writing the corners.
        /// </summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0); fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0); fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        void Resize(Action change)
        {
            var before = rect.size;
            change();
            // Only this object's behaviours get OnRectTransformDimensionsChange; unlike Unity,
            // children whose rect is resized through their anchors are not notified.
            if (rect.size != before && m_gameObject is not null && m_gameObject.Live)
                foreach (var c in m_gameObject.m_components.ToArray()) if (c is Behaviour) Host.Send(c, "OnRectTransformDimensionsChange");
        }
    }
}

// Stand-in for the Unity engine's Transform: local position/rotation/scale, the parent/child
// hierarchy and the world matrices that follow from them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Transform __parent;
        internal readonly List<Transform> __children = new List<Transform>();
        Vector3 m_pos = Vector3.zero;
        Quaternion m_rot = Quaternion.identity;
        Vector3 m_scale = Vector3.one;

        internal Transform() { }

        public bool hasChanged { get; set; } = true;
        void Changed() { hasChanged = true; }

        internal void __CopyLocalTo(Transform t) { t.m_pos = m_pos; t.m_rot = m_rot; t.m_scale = m_scale; }

        public Vector3 localPosition { get { return m_pos; } set { m_pos = value; Changed(); } }
        public Quaternion localRotation { get { return m_rot; } set { m_rot = value.normalized; Changed(); } }
        public Vector3 localScale { get { return m_scale; } set { m_scale = value; Changed(); } }
        public Vector3 localEulerAngles { get { return m_rot.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_pos, m_rot, m_scale);
                return __parent == null ? m : __parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { return __parent == null ? m_pos : __parent.localToWorldMatrix.MultiplyPoint3x4(m_pos); }
            set { localPosition = __parent == null ? value : __parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return __parent == null ? m_rot : __parent.rotation * m_rot; }
            set { localRotation = __parent == null ? value : Quaternion.Inverse(__parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        // The world scale without the rotation's shear (as Unity, exact for uniform parents).
        public Vector3 lossyScale { get { return __parent == null ? m_scale : Vector3.Scale(__parent.lossyScale, m_scale); } }

        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public Vector3 TransformVector(Vector3 v) { return localToWorldMatrix.MultiplyVector(v); }
        public Vector3 InverseTransformVector(Vector3 v) { return worldToLocalMatrix.MultiplyVector(v); }

        public void Translate(Vector3 translation) { Translate(translation, Space.Self); }
        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World) position += translation; else position += TransformDirection(translation);
        }
        public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z)); }
        public void Translate(Vector3 translation, Transform relativeTo) { position += relativeTo != null ? relativeTo.TransformDirection(translation) : translation; }
        public void Rotate(Vector3 eulers) { Rotate(eulers, Space.Self); }
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_rot * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z)); }
        public void Rotate(Vector3 axis, float angle) { Rotate(axis, angle, Space.Self); }
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = m_rot * q; else rotation = q * rotation;
        }
        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }
        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { rotation = Quaternion.LookRotation(worldPosition - position, worldUp); }

        // ---- hierarchy ----
        public Transform parent { get { return __parent; } set { SetParent(value, true); } }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) { Debug.LogError("Cannot parent a transform to itself or its child"); return; }
            if (__parent == p) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            var before = GameObject.__Snapshot(gameObject);
            __parent?.__children.Remove(this);
            __parent = p;
            if (p != null) p.__children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_scale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            Changed();
            // A child lives in its root's scene; a detached object stays where it was.
            if (p != null && p.gameObject.__scene != gameObject.__scene) SetSceneTree(this, p.gameObject.__scene);
            GameObject.__ApplyActivation(before);
        }
        static float Div(float a, float b) { return b == 0f ? a : a / b; }
        static void SetSceneTree(Transform t, int handle)
        {
            t.gameObject.__scene = handle;
            foreach (Transform c in t.__children) SetSceneTree(c, handle);
        }

        public Transform root { get { Transform t = this; while (t.__parent != null) t = t.__parent; return t; } }
        public int childCount { get { return __children.Count; } }
        public Transform GetChild(int index) { return __children[index]; }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.__parent) if (t == p) return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in cur.__children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
        public Transform FindChild(string n) { return Find(n); }
        public int GetSiblingIndex() { return __parent != null ? __parent.__children.IndexOf(this) : 0; }
        public void SetSiblingIndex(int index)
        {
            if (__parent == null) return;
            __parent.__children.Remove(this);
            __parent.__children.Insert(Mathf.Clamp(index, 0, __parent.__children.Count), this);
        }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public void DetachChildren() { foreach (Transform c in __children.ToArray()) c.SetParent(null, true); }
        public IEnumerator GetEnumerator() { return __children.ToArray().GetEnumerator(); }
    }
}

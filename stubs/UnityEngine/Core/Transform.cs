// Stand-in for the Unity engine's Transform: local position/rotation/scale, the parent/child
// hierarchy and the world matrices that follow from them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{

    public class Transform : Component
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
        // The world scale without the rotation's shear (as Unity, exact for uniform parents).
        public Vector3 lossyScale { get { return __parent == null ? m_scale : Vector3.Scale(__parent.lossyScale, m_scale); } }



        // ---- hierarchy ----
        public Transform parent { get { return __parent; } set { SetParent(value, true); } }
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
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.__parent) if (t == p) return true;
            return false;
        }
    }
}

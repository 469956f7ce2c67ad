// Stand-in for the Unity engine's Renderer, MeshRenderer, MeshFilter and Mesh: material slots,
// property blocks, sorting, visibility (enabled, on an active object, and on a layer some enabled
// camera draws), and mesh data (getters return copies).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_mats = new Material[0];
        MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>
        /// No bounds, position or frustum test is made here, whereas Unity sets isVisible from
        /// camera culling.
        /// </summary>
        public bool isVisible
        {
            get
            {
                if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return false;
                int bit = 1 << gameObject.layer;
                foreach (Camera c in Camera.allCameras) if ((c.cullingMask & bit) != 0) return true;
                return false;
            }
        }

        public Material sharedMaterial
        {
            get { return m_mats.Length > 0 ? m_mats[0] : null; }
            set { if (m_mats.Length == 0) m_mats = new Material[1]; else m_mats = (Material[])m_mats.Clone(); m_mats[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])m_mats.Clone(); }
            set { m_mats = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_block != null) properties.__sheet.CopyFrom(m_block.__sheet);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_block = null; return; }
            if (m_block == null) m_block = new MaterialPropertyBlock();
            m_block.__sheet.CopyFrom(properties.__sheet);
        }

        protected internal override void OnCloned(Object original)
        {
            MaterialPropertyBlock b = ((Renderer)original).m_block;
            m_block = null;
            if (b != null) SetPropertyBlock(b);
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_verts = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        Color[] m_colors;
        Color32[] m_colors32;
        int[][] m_tris = { new int[0] };

        public Bounds bounds { get; set; }
        public bool isDynamic { get; private set; }

        public void MarkDynamic() { isDynamic = true; }

        public void Clear() { Clear(true); }
        /// <summary>
        /// keepVertexLayout is ignored here, whereas in Unity it decides whether the vertex
        /// attribute layout survives the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_verts = new Vector3[0]; m_uv = new Vector2[0];
            m_colors = null; m_colors32 = null;
            m_tris = new int[m_tris.Length][];
            for (int i = 0; i < m_tris.Length; i++) m_tris[i] = new int[0];
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public int vertexCount { get { return m_verts.Length; } }
        public Vector3[] vertices
        {
            get { return (Vector3[])m_verts.Clone(); }
            set { m_verts = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); }
        }
        public Vector2[] uv
        {
            get { return (Vector2[])m_uv.Clone(); }
            set { m_uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }
        public Color[] colors
        {
            get
            {
                if (m_colors != null) return (Color[])m_colors.Clone();
                if (m_colors32 == null) return new Color[0];
                var r = new Color[m_colors32.Length];
                for (int i = 0; i < r.Length; i++) { Color32 c = m_colors32[i]; r[i] = new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
                return r;
            }
            set { m_colors = value != null ? (Color[])value.Clone() : null; m_colors32 = null; }
        }
        public Color32[] colors32
        {
            get
            {
                if (m_colors32 != null) return (Color32[])m_colors32.Clone();
                if (m_colors == null) return new Color32[0];
                var r = new Color32[m_colors.Length];
                for (int i = 0; i < r.Length; i++)
                {
                    Color c = m_colors[i];
                    r[i] = new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
                }
                return r;
            }
            set { m_colors32 = value != null ? (Color32[])value.Clone() : null; m_colors = null; }
        }
        static byte B(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255f); }

        public int subMeshCount
        {
            get { return m_tris.Length; }
            set
            {
                var n = new int[Math.Max(0, value)][];
                for (int i = 0; i < n.Length; i++) n[i] = i < m_tris.Length ? m_tris[i] : new int[0];
                m_tris = n;
            }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] t in m_tris) all.AddRange(t); return all.ToArray(); }
            // Assigning triangles here leaves bounds unchanged, whereas Unity recalculates the
            // bounds when triangles are assigned.
            set { m_tris = new[] { value != null ? (int[])value.Clone() : new int[0] }; }
        }
        public int[] GetTriangles(int submesh) { return (int[])m_tris[submesh].Clone(); }
        public void SetTriangles(int[] triangles, int submesh)
        {
            // Here an index past the last submesh grows subMeshCount, whereas Unity reports an
            // out-of-bounds error and the caller must raise subMeshCount first.
            if (submesh >= m_tris.Length) subMeshCount = submesh + 1;
            m_tris[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
        }

        public void RecalculateBounds()
        {
            if (m_verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_verts[0], max = m_verts[0];
            foreach (Vector3 v in m_verts)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }
}

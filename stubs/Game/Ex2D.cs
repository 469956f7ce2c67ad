// Stand-in for the ex2D sprite library inside the host game: exPlane (a MeshFilter/MeshRenderer
// pair whose mesh the subclass builds), exSprite (a textured quad), exSpriteFont (a quad per
// character), exSpriteBorder (a nine-slice frame) and exClipping (a clip rect on child sprites).
// UpdateMesh runs when the mesh changes (Commit, or LateUpdate after a change).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Each plane keeps its own Mesh on its MeshFilter and rebuilds it lazily: setters and SetTexture
/// only set m_dirty, and Commit (from OnEnable and every LateUpdate) clears the flag and calls the
/// subclass Rebuild. Quad appends four corners and two triangles per rect, and Fill writes them
/// with m_color on every vertex. exSpriteFont maps a character's low byte to a cell of a 16×16
/// atlas and leaves a gap for spaces. exSpriteBorder lays nine quads with fixed UV cuts at 0.25 and
/// 0.75. exClipping offsets m_rect by its own position and writes it through one reused
/// MaterialPropertyBlock.
/// </summary>
public class exPlane : MonoBehaviour
{
    public float m_width = 16f;
    public float m_height = 16f;
    public Color m_color = Color.white;
    public Material m_material;
    [NonSerialized] public bool m_dirty = true;
    [NonSerialized] public MeshFilter m_meshFilter;
    [NonSerialized] Mesh m_mesh;

    public Color color { get { return m_color; } set { if (m_color != value) { m_color = value; m_dirty = true; } } }
    public float width { get { return m_width; } set { m_width = value; m_dirty = true; } }
    public float height { get { return m_height; } set { m_height = value; m_dirty = true; } }

    public Mesh GetMesh()
    {
        if (m_meshFilter == null) m_meshFilter = gameObject.GetOrAddComponent<MeshFilter>();
        MeshRenderer r = gameObject.GetOrAddComponent<MeshRenderer>();
        if (m_material != null && r.sharedMaterial != m_material) r.sharedMaterial = m_material;
        // Each plane builds its own mesh (a copy must not rebuild its original's).
        if (m_mesh == null) m_mesh = new Mesh { name = name + " mesh" };
        if (m_meshFilter.sharedMesh != m_mesh) m_meshFilter.sharedMesh = m_mesh;
        return m_mesh;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnEnable()
    {
        m_dirty = true;
        Commit();
    }

    public void Commit()
    {
        if (!m_dirty) return;
        m_dirty = false;
        Rebuild(GetMesh());
    }

    protected virtual void Rebuild(Mesh mesh) { }

    protected void LateUpdate() { Commit(); }

    protected static void Quad(List<Vector3> v, List<Vector2> uv, List<int> tris, float x0, float y0, float x1, float y1, float u0, float v0, float u1, float v1)
    {
        int b = v.Count;
        v.Add(new Vector3(x0, y0, 0f)); v.Add(new Vector3(x0, y1, 0f)); v.Add(new Vector3(x1, y1, 0f)); v.Add(new Vector3(x1, y0, 0f));
        uv.Add(new Vector2(u0, v0)); uv.Add(new Vector2(u0, v1)); uv.Add(new Vector2(u1, v1)); uv.Add(new Vector2(u1, v0));
        tris.Add(b); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
    }

    protected void Fill(Mesh mesh, List<Vector3> v, List<Vector2> uv, List<int> tris)
    {
        Color[] cols = new Color[v.Count];
        for (int i = 0; i < cols.Length; i++) cols[i] = m_color;
        mesh.Clear();
        mesh.vertices = v.ToArray();
        mesh.uv = uv.ToArray();
        mesh.colors = cols;
        mesh.triangles = tris.ToArray();
        mesh.RecalculateBounds();
    }
}

public class exSprite : exPlane
{
    public Texture2D m_texture;

    public void SetTexture(Texture2D tex)
    {
        m_texture = tex;
        if (m_material != null && tex != null)
        {
            m_material = new Material(m_material) { name = m_material.name + " " + tex.name };
            m_material.mainTexture = tex;
            gameObject.GetOrAddComponent<MeshRenderer>().sharedMaterial = m_material;
        }
        m_dirty = true;
    }

    protected override void Rebuild(Mesh mesh) { UpdateMesh(mesh); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMesh(Mesh _mesh)
    {
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        Quad(v, uv, t, -m_width / 2f, -m_height / 2f, m_width / 2f, m_height / 2f, 0f, 0f, 1f, 1f);
        Fill(_mesh, v, uv, t);
    }
}

public class exSpriteFont : exPlane
{
    public string m_text = "";
    public float m_charWidth = 6f;

    public string text { get { return m_text; } set { if (m_text != value) { m_text = value ?? ""; m_dirty = true; } } }

    protected override void Rebuild(Mesh mesh) { UpdateMesh(mesh); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMesh(Mesh _mesh)
    {
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        float x = -m_text.Length * m_charWidth / 2f;
        foreach (char c in m_text)
        {
            int k = c & 0xFF;
            float u0 = (k % 16) / 16f, v0 = (k / 16) / 16f;
            if (c != ' ') Quad(v, uv, t, x, -m_height / 2f, x + m_charWidth, m_height / 2f, u0, v0, u0 + 1f / 16f, v0 + 1f / 16f);
            x += m_charWidth;
        }
        Fill(_mesh, v, uv, t);
    }
}

public class exSpriteBorder : exPlane
{
    public float m_border = 4f;

    protected override void Rebuild(Mesh mesh) { UpdateMesh(mesh); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMesh(Mesh _mesh)
    {
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        float[] xs = { -m_width / 2f, -m_width / 2f + m_border, m_width / 2f - m_border, m_width / 2f };
        float[] ys = { -m_height / 2f, -m_height / 2f + m_border, m_height / 2f - m_border, m_height / 2f };
        float[] us = { 0f, 0.25f, 0.75f, 1f };
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                Quad(v, uv, t, xs[i], ys[j], xs[i + 1], ys[j + 1], us[i], us[j], us[i + 1], us[j + 1]);
        Fill(_mesh, v, uv, t);
    }
}

// Sets _ClipRect (world xMin, yMin, xMax, yMax) on the materials of the sprites below it.
public class exClipping : MonoBehaviour
{
    public Rect m_rect = new Rect(-50f, -50f, 100f, 100f);
    MaterialPropertyBlock m_block;

    private void LateUpdate()
    {
        if (m_block == null) m_block = new MaterialPropertyBlock();
        Vector3 p = transform.position;
        Vector4 r = new Vector4(p.x + m_rect.xMin, p.y + m_rect.yMin, p.x + m_rect.xMax, p.y + m_rect.yMax);
        foreach (exPlane plane in GetComponentsInChildren<exPlane>())
        {
            Renderer rend = plane.GetComponent<Renderer>();
            if (rend == null) continue;
            rend.GetPropertyBlock(m_block);
            m_block.SetVector("_ClipRect", r);
            rend.SetPropertyBlock(m_block);
        }
    }
}

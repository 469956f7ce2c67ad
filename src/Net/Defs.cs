using CrawlOnline.Util;
using UnityEngine;

namespace CrawlOnline.Net
{
    /// <summary>
    /// Mesh geometry in the mesh's local space, sent once and shared by every renderer that
    /// uses it. Uv and Colors are null when the mesh has none (or, for colours, one colour for
    /// all vertices, which travels with the renderer instead).
    /// </summary>
    public sealed class GeomDef
    {
        public Vector3[] Pos;
        public Vector2[] Uv;
        public int[][] Tris;       // per submesh
        public Color32[] Colors;
        public bool HasZ;          // false: every z is 0 and is not sent

        // Layout: vertex count, flags (1 z, 2 uv, 4 colours), positions, uvs, submesh count and
        // each submesh's indices, colours.
        public void Write(ByteWriter w)
        {
            int n = Pos.Length;
            w.VarU((uint)n);
            w.U8((HasZ ? 1 : 0) | (Uv != null ? 2 : 0) | (Colors != null ? 4 : 0));
            for (int i = 0; i < n; i++)
            {
                w.F32(Pos[i].x); w.F32(Pos[i].y);
                if (HasZ) w.F32(Pos[i].z);
            }
            if (Uv != null) for (int i = 0; i < n; i++) w.Vec2(Uv[i]);
            w.VarU((uint)Tris.Length);
            for (int s = 0; s < Tris.Length; s++)
            {
                int[] t = Tris[s];
                w.VarU((uint)t.Length);
                for (int i = 0; i < t.Length; i++) w.VarU((uint)t[i]);
            }
            if (Colors != null) for (int i = 0; i < n; i++) w.Col32(Colors[i]);
        }

        public static GeomDef Read(ByteReader r)
        {
            var g = new GeomDef();
            int n = (int)r.VarU();
            int flags = r.U8();
            g.HasZ = (flags & 1) != 0;
            g.Pos = new Vector3[n];
            for (int i = 0; i < n; i++) g.Pos[i] = new Vector3(r.F32(), r.F32(), g.HasZ ? r.F32() : 0f);
            if ((flags & 2) != 0)
            {
                g.Uv = new Vector2[n];
                for (int i = 0; i < n; i++) g.Uv[i] = r.Vec2();
            }
            g.Tris = new int[r.VarU()][];
            for (int s = 0; s < g.Tris.Length; s++)
            {
                int[] t = new int[r.VarU()];
                for (int i = 0; i < t.Length; i++) t[i] = (int)r.VarU();
                g.Tris[s] = t;
            }
            if ((flags & 4) != 0)
            {
                g.Colors = new Color32[n];
                for (int i = 0; i < n; i++) g.Colors[i] = r.Col32();
            }
            return g;
        }
    }

    /// <summary>
    /// A texture by name and size, which the guest looks up among its own assets. FontName is set
    /// for a font's atlas, which the guest takes from its own font of that name.
    /// </summary>
    public sealed class TextureDef
    {
        public string Name;
        public int Width, Height;
        public string FontName;
        public int Filter;         // FilterMode

        public void Write(ByteWriter w)
        {
            w.Str(Name); w.VarU((uint)Width); w.VarU((uint)Height); w.Str(FontName); w.U8(Filter);
        }

        public static TextureDef Read(ByteReader r)
        {
            var d = new TextureDef();
            d.Name = r.Str(); d.Width = (int)r.VarU(); d.Height = (int)r.VarU(); d.FontName = r.Str(); d.Filter = r.U8();
            return d;
        }
    }

    /// <summary>
    /// A shader, font or clip by name. Clips also carry their length in seconds, to tell apart
    /// clips that share a name; writer and reader must agree on withLength.
    /// </summary>
    public sealed class NamedDef
    {
        public string Name;
        public float Length;

        public void Write(ByteWriter w, bool withLength)
        {
            w.Str(Name);
            if (withLength) w.F32(Length);
        }

        public static NamedDef Read(ByteReader r, bool withLength)
        {
            var d = new NamedDef();
            d.Name = r.Str();
            if (withLength) d.Length = r.F32();
            return d;
        }
    }
}

// Stand-in for the Unity engine's Shader, Material and MaterialPropertyBlock: named shaders with
// declared property names, per-material property values by name or id (no GPU behind them).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        internal HashSet<int> __props = new HashSet<int>();

        Shader() { }

        // Stand-in only: the game stand-in creates its shaders with the property names they declare.
        public static Shader Create(string name, params string[] properties)
        {
            var s = new Shader();
            s.name = name;
            foreach (string p in properties) s.__props.Add(PropertyToID(p));
            return s;
        }

        public static Shader Find(string name)
        {
            // Only shaders made with Create that are still alive are found here, whereas Unity's
            // Find also finds shaders included with the build that no code has created.
            foreach (Shader s in __AllLive<Shader>()) if (s.name == name) return s;
            return null;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!s_ids.TryGetValue(name, out id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        protected internal override void OnCloned(Object original) { __props = new HashSet<int>(((Shader)original).__props); }
    }

    // Property values shared by Material and MaterialPropertyBlock.
    internal sealed class PropertySheet
    {
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        public readonly Dictionary<int, Matrix4x4> Matrices = new Dictionary<int, Matrix4x4>();

        public bool Empty { get { return Vectors.Count + Floats.Count + Textures.Count + Matrices.Count == 0; } }
        public void Clear() { Vectors.Clear(); Floats.Clear(); Textures.Clear(); Matrices.Clear(); }
        public void CopyFrom(PropertySheet o)
        {
            Clear();
            foreach (var kv in o.Vectors) Vectors[kv.Key] = kv.Value;
            foreach (var kv in o.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in o.Textures) Textures[kv.Key] = kv.Value;
            foreach (var kv in o.Matrices) Matrices[kv.Key] = kv.Value;
        }
        public Vector4 Vec(int id) { Vector4 v; return Vectors.TryGetValue(id, out v) ? v : new Vector4(0, 0, 0, 0); }
        public float Float(int id) { float f; return Floats.TryGetValue(id, out f) ? f : 0f; }
        public Texture Tex(int id) { Texture t; return Textures.TryGetValue(id, out t) ? t : null; }
        public Matrix4x4 Mat(int id) { Matrix4x4 m; return Matrices.TryGetValue(id, out m) ? m : Matrix4x4.identity; }
        public static Vector4 V(Color c) { return new Vector4(c.r, c.g, c.b, c.a); }
    }

    public class Material : Object
    {
        internal PropertySheet __sheet = new PropertySheet();
        Dictionary<int, Vector4> m_st = new Dictionary<int, Vector4>();   // texture offset (zw) and scale (xy)
        string[] m_keywords = new string[0];

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            shader = mat.shader;
            renderQueue = mat.renderQueue;
            __sheet.CopyFrom(mat.__sheet);
            m_st = new Dictionary<int, Vector4>(mat.m_st);
            m_keywords = (string[])mat.m_keywords.Clone();
        }

        protected internal override void OnCloned(Object original)
        {
            __sheet = new PropertySheet();
            CopyPropertiesFromMaterial((Material)original);
        }

        public string[] shaderKeywords
        {
            get { return (string[])m_keywords.Clone(); }
            set { m_keywords = value != null ? (string[])value.Clone() : new string[0]; }
        }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return shader != null && shader.__props.Contains(nameID); }

        /// <summary>
        /// This always uses the _MainTex slot, whereas Unity also uses a property that the shader
        /// marks as its main texture.
        /// </summary>
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { __sheet.Vectors[nameID] = PropertySheet.V(value); }
        public void SetVector(int nameID, Vector4 value) { __sheet.Vectors[nameID] = value; }
        public Vector4 GetVector(int nameID) { return __sheet.Vec(nameID); }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { __sheet.Floats[nameID] = value; }
        public float GetFloat(int nameID) { return __sheet.Float(nameID); }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { __sheet.Textures[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return __sheet.Tex(nameID); }
        public void SetMatrix(int nameID, Matrix4x4 value) { __sheet.Matrices[nameID] = value; }
        public Matrix4x4 GetMatrix(int nameID) { return __sheet.Mat(nameID); }

        Vector4 ST(string name) { Vector4 v; return m_st.TryGetValue(Shader.PropertyToID(name), out v) ? v : new Vector4(1, 1, 0, 0); }
        public Vector2 GetTextureOffset(string name) { Vector4 v = ST(name); return new Vector2(v.z, v.w); }
        public Vector2 GetTextureScale(string name) { Vector4 v = ST(name); return new Vector2(v.x, v.y); }
        public void SetTextureOffset(string name, Vector2 value) { Vector4 v = ST(name); m_st[Shader.PropertyToID(name)] = new Vector4(v.x, v.y, value.x, value.y); }
        public void SetTextureScale(string name, Vector2 value) { Vector4 v = ST(name); m_st[Shader.PropertyToID(name)] = new Vector4(value.x, value.y, v.z, v.w); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet __sheet = new PropertySheet();

        public bool isEmpty { get { return __sheet.Empty; } }
        public void Clear() { __sheet.Clear(); }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { __sheet.Vectors[nameID] = value; }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return __sheet.Vec(nameID); }
        public void SetFloat(int nameID, float value) { __sheet.Floats[nameID] = value; }
        public float GetFloat(int nameID) { return __sheet.Float(nameID); }
    }
}

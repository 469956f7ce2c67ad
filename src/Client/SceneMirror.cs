/*
 * Mirrors a host's scene on the client. ReadDefs fills definition tables for geometry, textures,
 * shaders, fonts and clips. ReadRecords decodes per-entity field updates into EntityState objects,
 * marks each accepted field as a dirty bit and queues the entity, while ReadTextureData assembles
 * streamed images. Apply, called afterwards, turns dirty bits into local Unity objects per kind,
 * materials before everything else, and leaves bits set whenever a referenced def or material is
 * not available yet, so the work is retried on the next Apply. Host viewport rects are fitted into
 * a letterbox of the local window, and SuppressForeignCamerasAndListeners disables cameras,
 * listeners and renderers that are not part of the mirror.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CrawlOnline.Net;
using CrawlOnline.Util;
using UnityEngine;

namespace CrawlOnline.Client
{
    /// <summary>
    /// Holds every mirrored entity, the definition tables and the Unity objects built from them;
    /// Dispose tears the objects down again.
    /// </summary>
    public sealed class SceneMirror
    {
        /// <summary>
        /// One mirrored host object. Kind selects both the EntityState subtype and the puppet
        /// class, and a record with a different kind for the same id replaces the whole Entity in
        /// ReadRecords.
        /// </summary>
        public sealed class Entity
        {
            public int Id;
            public int Kind;
            /// <summary>
            /// Latest decoded values; for entity 0 of kind 0 this is the same object that m_global
            /// refers to.
            /// </summary>
            public EntityState State;
            /// <summary>
            /// Tick of the last accepted update for each field index. ReadRecords accepts a field
            /// only when the record's tick is strictly newer, so late or repeated records cannot
            /// roll a field back.
            /// </summary>
            public int[] FieldTick;
            public uint Dirty;            // bits pending apply

            // Per-kind puppet
            public object Puppet;
        }

        /// <summary>
        /// Owns a Material built in ApplyMaterial; ShaderId remembers the shader id it was built
        /// for, so a different id forces a new Material.
        /// </summary>
        private sealed class MaterialPuppet
        {
            public Material Mat;
            public int ShaderId = -1;
        }

        /// <summary>
        /// Local object for a renderer entity, either a mesh or a TextMesh. Mesh vertices are
        /// stored in the host's world space, so a mesh puppet's transform only carries the
        /// prediction offset.
        /// </summary>
        private sealed class RendererPuppet
        {
            public GameObject GO;
            public MeshRenderer MR;
            public MeshFilter MF;
            public Mesh Mesh;
            public TextMesh TM;
            public bool IsText;
            public MaterialPropertyBlock Block;
            public bool HasMesh;
            /// <summary>
            /// Dirty bits collected while the renderer was invisible; ApplyRenderer merges them
            /// back once it is visible, so no update is lost.
            /// </summary>
            public uint PendingWhileHidden;
            public Vector3[] Verts = new Vector3[0];
            public Color32[] Cols = new Color32[0];
            /// <summary>
            /// Geometry id whose topology is currently in Mesh: -1 before any build, 0 after a
            /// clear. BuildMesh rebuilds triangles and UVs only when this differs from the state's
            /// GeomId.
            /// </summary>
            public int GeomApplied = -1;
            /// <summary>
            /// m_materialVersion at the last sharedMaterials assignment; it stays -1 until the
            /// first assignment, which decides whether pending materials keep the renderer hidden.
            /// </summary>
            public int MatVersion = -1;
            /// <summary>
            /// Prediction offset last applied by SetOffset, in world units.
            /// </summary>
            public Vector2 Offset;
        }

        private sealed class CameraPuppet
        {
            public GameObject GO;
            public Camera Cam;
            /// <summary>
            /// Effect type names, each followed by ';'. A different signature means the component
            /// set changed and the camera object is rebuilt.
            /// </summary>
            public string Signature = "";
            /// <summary>
            /// One slot per effect entry in blob order, null where the type was not found or could
            /// not be added, so indices match the parsed FxEntry list.
            /// </summary>
            public readonly List<MonoBehaviour> Fx = new List<MonoBehaviour>();
        }

        private sealed class AudioPuppet
        {
            public GameObject GO;
            public AudioSource Src;
            /// <summary>
            /// Host play token last started; a new token means a new play request even when the
            /// clip is the same.
            /// </summary>
            public int Token = -1;
            /// <summary>
            /// PlayState last applied (1 play, 2 pause, anything else stop); used to unpause only
            /// when coming out of a pause.
            /// </summary>
            public int AppliedState;
            public AudioLowPassFilter Lp;
            public AudioHighPassFilter Hp;
            public AudioEchoFilter Echo;
            public AudioChorusFilter Chorus;
            public AudioDistortionFilter Dist;
            public AudioReverbFilter Reverb;
        }

        // Entity kinds as sent by the host
        private const int KindGlobal = 0;
        private const int KindRenderer = 1;
        private const int KindMaterial = 2;
        private const int KindCamera = 3;
        private const int KindAudio = 4;

        // ---- Scene root --------------------------------------------------------

        public readonly GameObject Root;
        /// <summary>
        /// Draws nothing because of its empty culling mask and lowest depth; it only clears the
        /// whole screen to black, so areas outside the letterbox stay black.
        /// </summary>
        private readonly Camera m_bgCamera;
        private readonly AudioListener m_listener;
        /// <summary>
        /// Live entities by host id; each id maps to at most one entity, which is replaced when its
        /// kind changes.
        /// </summary>
        private readonly Dictionary<int, Entity> m_entities = new Dictionary<int, Entity>();
        /// <summary>
        /// Ids the host destroyed. Their records are still parsed, to keep the reader aligned, but
        /// never create an entity again.
        /// </summary>
        private readonly HashSet<int> m_destroyed = new HashSet<int>();
        /// <summary>
        /// One throwaway state per kind, indexed by kind, used only to consume the bytes of skipped
        /// fields.
        /// </summary>
        private readonly EntityState[] m_scratch = new EntityState[5];
        /// <summary>
        /// Entities with nonzero Dirty. An entity is added only when its Dirty goes from zero to
        /// nonzero, so it appears once, and Apply removes it once all its bits are cleared.
        /// </summary>
        private readonly List<Entity> m_dirty = new List<Entity>();
        /// <summary>
        /// Cameras created by the mirror; SuppressForeignCamerasAndListeners leaves only these
        /// enabled.
        /// </summary>
        private readonly HashSet<Camera> m_ownCameras = new HashSet<Camera>();
        public readonly AssetIndex Assets = new AssetIndex();
        /// <summary>
        /// Read from m_global, which is a default GlobalState until the host sends entity 0.
        /// </summary>
        public int GameCameraId { get { return m_global.GameCamId; } }
        public int MenuCameraId { get { return m_global.MenuCamId; } }
        public int EntityCount { get { return m_entities.Count; } }

        // Definition tables and asset caches
        private readonly Dictionary<int, GeomDef> m_geoms = new Dictionary<int, GeomDef>();
        /// <summary>
        /// Host definitions are kept apart from the resolved Unity objects in the matching caches;
        /// a cached null means the def was resolved but no local object matched.
        /// </summary>
        private readonly Dictionary<int, TextureDef> m_textureDefs = new Dictionary<int, TextureDef>();
        private readonly Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, NamedDef> m_shaderDefs = new Dictionary<int, NamedDef>();
        private readonly Dictionary<int, Shader> m_shaders = new Dictionary<int, Shader>();
        private readonly Dictionary<int, NamedDef> m_fontDefs = new Dictionary<int, NamedDef>();
        private readonly Dictionary<int, Font> m_fonts = new Dictionary<int, Font>();
        private readonly Dictionary<int, NamedDef> m_clipDefs = new Dictionary<int, NamedDef>();
        private readonly Dictionary<int, AudioClip> m_clips = new Dictionary<int, AudioClip>();
        public int GeomCount { get { return m_geoms.Count; } }

        /// <summary>
        /// Shared by all instances; misses are cached as null, so an unknown name is searched for
        /// only once.
        /// </summary>
        private static readonly Dictionary<string, Type> s_typeCache = new Dictionary<string, Type>();
        /// <summary>
        /// Shader property ids for Proto's vector, float and matrix name lists, filled by the first
        /// constructor; the indices in material and block states point into these arrays.
        /// </summary>
        private static int[] s_vecIds;
        private static int[] s_floatIds;
        private static int[] s_matrixIds;
        /// <summary>
        /// Renderer dirty bits 2 to 6, the fields whose change makes ApplyRenderer run BuildMesh
        /// again.
        /// </summary>
        private const uint GeomMask = (1u << 2) | (1u << 3) | (1u << 4) | (1u << 5) | (1u << 6);

        private GlobalState m_global = new GlobalState();
        /// <summary>
        /// Viewport rect, in normalized window coordinates, that holds the host's aspect; it starts
        /// as the full window.
        /// </summary>
        private Rect m_letterbox = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// Sizes seen by the last letterbox computation, so UpdateLetterbox only recomputes when
        /// one of them changes.
        /// </summary>
        private int m_lastScreenW, m_lastScreenH, m_lastHostW, m_lastHostH;
        /// <summary>
        /// Filter mode that each font's atlas texture should keep; Apply restores it every half
        /// second.
        /// </summary>
        private readonly Dictionary<Font, FilterMode> m_fontFilters = new Dictionary<Font, FilterMode>();
        /// <summary>
        /// Incremented whenever a material puppet gets a new Material object; renderers compare it
        /// with their MatVersion to rebind sharedMaterials.
        /// </summary>
        private int m_materialVersion;
        private float m_nextVolumeRefresh;
        private float m_nextFontFilterCheck;
        /// <summary>
        /// Texture def ids already requested from the host, so each id is requested at most once.
        /// </summary>
        private readonly HashSet<int> m_requested = new HashSet<int>();
        /// <summary>
        /// Asks the host for a texture id's image data; when it is null, missing textures simply
        /// resolve to null.
        /// </summary>
        public Action<int> RequestTexture;
        /// <summary>
        /// Partially received texture bytes by id, each buffer sized to the announced total.
        /// </summary>
        private readonly Dictionary<int, byte[]> m_texIncoming = new Dictionary<int, byte[]>();
        /// <summary>
        /// Textures created from streamed data; only these are destroyed by the mirror, on
        /// replacement or in Dispose.
        /// </summary>
        private readonly List<Texture2D> m_streamed = new List<Texture2D>();

        // ---- Camera region and setup calls ------------------------------------

        public Rect Letterbox { get { return m_letterbox; } }
        /// <summary>
        /// Seconds added to the host's play position when a clip starts.
        /// </summary>
        public float LatencyEstimate = 0.05f;
        public float MasterVolume = 1f;
        public int HiddenOwnerA = -1, HiddenOwnerB = -1;   // players whose renderers are hidden from this client
        public ClientPrediction Prediction;
        /// <summary>
        /// Renderer entities with an owner from 1 to 4; Apply recomputes their prediction offset on
        /// every call.
        /// </summary>
        private readonly HashSet<Entity> m_owned = new HashSet<Entity>();

        /// <summary>
        /// Id 0, unknown ids, entities that are not cameras and cameras not built yet all give
        /// false.
        /// </summary>
        public bool TryGetCamera(int id, out Camera cam)
        {
            cam = null; Entity e;
            if (id == 0 || !m_entities.TryGetValue(id, out e)) return false;
            var puppet = e.Puppet as CameraPuppet;
            if (puppet == null || puppet.Cam == null) return false;
            cam = puppet.Cam; return true;
        }

        /// Map a window-pixel position from the local window into host-virtual normalized
        /// coordinates, and into the window pixels of that point on the mirror's letterboxed
        /// cameras (what their ScreenToWorldPoint takes), accounting for the host's aspect and
        /// this client's letterbox. Positions outside the letterbox are clamped to its edge.
        public void PointerToHost(Vector2 local, out Vector2 px, out Vector2 norm)
        {
            Rect l = m_letterbox;
            // Example: letterbox x 0.125 and width 0.75 on a 2560-wide window; local x 1600 is
            // 0.625 of the width, and (0.625 - 0.125) / 0.75 gives u = 0.667. The Max calls guard
            // against a zero width.
            float u = Mathf.Clamp01((local.x / Mathf.Max(1, Screen.width) - l.x) / Mathf.Max(0.0001f, l.width));
            float v = Mathf.Clamp01((local.y / Mathf.Max(1, Screen.height) - l.y) / Mathf.Max(0.0001f, l.height));
            norm = new Vector2(u, v);
            // Maps u and v back through the letterbox, so a point inside it gives back the input
            // position and only clamped points move to the edge.
            px = new Vector2((l.x + u * l.width) * Screen.width, (l.y + v * l.height) * Screen.height);
        }

        /// <summary>
        /// Creates the root, the background camera and the audio listener, and prepares the scratch
        /// states. The static property-id tables are computed only when they are still null.
        /// </summary>
        public SceneMirror()
        {
            Root = new GameObject("CrawlOnline Mirror");
            Root.layer = Runner.NoPauseLayer;
            // Keeps the mirror and all puppets under Root alive across the game's scene loads.
            UnityEngine.Object.DontDestroyOnLoad(Root);

            var bgGo = new GameObject("Mirror Background");
            bgGo.transform.parent = Root.transform;
            m_bgCamera = bgGo.AddComponent<Camera>();
            m_bgCamera.depth = -10000f;
            m_bgCamera.cullingMask = 0;
            m_bgCamera.clearFlags = CameraClearFlags.SolidColor;
            m_bgCamera.backgroundColor = Color.black;
            m_ownCameras.Add(m_bgCamera);

            m_listener = Root.AddComponent<AudioListener>();

            if (s_vecIds == null)
            {
                s_vecIds = new int[Proto.VecProps.Length];
                for (int i = 0; i < s_vecIds.Length; i++) s_vecIds[i] = Shader.PropertyToID(Proto.VecProps[i]);
                s_floatIds = new int[Proto.FloatProps.Length];
                for (int i = 0; i < s_floatIds.Length; i++) s_floatIds[i] = Shader.PropertyToID(Proto.FloatProps[i]);
                s_matrixIds = new int[Proto.MatrixProps.Length];
                for (int i = 0; i < s_matrixIds.Length; i++) s_matrixIds[i] = Shader.PropertyToID(Proto.MatrixProps[i]);
            }

            // The scratch index is the kind, so this covers kinds 0 to 4, the same range
            // ReadRecords accepts.
            for (int k = 0; k < 5; k++) m_scratch[k] = EntityState.Create(k);
            Assets.Rebuild();
        }

        /// <summary>
        /// Destroying Root also removes the background camera, listener and any remaining children;
        /// definition tables and caches are left as they are.
        /// </summary>
        public void Dispose()
        {
            foreach (var e in m_entities.Values) DestroyPuppet(e);
            m_entities.Clear();
            foreach (var t in m_streamed) if (t != null) UnityEngine.Object.Destroy(t);
            m_streamed.Clear();
            if (Root != null) UnityEngine.Object.Destroy(Root);
        }

        public bool IsOwnCamera(Camera c) { return m_ownCameras.Contains(c); }

        // ---- Def resolution -----------------------------------------------------

        private GeomDef Geom(int id) { GeomDef g; return m_geoms.TryGetValue(id, out g) ? g : null; }

        /// Returns false when the def is still unknown; the caller keeps the
        /// referencing entity dirty rather than caching a miss.
        private bool TryTexture(int id, out Texture tex)
        {
            tex = null;
            // Id 0 means no texture and counts as resolved.
            if (id == 0) return true;
            if (m_textures.TryGetValue(id, out tex)) return true;
            TextureDef d;
            if (!m_textureDefs.TryGetValue(id, out d)) return false;
            // Font atlas textures come from the named font's material. They are set to point
            // filtering and recorded in m_fontFilters, so the periodic check in Apply keeps them
            // that way.
            if (d.FontName != null)
            {
                Font f = Assets.FindFont(d.FontName);
                tex = f != null && f.material != null ? f.material.mainTexture : null;
                if (tex != null)
                {
                    tex.filterMode = FilterMode.Point;
                    m_fontFilters[f] = FilterMode.Point;
                }
            }
            else
            {
                tex = Assets.FindTexture(d.Name, d.Width, d.Height);
                // When no local texture matches, the host is asked once. The null cached below
                // stays until ReadTextureData stores the received texture under the same id.
                if (tex == null && RequestTexture != null && m_requested.Add(id))
                {
                    Plugin.Log.LogInfo("[Client] requesting texture " + d.Name + " from host");
                    RequestTexture(id);
                }
            }
            m_textures[id] = tex;
            return true;
        }

        /// <summary>
        /// Same contract as TryTexture: id 0 and defs without a matching shader resolve to a cached
        /// null, and only an unknown def returns false.
        /// </summary>
        private bool TryShader(int id, out Shader s)
        {
            s = null;
            if (id == 0) return true;
            if (m_shaders.TryGetValue(id, out s)) return true;
            NamedDef d;
            if (!m_shaderDefs.TryGetValue(id, out d)) return false;
            s = Assets.FindShader(d.Name);
            m_shaders[id] = s;
            return true;
        }

        /// <summary>
        /// Fonts that are found get point filtering, recorded the same way as font textures in
        /// TryTexture.
        /// </summary>
        private bool TryFont(int id, out Font f)
        {
            f = null;
            if (id == 0) return true;
            if (m_fonts.TryGetValue(id, out f)) return true;
            NamedDef d;
            if (!m_fontDefs.TryGetValue(id, out d)) return false;
            f = Assets.FindFont(d.Name);
            m_fonts[id] = f;
            if (f != null)
            {
                m_fontFilters[f] = FilterMode.Point;
                if (f.material != null && f.material.mainTexture != null)
                    f.material.mainTexture.filterMode = FilterMode.Point;
            }
            return true;
        }

        /// <summary>
        /// Clip defs are the only NamedDefs read with the flag set, and their Length is passed to
        /// the lookup along with the name.
        /// </summary>
        private bool TryClip(int id, out AudioClip c)
        {
            c = null;
            if (id == 0) return true;
            if (m_clips.TryGetValue(id, out c)) return true;
            NamedDef d;
            if (!m_clipDefs.TryGetValue(id, out d)) return false;
            c = Assets.FindClip(d.Name, d.Length);
            m_clips[id] = c;
            return true;
        }

        // ---- Bulk update entry points ---------------------------------------------

        public void ReadDefs(ByteReader r)
        {
            // Layout: a 16-bit count, then per def a kind byte, a variable-length id and a
            // kind-specific body. An unknown kind throws, because its body length is unknown and
            // the rest of the block could not be read.
            int count = r.U16();
            for (int i = 0; i < count; i++)
            {
                byte type = (byte)r.U8();
                int id = (int)r.VarU();
                switch (type)
                {
                    case (byte)DefKind.Geom:
                        m_geoms[id] = GeomDef.Read(r);
                        break;
                    case (byte)DefKind.Texture:
                        m_textureDefs[id] = TextureDef.Read(r);
                        // A redefined id drops its resolved object, so the next Try call resolves
                        // against the new def; geometry has no separate cache and is used
                        // directly.
                        m_textures.Remove(id);
                        break;
                    case (byte)DefKind.Shader:
                        m_shaderDefs[id] = NamedDef.Read(r, false);
                        m_shaders.Remove(id);
                        break;
                    case (byte)DefKind.Font:
                        m_fontDefs[id] = NamedDef.Read(r, false);
                        m_fonts.Remove(id);
                        break;
                    case (byte)DefKind.Clip:
                        m_clipDefs[id] = NamedDef.Read(r, true);
                        m_clips.Remove(id);
                        break;
                    default:
                        throw new FormatException("unknown def type " + type);
                }
            }
        }

        /// <summary>
        /// Reads records until the reader is empty: a head, a field mask, then the value of each
        /// set field in ascending field order. Every set field's bytes are consumed, whether
        /// accepted or not, so the stream stays aligned.
        /// </summary>
        public void ReadRecords(ByteReader r, int tick)
        {
            while (r.Remaining > 0)
            {
                uint head = r.VarU();
                // The head packs the id above a 3-bit kind: head 43 gives id 5 and kind 3, a
                // camera.
                int id = (int)(head >> 3);
                int kind = (int)(head & 7u);
                uint mask = r.VarU();
                if (kind > 4) throw new FormatException("bad entity kind " + kind);

                // Mask bit 0 is a destroy flag, not a field; such a record carries no field
                // values.
                if ((mask & 1u) != 0)
                {
                    // destroyed forever
                    Entity gone;
                    if (m_entities.TryGetValue(id, out gone)) { DestroyPuppet(gone); m_entities.Remove(id); }
                    m_destroyed.Add(id);
                    continue;
                }

                Entity e = null;
                bool tombstoned = m_destroyed.Contains(id);
                if (!tombstoned)
                {
                    // A kind change replaces the entity. The old Dirty is cleared so Apply skips
                    // the old object if it is still in m_dirty.
                    if (!m_entities.TryGetValue(id, out e) || e.Kind != kind)
                    {
                        if (e != null) { DestroyPuppet(e); e.Dirty = 0; }
                        e = new Entity { Id = id, Kind = kind, State = EntityState.Create(kind) };
                        // FieldTick starts at zero, so the first accepted update for a field needs
                        // a tick above zero.
                        e.FieldTick = new int[e.State.FieldCount];
                        m_entities[id] = e;
                    }
                }

                // Skipped fields are read into the scratch state for this kind, whose contents are
                // never used.
                EntityState tmp = m_scratch[kind];
                for (int f = 1; f < 32; f++)
                {
                    if ((mask >> f & 1u) == 0) continue;
                    // A field is accepted when the entity is live, the index exists for this kind,
                    // and the tick is newer than the last one for that field; a field applied at
                    // tick 120 ignores a record from tick 118.
                    if (!tombstoned && e != null && f < e.FieldTick.Length && tick > e.FieldTick[f])
                    {
                        e.State.Read(f, r);
                        e.FieldTick[f] = tick;
                        if (e.Dirty == 0) m_dirty.Add(e);              // queued once until applied
                        e.Dirty |= 1u << f;
                    }
                    else
                    {
                        tmp.Read(f, r);   // consume stale or dropped bytes
                    }
                }

                // m_global refers to the global entity's state object, so later reads update it in
                // place.
                if (id == 0 && kind == KindGlobal && e != null)
                    m_global = (GlobalState)e.State;
            }
        }

        // Reassemble chunked texture data and finish the texture when complete.
        public void ReadTextureData(ByteReader r)
        {
            // Layout: id, filter byte, wrap byte, total length, offset, then the chunk bytes fill
            // the rest of the reader.
            int id = (int)r.VarU();
            FilterMode filter = (FilterMode)r.U8();
            TextureWrapMode wrap = (TextureWrapMode)r.U8();
            int total = (int)r.VarU();
            int off = (int)r.VarU();
            byte[] buf;
            // A buffer of a different total is replaced, which discards chunks received for the
            // old size.
            if (!m_texIncoming.TryGetValue(id, out buf) || buf.Length != total) { buf = new byte[total]; m_texIncoming[id] = buf; }
            int n = r.Remaining;
            if (off + n > total) throw new FormatException("texture chunk out of range");
            r.Bytes(buf, off, n);
            // Completion is detected when a chunk ends exactly at the total: a 5000-byte texture
            // sent as 4000 bytes at offset 0 and 1000 at offset 4000 finishes on the second chunk.
            if (off + n < total) return;
            m_texIncoming.Remove(id);
            // A zero total drops the entry without creating a texture.
            if (total == 0) return;
            Texture2D tex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
            // LoadImage decodes PNG or JPEG data and resizes the 2x2 texture; if decoding fails
            // the texture is destroyed and the cached entry stays as it was.
            if (!tex.LoadImage(buf)) { UnityEngine.Object.Destroy(tex); return; }
            TextureDef def;
            if (m_textureDefs.TryGetValue(id, out def)) tex.name = def.Name;
            tex.filterMode = filter;
            tex.wrapMode = wrap;
            Texture prev;
            // A previous texture is destroyed only if this class created it from a stream;
            // textures found locally are not destroyed.
            if (m_textures.TryGetValue(id, out prev) && prev is Texture2D && m_streamed.Remove((Texture2D)prev)) UnityEngine.Object.Destroy(prev);
            m_streamed.Add(tex);
            m_textures[id] = tex;
            Plugin.Log.LogInfo("[Client] received texture " + tex.name + " " + tex.width + "x" + tex.height);
            // Mark materials that reference this texture, and cameras, so they re-resolve.
            foreach (var e in m_entities.Values)
            {
                // Materials that use this id get their texture bit, and every camera gets bit 4
                // because effect fields can reference textures through ParseFx.
                uint bit = 0;
                if (e.Kind == KindMaterial)
                {
                    var st = (MaterialState)e.State;
                    for (int j = 0; j < st.TexCount; j++) if (st.TexId[j] == id) bit = 1u << 2;
                }
                else if (e.Kind == KindCamera) bit = 1u << 4;
                if (bit != 0) { if (e.Dirty == 0) m_dirty.Add(e); e.Dirty |= bit; }
            }
        }

        // ---- Late apply -------------------------------------------------------------

        public void Apply()
        {
            // The letterbox is updated first, so cameras created or changed below use the current
            // mapping.
            UpdateLetterbox();
            int matVerBefore = m_materialVersion;
            // Two passes: materials first so renderers resolve fresh references.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < m_dirty.Count; i++)
                {
                    Entity e = m_dirty[i];
                    bool isMat = e.Kind == KindMaterial;
                    // Pass 0 handles only materials and pass 1 everything else, so renderers in
                    // pass 1 see Materials created in this call.
                    if ((pass == 0) == isMat && e.Dirty != 0)
                    {
                        // A destroyed id clears the bits so the entry is removed below.
                        if (!m_entities.ContainsKey(e.Id)) { e.Dirty = 0; continue; }
                        // A failing entity is logged and cleared, so it is not retried on every
                        // Apply.
                        try { ApplyEntity(e); }
                        catch (Exception ex) { Plugin.Log.LogError("[Client] apply entity " + e.Id + " kind " + e.Kind + " failed: " + ex); e.Dirty = 0; }
                    }
                }
            }
            // Entities that still have bits stay queued and are retried on the next Apply.
            m_dirty.RemoveAll(x => x.Dirty == 0);

            if (m_owned.Count > 0)
            {
                foreach (Entity e in m_owned)
                {
                    RendererPuppet p = e.Puppet as RendererPuppet;
                    if (p == null) continue;
                    RendererState st = (RendererState)e.State;
                    // Owner is 1-based, so the player index is Owner - 1, passed together with the
                    // tick at which field 2 last changed.
                    Vector2 off = Prediction != null ? Prediction.OffsetFor(st.Owner - 1, e.FieldTick[2]) : Vector2.zero;
                    SetOffset(p, st, off);
                }
            }

            // When any Material was recreated, renderers whose MatVersion is behind are queued
            // with bit 7 for the next Apply; those already rebound in pass 1 match and are
            // skipped.
            if (matVerBefore != m_materialVersion)
            {
                foreach (Entity e in m_entities.Values)
                {
                    if (e.Kind != KindRenderer) continue;
                    RendererPuppet p = e.Puppet as RendererPuppet;
                    if (p != null && p.MatVersion != m_materialVersion)
                    {
                        if (e.Dirty == 0) m_dirty.Add(e);
                        e.Dirty |= 1u << 7;
                    }
                }
            }

            // Every half second of real time, the recorded filter mode is put back on each font
            // atlas texture whose filter mode has changed.
            if (Time.realtimeSinceStartup >= m_nextFontFilterCheck)
            {
                m_nextFontFilterCheck = Time.realtimeSinceStartup + 0.5f;
                foreach (var kv in m_fontFilters)
                {
                    if (kv.Key == null || kv.Key.material == null) continue;
                    Texture tex = kv.Key.material.mainTexture;
                    if (tex != null && tex.filterMode != kv.Value) tex.filterMode = kv.Value;
                }
            }

            // Every half second, playing sources get their volume recomputed, so changes to the
            // game's type volume or MasterVolume take effect without a host update.
            if (Time.realtimeSinceStartup >= m_nextVolumeRefresh)
            {
                m_nextVolumeRefresh = Time.realtimeSinceStartup + 0.5f;
                foreach (Entity e in m_entities.Values)
                {
                    if (e.Kind != KindAudio) continue;
                    AudioPuppet ap = e.Puppet as AudioPuppet;
                    if (ap != null && ap.Src.isPlaying) ApplyVolume(ap, (AudioState)e.State);
                }
            }
        }

        /// <summary>
        /// Every camera not created by the mirror is disabled on each call; the scans for listeners
        /// and renderers run at most every 0.25 seconds of real time.
        /// </summary>
        public void SuppressForeignCamerasAndListeners()
        {
            Camera[] cams = Camera.allCameras;
            for (int i = 0; i < cams.Length; i++)
                if (cams[i] != null && !m_ownCameras.Contains(cams[i])) cams[i].enabled = false;

            if (Time.realtimeSinceStartup < m_nextForeignScan) return;
            m_nextForeignScan = Time.realtimeSinceStartup + 0.25f;

            foreach (AudioListener l in UnityEngine.Object.FindObjectsOfType(typeof(AudioListener)))
                if (l != m_listener && l.enabled) l.enabled = false;

            Transform own = Root.transform;
            // Any enabled renderer whose hierarchy root is not Root is disabled, so only puppets
            // draw.
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType(typeof(Renderer)))
                if (r != null && r.enabled && r.transform.root != own) r.enabled = false;
        }

        /// <summary>
        /// Real time after which the next listener and renderer scan may run.
        /// </summary>
        private float m_nextForeignScan;

        /// <summary>
        /// Dispatches by kind; an unknown kind only clears its bits.
        /// </summary>
        private void ApplyEntity(Entity e)
        {
            switch (e.Kind)
            {
                case KindGlobal:   ApplyGlobal(e); break;
                case KindMaterial: ApplyMaterial(e); break;
                case KindRenderer: ApplyRenderer(e); break;
                case KindCamera:   ApplyCamera(e); break;
                case KindAudio:    ApplyAudio(e); break;
                default:           e.Dirty = 0; break;
            }
        }

        /// <summary>
        /// The puppet is detached before its objects are destroyed, so later code sees none; camera
        /// puppets also leave m_ownCameras. Streamed textures are not touched here.
        /// </summary>
        private void DestroyPuppet(Entity e)
        {
            m_owned.Remove(e);
            object p = e.Puppet;
            e.Puppet = null;
            if (p == null) return;
            RendererPuppet rp = p as RendererPuppet;
            if (rp != null)
            {
                if (rp.Mesh != null) UnityEngine.Object.Destroy(rp.Mesh);
                if (rp.GO != null) UnityEngine.Object.Destroy(rp.GO);
                return;
            }
            MaterialPuppet mp = p as MaterialPuppet;
            if (mp != null) { if (mp.Mat != null) UnityEngine.Object.Destroy(mp.Mat); return; }
            CameraPuppet cp = p as CameraPuppet;
            if (cp != null) { m_ownCameras.Remove(cp.Cam); if (cp.GO != null) UnityEngine.Object.Destroy(cp.GO); return; }
            AudioPuppet ap = p as AudioPuppet;
            if (ap != null && ap.GO != null) UnityEngine.Object.Destroy(ap.GO);
        }

        // ---- Per-kind appliers --------------------------------------------------

        private void ApplyGlobal(Entity e)
        {
            // Bit 2 sets the skybox from a material entity.
            GlobalState st = (GlobalState)e.State;
            m_global = st;
            if ((e.Dirty & (1u << 2)) != 0)
            {
                Material sky = null;
                if (st.SkyMatId != 0)
                {
                    Entity me;
                    // While the sky material is not ready, returning before Dirty is cleared
                    // retries the skybox on the next Apply.
                    if (!m_entities.TryGetValue(st.SkyMatId, out me) || !(me.Puppet is MaterialPuppet)
                        || ((MaterialPuppet)me.Puppet).Mat == null) return;
                    sky = ((MaterialPuppet)me.Puppet).Mat;
                }
                // SkyMatId 0 clears the skybox.
                RenderSettings.skybox = sky;
            }
            e.Dirty = 0;
        }

        /// <summary>
        /// Fits the host aspect into the window, with bars at the sides when the window is wider
        /// and at the top and bottom when it is taller.
        /// </summary>
        private void UpdateLetterbox()
        {
            int sw = Screen.width, sh = Screen.height, hw = m_global.ScreenW, hh = m_global.ScreenH;
            if (sw == m_lastScreenW && sh == m_lastScreenH && hw == m_lastHostW && hh == m_lastHostH) return;
            m_lastScreenW = sw; m_lastScreenH = sh; m_lastHostW = hw; m_lastHostH = hh;
            // Without a known host size, a 16:9 aspect is assumed.
            float host = (hw > 0 && hh > 0) ? (float)hw / hh : 16f / 9f;
            float local = sh > 0 ? (float)sw / sh : host;
            // Example: a 2560x1080 window (about 2.37) showing a 1920x1080 host (about 1.78) gives
            // width 0.75 at x 0.125.
            if (local > host)
            {
                float w = host / local;
                m_letterbox = new Rect((1f - w) * 0.5f, 0f, w, 1f);
            }
            else
            {
                // Example: a 1280x1024 window (1.25) with a 16:9 host gives height 0.703 at y
                // 0.148.
                float h = local / host;
                m_letterbox = new Rect(0f, (1f - h) * 0.5f, 1f, h);
            }
            // Existing cameras are remapped at once, because their rects are otherwise set only
            // when their entity is applied.
            foreach (Entity e in m_entities.Values)
            {
                CameraPuppet cp = e.Puppet as CameraPuppet;
                if (cp != null) cp.Cam.rect = MapRect(((CameraState)e.State).Rect);
            }
        }

        /// <summary>
        /// With letterbox (0.125, 0, 0.75, 1), the host rect (0.5, 0, 0.5, 1) becomes (0.5, 0,
        /// 0.375, 1).
        /// </summary>
        private Rect MapRect(Rect r)
        {
            return new Rect(m_letterbox.x + r.x * m_letterbox.width,
                            m_letterbox.y + r.y * m_letterbox.height,
                            r.width * m_letterbox.width,
                            r.height * m_letterbox.height);
        }

        /// <summary>
        /// Bit 1 covers shader, render queue and keywords; bits 2 to 5 cover textures, vectors,
        /// floats and matrices. Dirty is written only at the end, so an early return keeps every
        /// original bit.
        /// </summary>
        private void ApplyMaterial(Entity e)
        {
            MaterialState st = (MaterialState)e.State;
            MaterialPuppet p = e.Puppet as MaterialPuppet;
            if (p == null) e.Puppet = p = new MaterialPuppet();
            uint d = e.Dirty;

            // A puppet without a Material is built whichever bits are set.
            if (p.Mat == null || (d & (1u << 1)) != 0)
            {
                Shader sh;
                if (!TryShader(st.ShaderId, out sh)) return;               // keep pending
                // Derive from a matching base material when one exists.
                if (p.Mat == null || p.ShaderId != st.ShaderId)
                {
                    // An unresolved shader falls back to built-in shaders found by name.
                    if (sh == null) sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
                    Material baseMat = Assets.FindBaseMaterial(st.Name, sh);
                    Material prev = p.Mat;
                    // A base material found for this name and shader is copied, so properties the
                    // host does not send keep that material's values; otherwise a new material is
                    // made from the shader.
                    p.Mat = baseMat != null ? new Material(baseMat) : new Material(sh);
                    p.Mat.name = st.Name;
                    p.ShaderId = st.ShaderId;
                    if (prev != null) UnityEngine.Object.Destroy(prev);
                    // A new Material object bumps the version, so renderers rebind, and marks
                    // every property group to be written onto it.
                    m_materialVersion++;
                    d |= 1u << 2 | 1u << 3 | 1u << 4 | 1u << 5;
                }
                // Apply the host's keyword list after the base is settled.
                p.Mat.renderQueue = st.RenderQueue;
                // Errors from the keyword assignment are ignored.
                try { p.Mat.shaderKeywords = st.Keywords; }
                catch (Exception) { }
                d &= ~(1u << 1);
            }
            if ((d & (1u << 2)) != 0)
            {
                bool pending = false;
                for (int i = 0; i < st.TexCount; i++)
                {
                    Texture t;
                    if (!TryTexture(st.TexId[i], out t)) { pending = true; continue; }
                    // TexIdx indexes Proto.TexProps for the property name; TexST holds the offset
                    // in x and y and the scale in z and w.
                    string prop = Proto.TexProps[st.TexIdx[i]];
                    p.Mat.SetTexture(prop, t);
                    Vector4 v = st.TexST[i];
                    p.Mat.SetTextureOffset(prop, new Vector2(v.x, v.y));
                    p.Mat.SetTextureScale(prop, new Vector2(v.z, v.w));
                }
                // If any texture def is still unknown, bit 2 stays set and every texture slot is
                // written again on the retry.
                if (!pending) d &= ~(1u << 2);
            }
            if ((d & (1u << 3)) != 0)
            {
                for (int i = 0; i < st.VecCount; i++)
                    p.Mat.SetVector(s_vecIds[st.VecIdx[i]], st.VecVal[i]);
                d &= ~(1u << 3);
            }
            if ((d & (1u << 4)) != 0)
            {
                for (int i = 0; i < st.FloatCount; i++)
                    p.Mat.SetFloat(s_floatIds[st.FloatIdx[i]], st.FloatVal[i]);
                d &= ~(1u << 4);
            }
            if ((d & (1u << 5)) != 0)
            {
                for (int i = 0; i < st.MatrixCount; i++)
                    p.Mat.SetMatrix(s_matrixIds[st.MatrixIdx[i]], st.MatrixVal[i]);
                d &= ~(1u << 5);
            }
            e.Dirty = d;
        }

        /// <summary>
        /// Pending means the material may still appear: an id with no entity that is not destroyed,
        /// or a material entity without a Material yet. Id 0 and destroyed ids give null without
        /// pending.
        /// </summary>
        private Material ResolveMaterial(int id, out bool pending)
        {
            pending = false;
            if (id == 0) return null;
            Entity me;
            // An entity of another kind under this id is treated like a missing one.
            if (!m_entities.TryGetValue(id, out me) || me.Kind != KindMaterial)
            { pending = !m_destroyed.Contains(id); return null; }
            MaterialPuppet mp = me.Puppet as MaterialPuppet;
            if (mp == null || mp.Mat == null) { pending = true; return null; }
            return mp.Mat;
        }

        /// <summary>
        /// The renderer starts disabled; ApplyRenderer decides when it may show.
        /// </summary>
        private RendererPuppet CreateRendererPuppet(Entity e, bool isText)
        {
            RendererPuppet p = new RendererPuppet();
            p.IsText = isText;
            p.GO = new GameObject("R" + e.Id);
            p.GO.transform.parent = Root.transform;
            p.MR = p.GO.AddComponent<MeshRenderer>();
            p.MR.enabled = false;
            if (isText)
            {
                p.TM = p.GO.AddComponent<TextMesh>();
            }
            else
            {
                p.MF = p.GO.AddComponent<MeshFilter>();
                p.Mesh = new Mesh();
                // MarkDynamic because BuildMesh rewrites the vertices whenever geometry fields
                // change.
                p.Mesh.MarkDynamic();
                p.MF.sharedMesh = p.Mesh;
            }
            return p;
        }

        /// <summary>
        /// Applies bits in order: layer and owner always, then, only while visible, geometry or
        /// text, materials and property block, and finally whether the renderer shows. Bits that
        /// cannot be applied yet stay in Dirty.
        /// </summary>
        private void ApplyRenderer(Entity e)
        {
            RendererState st = (RendererState)e.State;
            RendererPuppet p = e.Puppet as RendererPuppet;
            uint d = e.Dirty;

            if (p == null || p.IsText != st.IsText)
            {
                if (p != null) DestroyPuppet(e);
                e.Puppet = p = CreateRendererPuppet(e, st.IsText);
                // A new or replaced puppet needs every field, so all bits but bit 0 are set; the
                // trim at the end removes bits past FieldCount.
                d = ~1u;
            }

            if ((d & (1u << 1)) != 0)
            {
                p.GO.layer = st.Layer;
                p.MR.sortingLayerID = st.SortingLayerId;
                p.MR.sortingOrder = st.SortingOrder;
                d &= ~(1u << 1);
            }
            // Owners 1 to 4 join the prediction set; leaving it resets the offset to zero, so the
            // puppet returns to the host position.
            if ((d & (1u << 10)) != 0)
            {
                if (st.Owner >= 1 && st.Owner <= 4) m_owned.Add(e);
                else if (m_owned.Remove(e)) SetOffset(p, st, Vector2.zero);
                d &= ~(1u << 10);
            }

            // An invisible renderer defers everything else: its bits move into PendingWhileHidden
            // and Dirty is cleared, so the entity leaves the queue until it becomes visible again.
            if (!st.Visible)
            {
                p.MR.enabled = false;
                p.PendingWhileHidden |= d;
                e.Dirty = 0;
                return;
            }
            d |= p.PendingWhileHidden;
            p.PendingWhileHidden = 0;

            bool complete = true;

            if (!st.IsText)
            {
                if ((d & GeomMask) != 0)
                {
                    GeomDef g = Geom(st.GeomId);
                    // GeomId 0 clears the mesh. An unknown geometry def keeps the bits, and counts
                    // as complete only when an older mesh is still there to show.
                    if (st.GeomId == 0) { p.Mesh.Clear(); p.HasMesh = false; p.GeomApplied = 0; d &= ~GeomMask; }
                    else if (g == null) complete = p.HasMesh;
                    else { BuildMesh(p, g, st); d &= ~GeomMask; }
                }
            }
            else
            {
                // Text puppets take their transform from bits 2 to 4, plus any prediction offset.
                if ((d & ((1u << 2) | (1u << 3) | (1u << 4))) != 0)
                {
                    ApplyTransform(p.GO.transform, st);
                    if (p.Offset != Vector2.zero) p.GO.transform.position += (Vector3)p.Offset;
                    d &= ~((1u << 2) | (1u << 3) | (1u << 4));
                }
                if ((d & (1u << 9)) != 0)
                {
                    Font f;
                    // An unknown font def keeps bit 9 and hides the renderer for now.
                    if (!TryFont(st.Text.FontId, out f)) complete = false;
                    else
                    {
                        TextMesh tm = p.TM;
                        TextParams t = st.Text;
                        if (tm.font != f) tm.font = f;
                        tm.fontSize = t.FontSize;
                        tm.fontStyle = (FontStyle)t.FontStyle;
                        tm.characterSize = t.CharacterSize;
                        tm.lineSpacing = t.LineSpacing;
                        tm.anchor = (TextAnchor)t.Anchor;
                        tm.alignment = (TextAlignment)t.Alignment;
                        tm.tabSize = t.TabSize;
                        tm.richText = t.RichText;
                        tm.offsetZ = t.OffsetZ;
                        tm.color = t.Color;
                        tm.text = t.Text;
                        d &= ~(1u << 9);
                    }
                }
            }

            // Materials are resolved again on bit 7, or when any Material was rebuilt since this
            // renderer was last bound.
            if ((d & (1u << 7)) != 0 || p.MatVersion != m_materialVersion)
            {
                Material[] mats = new Material[st.Mats.Length];
                bool pending = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    bool matPending;
                    mats[i] = ResolveMaterial(st.Mats[i], out matPending);
                    pending |= matPending;
                }
                // Materials are bound only when none is pending; a renderer that was bound before
                // keeps its old materials while waiting, one that never was stays hidden.
                if (!pending)
                {
                    p.MR.sharedMaterials = mats;
                    p.MatVersion = m_materialVersion;
                    d &= ~(1u << 7);
                }
                else if (p.MatVersion < 0) complete = false;
            }

            if ((d & (1u << 8)) != 0)
            {
                // An empty block removes any property block from the renderer.
                if (st.BlockCount == 0) { if (p.Block != null) { p.MR.SetPropertyBlock(null); p.Block = null; } }
                else
                {
                    if (p.Block == null) p.Block = new MaterialPropertyBlock();
                    p.Block.Clear();
                    for (int j = 0; j < st.BlockCount; j++)
                    {
                        int ai = st.BlockIdx[j];
                        // Indices below 16 select a vector property, 16 and above a float property
                        // at index minus 16 taken from the value's x; index 18 sets float property
                        // 2. Out-of-range indices are skipped.
                        if (ai < 16) { if (ai < s_vecIds.Length) p.Block.SetVector(s_vecIds[ai], st.BlockVal[j]); }
                        else if (ai - 16 < s_floatIds.Length) p.Block.SetFloat(s_floatIds[ai - 16], st.BlockVal[j].x);
                    }
                    p.MR.SetPropertyBlock(p.Block);
                }
                d &= ~(1u << 8);
            }

            // Shown only when nothing required is missing, a mesh exists for mesh puppets, and the
            // owner is not one of the hidden players.
            p.MR.enabled = complete && (st.IsText || p.HasMesh)
                && st.Owner != HiddenOwnerA && st.Owner != HiddenOwnerB;
            // Keeps only bits of fields this state has, never bit 0: FieldCount 11 keeps bits 1 to
            // 10. The 64-bit shift lets FieldCount 32 work without overflow.
            d &= (uint)((1L << st.FieldCount) - 1L) & ~1u;
            // Mesh puppets have no text, so a leftover text bit is dropped.
            if (!st.IsText) d &= ~(1u << 9);
            e.Dirty = d;
        }

        /// <summary>
        /// Mesh vertices are already in world space, so the offset becomes the local position; text
        /// recomputes its host transform and adds the offset. Changes under 0.001 units are
        /// ignored.
        /// </summary>
        private static void SetOffset(RendererPuppet p, RendererState st, Vector2 off)
        {
            if ((off - p.Offset).sqrMagnitude < 1e-6f) return;
            p.Offset = off;
            if (p.IsText)
            {
                ApplyTransform(p.GO.transform, st);
                p.GO.transform.position += (Vector3)off;
            }
            else p.GO.transform.localPosition = new Vector3(off.x, off.y, 0f);
        }

        private static void ApplyTransform(Transform t, RendererState st)
        {
            // Decompose the host's localToWorld: column lengths give the scale, the Z and
            // Y columns give forward and up, and a reflected basis flips the X scale.
            Vector3 cx = new Vector3(st.M00, st.M10, st.M20);
            Vector3 cy = new Vector3(st.M01, st.M11, st.M21);
            Vector3 cz = new Vector3(st.M02, st.M12, st.M22);
            // Example: columns (2,0,0), (0,3,0), (0,0,-1) have lengths 2, 3 and 1 and a negative
            // triple product, so scale is (-2,3,1), and forward (0,0,-1) with up (0,1,0) turns it
            // 180 degrees about Y, giving the host matrix back.
            float sx = cx.magnitude;
            float sy = cy.magnitude;
            float sz = cz.magnitude;
            if (Vector3.Dot(Vector3.Cross(cx, cy), cz) < 0f) sx = -sx;  // overall reflection

            t.position = st.Pos;
            Vector3 forward = sz > 1e-6f ? cz / sz : Vector3.forward;
            Vector3 up = sy > 1e-6f ? cy / sy : Vector3.up;
            // A zero-length or parallel forward and up leave LookRotation undefined, so identity
            // is used instead.
            if (forward.sqrMagnitude > 0.5f && up.sqrMagnitude > 0.5f
                && Vector3.Cross(forward, up).sqrMagnitude > 1e-6f)
                t.rotation = Quaternion.LookRotation(forward, up);
            else
                t.rotation = Quaternion.identity;
            t.localScale = new Vector3(sx, sy, sz);
        }

        private static void BuildMesh(RendererPuppet p, GeomDef g, RendererState st)
        {
            // Vertices are transformed by the host's localToWorld here, so the puppet
            // transform only carries the prediction offset.
            int n = g.Pos.Length;
            Matrix4x4 m = st.GetMatrix();
            if (p.Verts.Length != n) p.Verts = new Vector3[n];
            for (int i = 0; i < n; i++) p.Verts[i] = m.MultiplyPoint3x4(g.Pos[i]);
            Mesh mesh = p.Mesh;
            // A changed GeomId clears the mesh and sets UVs and one submesh per triangle list.
            if (p.GeomApplied != st.GeomId)
            {
                mesh.Clear();
                mesh.vertices = p.Verts;
                mesh.uv = g.Uv;
                mesh.subMeshCount = g.Tris.Length;
                for (int i = 0; i < g.Tris.Length; i++) mesh.SetTriangles(g.Tris[i], i);
                p.GeomApplied = st.GeomId;
            }
            else mesh.vertices = p.Verts;                 // same topology; only positions change
            if (p.Cols.Length != n) p.Cols = new Color32[n];
            // Per-vertex colors come from the def unless the state asks for one uniform color or
            // the def's color count does not match the vertex count.
            if (!st.UniformColor && g.Colors != null && g.Colors.Length == n)
                Array.Copy(g.Colors, p.Cols, n);
            else
            {
                for (int i = 0; i < n; i++) p.Cols[i] = st.Color;
            }
            mesh.colors32 = p.Cols;
            // Bounds are recalculated because the vertices move in world space and culling uses
            // them.
            mesh.RecalculateBounds();
            p.HasMesh = true;
        }

        // ---- Camera ------------------------------------------------------------

        private static Type FindType(string fullName)
        {
            // Searches every loaded assembly for the full name, treating an assembly that throws
            // as a miss.
            Type t;
            if (s_typeCache.TryGetValue(fullName, out t)) return t;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { t = a.GetType(fullName, false); } catch { t = null; }
                if (t != null) break;
            }
            s_typeCache[fullName] = t;
            return t;
        }

        /// <summary>
        /// Layout: a one-byte entry count, then per entry the type name, enabled flag, a one-byte
        /// field count and that many name and value pairs. A null or empty blob gives an empty
        /// list.
        /// </summary>
        private List<FxEntry> ParseFx(byte[] blob)
        {
            List<FxEntry> list = new List<FxEntry>();
            if (blob == null || blob.Length == 0) return list;
            ByteReader r = new ByteReader(blob, 0, blob.Length);
            int n = r.U8();
            for (int i = 0; i < n; i++)
            {
                FxEntry fe = new FxEntry();
                fe.Type = r.Str();
                fe.Enabled = r.Bool();
                fe.Fields = new List<KeyValuePair<string, object>>();
                Type t = FindType(fe.Type);
                int fc = r.U8();
                for (int j = 0; j < fc; j++)
                {
                    string fname = r.Str();
                    // The lookup walks base types with DeclaredOnly, so private base-class fields
                    // are found too. The field type, or null, guides FxCodec.ReadValue, and shader
                    // or texture ids in values resolve through TryShader and TryTexture.
                    FieldInfo fi = null;
                    if (t != null) for (Type ty = t; ty != null && fi == null; ty = ty.BaseType)
                            fi = ty.GetField(fname, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    object val = FxCodec.ReadValue(r, fi != null ? fi.FieldType : null, id => { Shader s; TryShader(id, out s); return s; }, id => { Texture x; TryTexture(id, out x); return x; });
                    fe.Fields.Add(new KeyValuePair<string, object>(fname, val));
                }
                list.Add(fe);
            }
            return list;
        }

        /// <summary>
        /// One effect component as sent by the host, with its field values already decoded.
        /// </summary>
        private struct FxEntry
        {
            public string Type;
            public bool Enabled;
            public List<KeyValuePair<string, object>> Fields;
        }

        /// <summary>
        /// Bit 4 carries the effect blob. A new signature rebuilds the camera object, while an
        /// equal one only rewrites effect fields. Basic properties are set on every apply, and all
        /// bits are then cleared.
        /// </summary>
        private void ApplyCamera(Entity e)
        {
            CameraState st = (CameraState)e.State;
            CameraPuppet p = e.Puppet as CameraPuppet;
            uint d = e.Dirty;

            List<FxEntry> fxList = null;
            if (p == null || (d & (1u << 4)) != 0)
            {
                fxList = ParseFx(st.Fx);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (FxEntry fe in fxList) sb.Append(fe.Type).Append(';');
                string sig = sb.ToString();
                if (p == null || p.Signature != sig)
                {
                    if (p != null) DestroyPuppet(e);
                    p = new CameraPuppet();
                    p.Signature = sig;
                    p.GO = new GameObject("Cam" + e.Id);
                    p.GO.SetActive(false);          // create inactive so post-processing Awake skips
                    p.GO.transform.parent = Root.transform;
                    p.Cam = p.GO.AddComponent<Camera>();
                    for (int i = 0; i < fxList.Count; i++)
                    {
                        Type t = FindType(fxList[i].Type);
                        MonoBehaviour c = null;
                        // Only types that FxCodec accepts as image effects are added; any other
                        // keeps a null slot.
                        if (t != null && FxCodec.IsImageEffect(t))
                        {
                            try { c = (MonoBehaviour)p.GO.AddComponent(t); }
                            catch (Exception ex) { Plugin.Log.LogWarning("[Client] cannot add effect " + fxList[i].Type + ": " + ex.Message); }
                        }
                        p.Fx.Add(c);
                    }
                    m_ownCameras.Add(p.Cam);
                    e.Puppet = p;
                    d = ~1u;
                    // Populate the camera before it can render, so its first frame
                    // matches the host.
                    ApplyFxFields(p, fxList);
                    ApplyCameraBasics(p, st);
                    // Fields were written while the object was inactive, so ApplyFxFields skipped
                    // UpdateParameters on this first pass.
                    p.GO.SetActive(true);
                }
                else ApplyFxFields(p, fxList);
                d &= ~(1u << 4);
            }

            // Runs on every apply, so any dirty camera field resets all basic properties from the
            // state.
            ApplyCameraBasics(p, st);
            e.Dirty = 0;
        }

        /// <summary>
        /// The viewport rect goes through the letterbox mapping.
        /// </summary>
        private void ApplyCameraBasics(CameraPuppet p, CameraState st)
        {
            Camera c = p.Cam;
            c.enabled = st.Enabled;
            c.depth = st.Depth;
            c.cullingMask = st.CullingMask;
            c.clearFlags = (CameraClearFlags)st.ClearFlags;
            c.backgroundColor = st.Bg;
            c.orthographic = st.Ortho;
            c.orthographicSize = st.OrthoSize;
            c.nearClipPlane = st.Near;
            c.farClipPlane = st.Far;
            c.fieldOfView = st.Fov;
            c.rect = MapRect(st.Rect);
            p.GO.transform.position = st.Pos;
            p.GO.transform.rotation = st.Rot;
        }

        // Copy the host's effect fields and enabled state onto the local components,
        // then let each refresh its parameters.
        private static void ApplyFxFields(CameraPuppet p, List<FxEntry> fx)
        {
            // Entries and components are matched by index, and the shorter list bounds the loop.
            for (int i = 0; i < fx.Count && i < p.Fx.Count; i++)
            {
                MonoBehaviour c = p.Fx[i];
                if (c == null) continue;
                Type t = c.GetType();
                foreach (KeyValuePair<string, object> kv in fx[i].Fields)
                {
                    FieldInfo fi = null;
                    for (Type ty = t; ty != null && fi == null; ty = ty.BaseType)
                        fi = ty.GetField(kv.Key, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    // Only fields that FxCodec lists for the component type are written, whatever
                    // else the host sent.
                    if (fi == null || Array.IndexOf(FxCodec.GetFields(t), fi) < 0) continue;
                    try
                    {
                        object v = kv.Value;
                        // Null cannot go into a value-type field, so it is skipped; integer values
                        // are converted for enum fields, and other mismatched types are skipped.
                        if (v == null && fi.FieldType.IsValueType) continue;
                        if (v != null && !fi.FieldType.IsAssignableFrom(v.GetType()))
                        {
                            if (fi.FieldType.IsEnum) v = Enum.ToObject(fi.FieldType, Convert.ToInt32(v));
                            else continue;
                        }
                        fi.SetValue(c, v);
                    }
                    catch { }
                }
                if (c.enabled != fx[i].Enabled) c.enabled = fx[i].Enabled;

                // A parameterless UpdateParameters, public or not, is called only on active
                // objects, and any exception it throws is ignored.
                MethodInfo upd = t.GetMethod("UpdateParameters", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (upd != null && c.gameObject.activeInHierarchy)
                {
                    try { upd.Invoke(c, null); } catch { }
                }
            }
        }

        // ---- Audio -------------------------------------------------------------

        private void ApplyAudio(Entity e)
        {
            // Bits 1 and 2 drive playback, 1 and 3 volume, 4 filters. An unknown clip def returns
            // before Dirty is cleared, so playback is retried, while filters and volume were
            // already applied.
            AudioState st = (AudioState)e.State;
            AudioPuppet p = e.Puppet as AudioPuppet;
            if (p == null)
            {
                p = new AudioPuppet();
                p.GO = new GameObject("A" + e.Id);
                p.GO.transform.parent = Root.transform;
                p.Src = p.GO.AddComponent<AudioSource>();
                p.Src.playOnAwake = false;
                // A 2D source that ignores reverb zones, listener effects and listener pause.
                p.Src.spatialBlend = 0f;
                p.Src.bypassReverbZones = true;
                p.Src.bypassListenerEffects = true;
                p.Src.ignoreListenerPause = true;
                e.Puppet = p;
            }
            uint d = e.Dirty;

            if ((d & (1u << 4)) != 0) ApplyFilters(p, st.Filters);
            if ((d & ((1u << 3) | (1u << 1))) != 0) ApplyVolume(p, st);

            if ((d & ((1u << 1) | (1u << 2))) != 0)
            {
                AudioClip clip;
                if (!TryClip(st.ClipId, out clip)) return;               // keep pending
                p.Src.loop = st.Loop;
                if (st.PlayState == 1)
                {
                    // A new token or a different clip restarts playback; the same token only
                    // resumes a paused source.
                    if (st.Token != p.Token || p.Src.clip != clip)
                    {
                        p.Token = st.Token;
                        p.Src.clip = clip;
                        if (clip != null)
                        {
                            // Start at the host's play position plus the estimated latency;
                            // a clip that would already be over is not started.
                            float at = st.Time + LatencyEstimate;
                            // Example: host time 3.2 s plus 0.05 latency is 3.25; a looping 2 s
                            // clip starts at 1.25, while a non-looping 3 s clip is not started
                            // because 3.25 is past 2.98.
                            if (st.Loop && clip.length > 0.01f) at %= clip.length;
                            if (at > clip.length - 0.02f) at = -1f;
                            if (at >= 0f) { p.Src.time = Mathf.Max(0f, at); p.Src.Play(); }
                        }
                    }
                    else if (p.AppliedState == 2) p.Src.UnPause();
                }
                else if (st.PlayState == 2)
                {
                    // Pause only an actually playing source.
                    if (p.Src.isPlaying) p.Src.Pause();
                }
                else { if (p.Src.isPlaying) p.Src.Stop(); }
                // Recorded even when nothing changed, so a later play can tell whether to unpause.
                p.AppliedState = st.PlayState;
            }

            e.Dirty = 0;
        }

        // Volume follows the game's per-type fader; also re-applied periodically so
        // fader changes take effect.
        private void ApplyVolume(AudioPuppet p, AudioState st)
        {
            // Volume is host volume times the game's type volume for the state's mask times
            // MasterVolume, clamped to 0..1: 0.8 times 0.5 times 1 gives 0.4. A missing or
            // throwing source for the type volume counts as 1.
            float tf = 1f;
            SystemAudio sa = SingletonAuto<SystemAudio>.m_instance;
            if (sa != null) { try { tf = sa.GetTypeVolume(st.TypeMask); } catch { tf = 1f; } }
            p.Src.volume = Mathf.Clamp01(st.Volume * tf * MasterVolume);
            p.Src.pitch = st.Pitch;
            p.Src.panStereo = st.Pan;
        }

        private static void ApplyFilters(AudioPuppet p, byte[] blob)
        {
            // An empty blob leaves the filters as they were. Otherwise a mask byte selects filters
            // by bit (1 low pass, 2 high pass, 4 echo, 8 chorus, 16 distortion, 32 reverb), and
            // their values follow in that order. Filters not selected are disabled but remain on
            // the object.
            if (blob == null || blob.Length == 0) return;
            ByteReader r = new ByteReader(blob, 0, blob.Length);
            int mask = r.U8();
            GameObject go = p.GO;
            if ((mask & 1) != 0)
            {
                if (p.Lp == null) p.Lp = go.AddComponent<AudioLowPassFilter>();
                p.Lp.enabled = true;
                p.Lp.cutoffFrequency = r.F32();
                p.Lp.lowpassResonanceQ = r.F32();
            }
            else if (p.Lp != null) p.Lp.enabled = false;
            if ((mask & 2) != 0)
            {
                if (p.Hp == null) p.Hp = go.AddComponent<AudioHighPassFilter>();
                p.Hp.enabled = true;
                p.Hp.cutoffFrequency = r.F32();
                p.Hp.highpassResonanceQ = r.F32();
            }
            else if (p.Hp != null) p.Hp.enabled = false;
            if ((mask & 4) != 0)
            {
                if (p.Echo == null) p.Echo = go.AddComponent<AudioEchoFilter>();
                p.Echo.enabled = true;
                p.Echo.delay = r.F32(); p.Echo.decayRatio = r.F32(); p.Echo.dryMix = r.F32(); p.Echo.wetMix = r.F32();
            }
            else if (p.Echo != null) p.Echo.enabled = false;
            if ((mask & 8) != 0)
            {
                if (p.Chorus == null) p.Chorus = go.AddComponent<AudioChorusFilter>();
                p.Chorus.enabled = true;
                p.Chorus.delay = r.F32(); p.Chorus.depth = r.F32(); p.Chorus.dryMix = r.F32();
                p.Chorus.wetMix1 = r.F32(); p.Chorus.wetMix2 = r.F32(); p.Chorus.wetMix3 = r.F32(); p.Chorus.rate = r.F32();
            }
            else if (p.Chorus != null) p.Chorus.enabled = false;
            if ((mask & 16) != 0)
            {
                if (p.Dist == null) p.Dist = go.AddComponent<AudioDistortionFilter>();
                p.Dist.enabled = true;
                p.Dist.distortionLevel = r.F32();
            }
            else if (p.Dist != null) p.Dist.enabled = false;
            if ((mask & 32) != 0)
            {
                if (p.Reverb == null) p.Reverb = go.AddComponent<AudioReverbFilter>();
                p.Reverb.enabled = true;
                p.Reverb.reverbPreset = (AudioReverbPreset)r.U8();
            }
            else if (p.Reverb != null) p.Reverb.enabled = false;
        }
    }
}

/*
 * Once per call to Capture, walks the live Unity scene and mirrors it into HostEntity objects.
 * There is one global entity plus lists of cameras, materials, renderers and audio sources, each
 * keyed by the Unity instance id of its source object. Each pass compares freshly read values with
 * the entity's stored state and calls Mark with a field-group index and the current Tick only when
 * something differs. Shared resources such as meshes, shaders, textures, fonts and clips become
 * ids through Defs, and each entity lists the ids it uses in DefRefs. Static hooks feed mesh
 * updates and newly enabled renderers between passes, but only while an instance is Active.
 * Removal takes two steps: Destroy when the source is gone, then ForgetDestroyed takes the entity
 * out of its list once CanForget allows it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using CrawlOnline.Net;
using CrawlOnline.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CrawlOnline.Host
{
    /// <summary>
    /// The host-side "graphics server": turns live Unity state into replicated entities.
    /// Runs on the main thread right after each fixed physics step (host). All Unity API calls
    /// happen here; the networking layer only sees immutable snapshots.
    /// </summary>
    public sealed class SceneCapture
    {
        // ---------------- static change reporters (called by patches) ----------------
        public static readonly Dictionary<int, int> OwnerOverrides = new Dictionary<int, int>();

        /// <summary>
        /// Keyed by mesh instance id and static so OnMeshUpdated can reach it without an instance.
        /// The constructor and Dispose both clear it, and PruneMeshCache drops entries whose mesh
        /// has been destroyed.
        /// </summary>
        internal static readonly Dictionary<int, MeshInfo> s_meshCache = new Dictionary<int, MeshInfo>();
        /// <summary>
        /// Renderers queued by OnPlaneEnabled; DiscoverRenderers registers and empties it at the
        /// start of the next Capture. Duplicates do no harm because Register skips instance ids it
        /// already knows.
        /// </summary>
        internal static readonly List<Renderer> s_pendingRegs = new List<Renderer>();

        /// <summary>
        /// Only flags a mesh already in the cache. An unseen mesh is ignored here and is read in
        /// full the first time GetMeshInfo meets it, because a new MeshInfo starts Dirty.
        /// </summary>
        internal static void OnMeshUpdated(Mesh mesh)
        {
            if (Active == null || mesh == null) return;
            MeshInfo mi;
            if (s_meshCache.TryGetValue(mesh.GetInstanceID(), out mi)) mi.Dirty = true;
        }

        /// <summary>
        /// Queues the component's Renderer, if it has one, for registration; Register later drops
        /// anything that is not a MeshRenderer.
        /// </summary>
        internal static void OnPlaneEnabled(Component c)
        {
            if (Active == null || c == null) return;
            Renderer r = c.GetComponent<Renderer>();
            if (r != null) s_pendingRegs.Add(r);
        }

        /// <summary>Cached geometry id and colour info of a mesh, keyed by mesh instance.
        /// Mesh property getters allocate a fresh array on every call, so we read them once and only
        /// re-read when the mesh is marked dirty (procedural updates just flip the dirty flag).</summary>
        internal sealed class MeshInfo
        {
            /// <summary>
            /// Held so PruneMeshCache can spot destroyed meshes: Unity's overloaded == makes this
            /// reference compare equal to null once the mesh is destroyed.
            /// </summary>
            public Mesh Mesh;
            /// <summary>
            /// Id from Defs.GetGeomId, or 0 when the mesh has no vertices or more than 65535 of
            /// them.
            /// </summary>
            public int GeomId;
            /// <summary>
            /// True when every vertex colour equals the first, or when the colour array is not one
            /// per vertex; Color then stands for the whole mesh.
            /// </summary>
            public bool Uniform = true;
            public Color32 Color = new Color32(255, 255, 255, 255);
            /// <summary>
            /// Starts true so the first GetMeshInfo call reads the mesh.
            /// </summary>
            public bool Dirty = true;
        }

        // ---------------- instance state ----------------
        public static SceneCapture Active { get; private set; }

        /// <summary>
        /// Resolves shaders, textures, fonts, clips and geometry to ids. Throughout this class an
        /// id of 0 means none, and only ids above 0 are added to DefRefs.
        /// </summary>
        public readonly HostDefs Defs = new HostDefs();
        /// <summary>
        /// Fixed at id 0; NewEntity starts numbering at 1, so no other entity shares it.
        /// </summary>
        public readonly HostEntity Global;
        public readonly List<HostEntity> Cameras = new List<HostEntity>();
        public readonly List<HostEntity> Materials = new List<HostEntity>();
        public readonly List<HostEntity> Renderers = new List<HostEntity>();
        public readonly List<HostEntity> Audio = new List<HostEntity>();
        /// <summary>
        /// Each dictionary maps a Unity instance id to its entity alongside the matching public
        /// list. The dictionary entry is removed at Destroy, while the list keeps the entity until
        /// ForgetDestroyed.
        /// </summary>
        private readonly Dictionary<int, HostEntity> m_camById = new Dictionary<int, HostEntity>();
        private readonly Dictionary<int, HostEntity> m_matById = new Dictionary<int, HostEntity>();
        private readonly Dictionary<int, HostEntity> m_rendById = new Dictionary<int, HostEntity>();
        private readonly Dictionary<int, HostEntity> m_audioById = new Dictionary<int, HostEntity>();
        /// <summary>
        /// Incremented for every new entity and never reused within this instance.
        /// </summary>
        private int m_nextId = 1;

        /// <summary>
        /// Incremented once per Capture. Every Mark and Destroy in a pass uses this value, and all
        /// the periodic intervals below count in these ticks.
        /// </summary>
        public int Tick { get; private set; }
        /// <summary>
        /// Number of renderers CaptureRenderer reported visible in the last pass.
        /// </summary>
        public int VisibleRenderers { get; private set; }
        public double LastCaptureMs { get; private set; }

        /// <summary>
        /// Returns 0 for null or for a camera CaptureCameras has not yet seen, rather than
        /// throwing.
        /// </summary>
        public int CameraEntityId(Camera cam)
        {
            if (cam == null) return 0;
            HostEntity e;
            return m_camById.TryGetValue(cam.GetInstanceID(), out e) ? e.Id : 0;
        }

        // ctor ---------------------------------------------------------------
        public SceneCapture()
        {
            // Built directly with id 0 rather than through NewEntity.
            Global = new HostEntity(0, (int)EntityKind.Global);
            // Property names are turned into shader property ids once. State records the index
            // into these arrays (TexIdx, VecIdx and so on), so their order follows Proto's name
            // arrays.
            m_texIds = ToIds(Proto.TexProps);
            m_vecIds = ToIds(Proto.VecProps);
            m_floatIds = ToIds(Proto.FloatProps);
            m_matrixIds = ToIds(Proto.MatrixProps);
            // Callbacks handed to FxCodec.WriteValue. Besides returning the id, they record a
            // packed shader or texture reference into m_fxRefsTarget while WriteEffects runs for a
            // camera; outside that window the target is null and nothing is recorded.
            m_shaderIdFn = s =>
            {
                int id = Defs.GetShaderId(s);
                if (id > 0 && m_fxRefsTarget != null) m_fxRefsTarget.Add(HostEntity.PackDef((int)DefKind.Shader, id));
                return id;
            };
            m_texIdFn = t =>
            {
                int id = Defs.GetTextureId(t);
                if (id > 0 && m_fxRefsTarget != null) m_fxRefsTarget.Add(HostEntity.PackDef((int)DefKind.Texture, id));
                return id;
            };
            // The static caches may still hold data from an earlier instance, so they are emptied
            // before this one becomes Active and starts receiving hook calls.
            s_meshCache.Clear();
            s_pendingRegs.Clear();
            Active = this;
        }

        /// <summary>
        /// Clears Active only if it still points here, so disposing an older instance after a newer
        /// one exists leaves the newer one's hooks on.
        /// </summary>
        public void Dispose()
        {
            if (ReferenceEquals(Active, this)) Active = null;
            s_meshCache.Clear();
            s_pendingRegs.Clear();
        }

        private static int[] ToIds(string[] names)
        {
            var ids = new int[names.Length];
            for (int i = 0; i < names.Length; i++) ids[i] = Shader.PropertyToID(names[i]);
            return ids;
        }

        // ---------------- capture (host, once per fixed step) ----------------
        private readonly int[] m_texIds, m_vecIds, m_floatIds, m_matrixIds;
        private int m_nextDiscoveryTick;
        private int m_nextAudioDiscoveryTick;

        /// <summary>
        /// Order matters. Cameras are captured before the global camera ids that look them up, and
        /// discovery runs before renderer capture. Player roots are filled before owners are
        /// computed. Renderers run before materials, so CaptureMaterials sees LastRefTick equal to
        /// Tick for every material referenced in this pass.
        /// </summary>
        public void Capture()
        {
            var sw = Stopwatch.StartNew();
            Tick++;
            CaptureGlobal();
            CaptureCameras();
            CaptureGlobalCameras();
            DiscoverRenderers();
            // populate SystemPlayers before any renderer is captured (FindOwner uses it)
            try { UpdatePlayerRoots(); } catch { }
            CaptureRenderers();
            CaptureMaterials();
            CaptureAudio();
            // periodic mesh cache prune (~every 10s) so it doesn't retain ~100 held-but-inactive meshes
            if (Tick >= m_nextMeshPruneTick) { m_nextMeshPruneTick = Tick + 600; PruneMeshCache(); }
            LastCaptureMs = sw.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Starts at 0, so Capture prunes on its first tick and then every 600 ticks.
        /// </summary>
        private int m_nextMeshPruneTick;

        /// <summary>
        /// SourceIid lets the entity be removed from its lookup dictionary at Destroy. Extra holds
        /// the per-kind Unity references (CamExtra, RendExtra, MatExtra or AudioExtra).
        /// </summary>
        private HostEntity NewEntity(int kind, int iid, object extra)
        {
            return new HostEntity(m_nextId++, kind) { SourceIid = iid, Extra = extra };
        }

        // ----- global ------------------------------------------------------
        private void CaptureGlobal()
        {
            // Screen size changes go out under Mark index 1 and the skybox material id under index
            // 2.
            var g = (GlobalState)Global.State;
            if (g.ScreenW != Screen.width || g.ScreenH != Screen.height)
            {
                g.ScreenW = Screen.width; g.ScreenH = Screen.height; Global.Mark(1, Tick);
            }
            Material skybox = RenderSettings.skybox;
            // Going through MaterialEntity also refreshes the skybox's LastRefTick, which keeps it
            // clear of the 900-tick idle rule in CaptureMaterials.
            int sky = skybox != null ? MaterialEntity(skybox).Id : 0;
            if (sky != g.SkyMatId) { g.SkyMatId = sky; Global.Mark(2, Tick); }
        }

        private void CaptureGlobalCameras()
        {
            var g = (GlobalState)Global.State;
            int mainId = 0, menuId = 0;
            // An exception from SystemMain leaves both ids at 0; if they differ from the stored
            // ids, that is published like any other change.
            try
            {
                mainId = CameraEntityId(SystemMain.GetCameraMain());
                menuId = CameraEntityId(SystemMain.GetCameraMenu());
            }
            catch { }
            if (mainId != g.GameCamId || menuId != g.MenuCamId)
            {
                g.GameCamId = mainId; g.MenuCamId = menuId; Global.Mark(3, Tick);
            }
        }

        // ----- cameras ----------------------------------------------------
        private sealed class CamExtra
        {
            public Camera C;
            /// <summary>
            /// Set to Tick whenever the camera appears in Camera.allCameras, which lists only
            /// enabled cameras; an older value means the camera was absent this pass.
            /// </summary>
            public int SeenTick;
            /// <summary>
            /// Starts at 0, so effects are scanned on the camera's first pass.
            /// </summary>
            public int NextFxTick;
            /// <summary>
            /// Packed shader and texture def refs collected by the last effect scan and copied into
            /// DefRefs.
            /// </summary>
            public readonly List<int> FxRefs = new List<int>();
        }

        /// <summary>
        /// Runs two passes. The first creates or refreshes an entity for every camera Unity lists
        /// this frame. The second destroys entities whose camera object is gone, and marks cameras
        /// not listed this tick as disabled under group 1 without destroying them, so they can
        /// return.
        /// </summary>
        private void CaptureCameras()
        {
            Camera[] all = Camera.allCameras;
            for (int i = 0; i < all.Length; i++)
            {
                Camera cam = all[i];
                if (cam == null) continue;
                int iid = cam.GetInstanceID();
                HostEntity e;
                if (!m_camById.TryGetValue(iid, out e))
                {
                    e = NewEntity((int)EntityKind.Camera, iid, new CamExtra { C = cam });
                    m_camById[iid] = e;
                    Cameras.Add(e);
                }
                var x = (CamExtra)e.Extra;
                x.SeenTick = Tick;
                CaptureCamera(e, x, cam);
            }
            for (int i = 0; i < Cameras.Count; i++)
            {
                HostEntity e = Cameras[i];
                if (e.Destroyed) continue;
                var x = (CamExtra)e.Extra;
                // The entity stays in Cameras until ForgetDestroyed; only the lookup entry goes
                // now.
                if (x.C == null) { e.Destroy(Tick); m_camById.Remove(e.SourceIid); continue; }
                if (x.SeenTick != Tick)
                {
                    var st = (CameraState)e.State;
                    if (st.Enabled) { st.Enabled = false; e.Mark(1, Tick); }
                }
            }
        }

        /// <summary>
        /// Mark groups are 1 for the enabled flag and projection and clear settings, 2 for
        /// orthographic size, 3 for the transform, and 4 for the encoded image-effect bytes. All
        /// comparisons are exact, so any float change re-marks its group.
        /// </summary>
        private void CaptureCamera(HostEntity e, CamExtra x, Camera cam)
        {
            var st = (CameraState)e.State;
            float depth = cam.depth;
            int mask = cam.cullingMask;
            int flags = (int)cam.clearFlags;
            Color bg = cam.backgroundColor;
            bool ortho = cam.orthographic;
            float near = cam.nearClipPlane, far = cam.farClipPlane, fov = cam.fieldOfView;
            Rect rect = cam.rect;
            // A stored Enabled of false forces group 1 out again when the camera reappears, even
            // if no setting changed.
            if (!st.Enabled || st.Depth != depth || st.CullingMask != mask || st.ClearFlags != flags ||
                st.Bg != bg || st.Ortho != ortho || st.Near != near || st.Far != far || st.Fov != fov || st.Rect != rect)
            {
                st.Enabled = true;
                st.Depth = depth; st.CullingMask = mask; st.ClearFlags = flags; st.Bg = bg;
                st.Ortho = ortho; st.Near = near; st.Far = far; st.Fov = fov; st.Rect = rect;
                e.Mark(1, Tick);
            }
            float orthoSize = cam.orthographicSize;
            if (orthoSize != st.OrthoSize) { st.OrthoSize = orthoSize; e.Mark(2, Tick); }
            Transform t = cam.transform;
            Vector3 pos = t.position;
            Quaternion rot = t.rotation;
            // Components are compared one by one because Unity's Vector3 and Quaternion == use an
            // approximate test; the exact check also catches tiny movements.
            if (pos.x != st.Pos.x || pos.y != st.Pos.y || pos.z != st.Pos.z ||
                rot.x != st.Rot.x || rot.y != st.Rot.y || rot.z != st.Rot.z || rot.w != st.Rot.w)
            {
                st.Pos = pos; st.Rot = rot; e.Mark(3, Tick);
            }
            // image effects (every 3 ticks; reflection is costly)
            if (Tick >= x.NextFxTick)
            {
                // Scans on the first pass and then every third tick for this camera; for example,
                // a scan at tick 7 schedules the next for tick 10.
                x.NextFxTick = Tick + 3;
                x.FxRefs.Clear();
                // Points the Defs callbacks at this camera's list only for the duration of
                // WriteEffects, so they record nothing outside this scan.
                m_fxRefsTarget = x.FxRefs;
                // m_scratch is also used by the audio filter encoder. It is reset before each use
                // and copied out with ToArray only when the bytes differ from st.Fx.
                m_scratch.Reset();
                WriteEffects(cam, m_scratch);
                m_fxRefsTarget = null;
                // BytesEqual reads st.Fx.Length, so CameraState must hold a non-null Fx array
                // here.
                if (!BytesEqual(st.Fx, m_scratch)) { st.Fx = m_scratch.ToArray(); e.Mark(4, Tick); }
                // DefRefs are replaced only on scan ticks; between scans they keep the previous
                // list.
                e.DefRefs.Clear();
                e.DefRefs.AddRange(x.FxRefs);
            }
        }

        private readonly ByteWriter m_scratch = new ByteWriter(2048);
        /// <summary>
        /// Non-null only while WriteEffects is running for a camera.
        /// </summary>
        private List<int> m_fxRefsTarget;
        private readonly Func<Shader, int> m_shaderIdFn;
        private readonly Func<Texture, int> m_texIdFn;

        /// <summary>
        /// Writes a one-byte count, then for each image-effect component its full type name, its
        /// enabled flag and a one-byte field count. Each field follows as its name plus either
        /// FxCodec's encoding or a single 0 byte when skipped. The count byte is written as a
        /// placeholder and patched at the end, because the number of qualifying components is only
        /// known after the loop.
        /// </summary>
        private void WriteEffects(Camera cam, ByteWriter w)
        {
            MonoBehaviour[] comps = cam.GetComponents<MonoBehaviour>();
            int countPos = w.Position;
            w.U8(0);
            int n = 0;
            for (int i = 0; i < comps.Length; i++)
            {
                MonoBehaviour c = comps[i];
                if (c == null) continue;
                Type t = c.GetType();
                if (!FxCodec.IsImageEffect(t)) continue;
                w.Str(t.FullName);
                w.Bool(c.enabled);
                FieldInfo[] fields = FxCodec.GetFields(t);
                w.U8(fields.Length);
                for (int f = 0; f < fields.Length; f++)
                {
                    FieldInfo fi = fields[f];
                    w.Str(fi.Name);
                    object v;
                    try { v = fi.GetValue(c); } catch { v = null; }
                    byte tc = FxCodec.TypeCode(fi.FieldType);
                    // For shader, texture, float-array and string fields a null value still goes
                    // to WriteValue, which then receives null. Other null values and unsupported
                    // types (type code 0) become a lone 0 byte.
                    if (v == null && tc != FxCodec.TShader && tc != FxCodec.TTexture && tc != FxCodec.TFloatArray && tc != FxCodec.TString)
                    {
                        tc = 0;
                    }
                    if (tc == 0) { w.U8(0); continue; }
                    FxCodec.WriteValue(w, tc, v, m_shaderIdFn, m_texIdFn);
                }
                // Stops at 255 components so the count fits in the placeholder byte.
                if (++n >= 255) break;
            }
            // Saves the end, rewrites the count byte at countPos, then moves back so later writes
            // append after the effects.
            int end = w.Position;
            w.Position = countPos;
            w.U8(n);
            w.Position = end;
        }

        /// <summary>
        /// Compares a stored array with the first Length bytes of the writer's buffer without
        /// allocating. The buffer can be longer than Length, so only Length counts.
        /// </summary>
        private static bool BytesEqual(byte[] a, ByteWriter b)
        {
            if (a.Length != b.Length) return false;
            int n = a.Length;
            byte[] buf = b.Buffer;
            for (int i = 0; i < n; i++) if (a[i] != buf[i]) return false;
            return true;
        }

        // ----- renderers ----------------------------------------------------
        private sealed class RendExtra
        {
            /// <summary>
            /// Unity references cached at registration to avoid repeated lookups; MF and TM are
            /// read only once, so a filter or text mesh added later is not seen.
            /// </summary>
            public Renderer R;
            public GameObject GO;
            public Transform T;
            public MeshFilter MF;
            public TextMesh TM;
        }

        /// <summary>
        /// Registers queued renderers every tick, then every 15 ticks runs a full search for
        /// MeshRenderer objects. FindObjectsOfType returns only active objects, so inactive
        /// renderers are found later or through the queue.
        /// </summary>
        private void DiscoverRenderers()
        {
            // immediate path for renderers whose game object just activated (Revelation's camera-plane
            // pattern) — the discovery loop alone would leave their material block empty for 15 ticks
            for (int i = 0; i < s_pendingRegs.Count; i++) Register(s_pendingRegs[i]);
            s_pendingRegs.Clear();
            // The queue is drained on every tick, before this early return.
            if (Tick < m_nextDiscoveryTick) return;
            m_nextDiscoveryTick = Tick + 15; // catch anything created between patched spawn paths
            Object[] all = Object.FindObjectsOfType(typeof(MeshRenderer));
            for (int i = 0; i < all.Length; i++) Register((MeshRenderer)all[i]);
        }

        /// <summary>
        /// Rebuilds the four slot roots every tick: slot i holds the transform of player i's
        /// GameObject when that player is active, otherwise null. Capture swallows any exception,
        /// so slots after a failing one keep their values from the previous tick.
        /// </summary>
        private void UpdatePlayerRoots()
        {
            for (int i = 0; i < m_playerRoots.Length; i++)
            {
                m_playerRoots[i] = null;
                PlayerData pd = SystemPlayers.GetPlayer(i);
                if (pd != null && pd.IsActive && pd.GameObject != null) m_playerRoots[i] = pd.GameObject.transform;
            }
        }

        /// <summary>
        /// Walks at most 10 transforms, starting with the renderer's own and going up through its
        /// parents. At each level an OwnerOverrides entry for that game object wins, otherwise a
        /// match with a player root returns slot + 1, and 0 comes back when nothing matches. For
        /// example, a renderer three levels below slot 1's root returns 2.
        /// </summary>
        private int FindOwner(Transform t, GameObject go)
        {
            // Read once so the dictionary lookup is skipped entirely when there are no overrides.
            bool hasOverrides = OwnerOverrides.Count > 0;
            for (int hops = 0; t != null && hops < 10; hops++, t = t.parent)
            {
                int ov;
                if (hasOverrides && OwnerOverrides.TryGetValue(t.gameObject.GetInstanceID(), out ov)) return ov;
                for (int p = 0; p < m_playerRoots.Length; p++)
                    if (m_playerRoots[p] != null && m_playerRoots[p] == t) return p + 1;
            }
            return 0;
        }
        /// <summary>
        /// Indexed by player slot 0 to 3; FindOwner reports slot + 1, leaving 0 for no owner.
        /// </summary>
        private readonly Transform[] m_playerRoots = new Transform[4];

        /// <summary>
        /// Ignores null, non-MeshRenderer and already-known renderers, so repeated calls for the
        /// same object are harmless.
        /// </summary>
        private void Register(Renderer r)
        {
            if (r == null || !(r is MeshRenderer)) return;
            int iid = r.GetInstanceID();
            if (m_rendById.ContainsKey(iid)) return;
            var x = new RendExtra { R = r, GO = r.gameObject, T = r.transform, MF = r.gameObject.GetComponent<MeshFilter>(), TM = r.gameObject.GetComponent<TextMesh>() };
            HostEntity e = NewEntity((int)EntityKind.Renderer, iid, x);
            m_rendById[iid] = e;
            Renderers.Add(e);
        }

        /// <summary>
        /// Destroys entities whose renderer or game object has been destroyed, and counts those
        /// that CaptureRenderer reports visible.
        /// </summary>
        private void CaptureRenderers()
        {
            int visible = 0;
            for (int i = 0; i < Renderers.Count; i++)
            {
                HostEntity e = Renderers[i];
                if (e.Destroyed) continue;
                var x = (RendExtra)e.Extra;
                if (x.R == null || x.GO == null) { e.Destroy(Tick); m_rendById.Remove(e.SourceIid); continue; }
                if (CaptureRenderer(e, x)) visible++;
            }
            VisibleRenderers = visible;
        }

        private readonly List<int> m_tmpIds = new List<int>(8);
        private readonly TextParams m_tmpText = new TextParams();

        /// <summary>
        /// Mark groups are 1 for visibility, text flag, layer and sorting; 2 position; 3 and 4
        /// rotation-scale; 5 geometry id; 6 vertex colour; 7 material ids; 8 property block; 9 text
        /// parameters; and 10 owner. When not visible it returns false right after group 1, leaving
        /// everything else, DefRefs included, untouched.
        /// </summary>
        private bool CaptureRenderer(HostEntity e, RendExtra x)
        {
            var st = (RendererState)e.State;
            Renderer r = x.R;
            // isVisible is Unity's flag for being rendered by some camera, so an enabled renderer
            // that no camera draws counts as not visible.
            bool vis = r.enabled && x.GO.activeInHierarchy && r.isVisible;
            bool text = x.TM != null;
            int layer = x.GO.layer;
            int slayer = r.sortingLayerID, sorder = r.sortingOrder;
            if (vis != st.Visible || text != st.IsText || layer != st.Layer || slayer != st.SortingLayerId || sorder != st.SortingOrder)
            {
                st.Visible = vis; st.IsText = text; st.Layer = layer;
                st.SortingLayerId = slayer; st.SortingOrder = sorder; e.Mark(1, Tick);
            }
            if (!vis) return false;
            e.DefRefs.Clear();

            // Recomputed on every visible tick because the player roots can change from tick to
            // tick.
            int owner = FindOwner(x.T, x.GO);
            // boss/escort traps reuse the player MB scripts on shared prefabs and team 3 never updates the
            // slot roots, so they'd register as a teammate's hitbox/hurtbox — strip the shared-body layers
            // (crawl-mp#143)
            if (owner >= 1 && owner <= 4 && (layer == 17 || layer == 5)) owner = 0;
            if (owner != st.Owner) { st.Owner = owner; e.Mark(10, Tick); }
            // The world matrix is split into translation and two rotation-scale subsets, so a move
            // without rotation marks only group 2.
            Matrix4x4 m = x.T.localToWorldMatrix;
            Vector3 pos = new Vector3(m.m03, m.m13, m.m23);
            if (pos.x != st.Pos.x || pos.y != st.Pos.y || pos.z != st.Pos.z) { st.Pos = pos; e.Mark(2, Tick); }
            // Group 3 holds the x/y 2x2 block, so a rotation about z or a planar scale touches
            // only this group; the terms involving z go to group 4.
            if (m.m00 != st.M00 || m.m01 != st.M01 || m.m10 != st.M10 || m.m11 != st.M11)
            { st.M00 = m.m00; st.M01 = m.m01; st.M10 = m.m10; st.M11 = m.m11; e.Mark(3, Tick); }
            if (m.m02 != st.M02 || m.m12 != st.M12 || m.m20 != st.M20 || m.m21 != st.M21 || m.m22 != st.M22)
            { st.M02 = m.m02; st.M12 = m.m12; st.M20 = m.m20; st.M21 = m.m21; st.M22 = m.m22; e.Mark(4, Tick); }

            if (!text)
            {
                // Uses sharedMesh, so no mesh copy is made. A missing filter or mesh gives
                // geometry 0 with uniform white.
                Mesh mesh = x.MF != null ? x.MF.sharedMesh : null;
                int gid = 0;
                bool uni = true;
                Color32 col = new Color32(255, 255, 255, 255);
                if (mesh != null)
                {
                    // GetMeshInfo re-reads the mesh only when it is dirty, so an unchanged mesh
                    // costs one dictionary lookup.
                    MeshInfo mi = GetMeshInfo(mesh);
                    gid = mi.GeomId;
                    uni = mi.Uniform;
                    col = mi.Color;
                }
                if (gid != st.GeomId) { st.GeomId = gid; e.Mark(5, Tick); }
                if (uni != st.UniformColor || col.r != st.Color.r || col.g != st.Color.g || col.b != st.Color.b || col.a != st.Color.a)
                { st.UniformColor = uni; st.Color = col; e.Mark(6, Tick); }
                if (gid > 0) e.DefRefs.Add(HostEntity.PackDef((int)DefKind.Geom, gid));
            }
            else
            {
                // Fields are gathered into the reused m_tmpText and compared with st.Text as a
                // whole. Only on a difference are they copied across, so the TextParams object in
                // state is kept and updated in place.
                TextMesh tm = x.TM;
                TextParams tp = m_tmpText;
                tp.Text = tm.text ?? "";
                // Text over 2000 characters is cut to its first 2000 before comparison, so changes
                // past that point do not mark group 9.
                if (tp.Text.Length > 2000) tp.Text = tp.Text.Substring(0, 2000);
                tp.FontId = Defs.GetFontId(tm.font);
                tp.FontSize = tm.fontSize;
                tp.FontStyle = (int)tm.fontStyle;
                tp.CharacterSize = tm.characterSize;
                tp.LineSpacing = tm.lineSpacing;
                tp.Anchor = (int)tm.anchor;
                tp.Alignment = (int)tm.alignment;
                tp.TabSize = tm.tabSize;
                tp.RichText = tm.richText;
                tp.OffsetZ = tm.offsetZ;
                tp.Color = tm.color;
                if (!tp.SameAs(st.Text)) { st.Text.CopyFrom(tp); e.Mark(9, Tick); }
                if (tp.FontId > 0) e.DefRefs.Add(HostEntity.PackDef((int)DefKind.Font, tp.FontId));
            }

            // materials
            m_tmpIds.Clear();
            // Text renderers send every shared material slot, while mesh renderers send only
            // sharedMaterial, which is the first slot. Null slots become 0, and each
            // MaterialEntity call stamps that material's LastRefTick.
            if (text)
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) m_tmpIds.Add(mats[i] != null ? MaterialEntity(mats[i]).Id : 0);
            }
            else
            {
                Material sm = r.sharedMaterial;
                m_tmpIds.Add(sm != null ? MaterialEntity(sm).Id : 0);
            }
            // Compares the length first, then each element. A new array is stored only on change,
            // so st.Mats never aliases the reused m_tmpIds list.
            bool matChanged = m_tmpIds.Count != st.Mats.Length;
            if (!matChanged) for (int i = 0; i < m_tmpIds.Count; i++) if (m_tmpIds[i] != st.Mats[i]) { matChanged = true; break; }
            if (matChanged) { st.Mats = m_tmpIds.ToArray(); e.Mark(7, Tick); }

            // property block (per-instance overrides, e.g. trap effect hues)
            r.GetPropertyBlock(m_pb);
            // Keeps up to 8 non-zero property block entries in st.BlockIdx and BlockVal, with
            // vectors scanned before floats. Zero values are skipped, so a property set to exactly
            // zero looks the same as one left unset.
            int bc = 0;
            bool bchanged = false;
            if (!m_pb.isEmpty)
            {
                // The state arrays are overwritten in place as the loop goes, so each slot is
                // compared before it is written. An entry differs when it lies beyond the old
                // count or when its index or value changed.
                for (int i = 0; i < m_vecIds.Length && bc < 8; i++)
                {
                    Vector4 v = m_pb.GetVector(m_vecIds[i]);
                    if (v.x != 0 || v.y != 0 || v.z != 0 || v.w != 0)
                    {
                        if (bc >= st.BlockCount || st.BlockIdx[bc] != i || st.BlockVal[bc] != v) bchanged = true;
                        st.BlockIdx[bc] = (byte)i; st.BlockVal[bc] = v; bc++;
                    }
                }
                for (int i = 0; i < m_floatIds.Length && bc < 8; i++)
                {
                    float f = m_pb.GetFloat(m_floatIds[i]);
                    if (f != 0)
                    {
                        Vector4 v = new Vector4(f, 0, 0, 0);
                        // Float entries are stored with index 16 + i; for example, the third float
                        // property (i = 2) is stored as 18 with its value in x.
                        const int FLOAT_BASE = 16; // entry kind: value channel X holds the float
                        if (bc >= st.BlockCount || st.BlockIdx[bc] != FLOAT_BASE + i || st.BlockVal[bc] != v) bchanged = true;
                        st.BlockIdx[bc] = (byte)(FLOAT_BASE + i); st.BlockVal[bc] = v; bc++;
                    }
                }
            }
            // A changed count also counts as a change: 3 entries last tick and 2 now marks group 8
            // even if the first two match. An empty block leaves bc at 0.
            if (bc != st.BlockCount) bchanged = true;
            st.BlockCount = bc;
            if (bchanged) e.Mark(8, Tick);
            return true;
        }

        /// <summary>
        /// Creates a cache entry on first sight, which starts Dirty, and recaptures whenever Dirty
        /// is set. The flag is cleared before CaptureMesh runs.
        /// </summary>
        private MeshInfo GetMeshInfo(Mesh mesh)
        {
            int id = mesh.GetInstanceID();
            MeshInfo mi;
            if (!s_meshCache.TryGetValue(id, out mi)) { mi = new MeshInfo { Mesh = mesh }; s_meshCache[id] = mi; }
            if (mi.Dirty) { mi.Dirty = false; CaptureMesh(mesh, mi); }
            return mi;
        }

        /// <summary>
        /// Reads vertices, uv, colors32 and each submesh's triangles once, builds a 64-bit content
        /// hash and hands it to Defs.GetGeomId together with a GeomDef. A mesh with no vertices or
        /// more than 65535 gets GeomId 0 and keeps its previous Uniform and Color.
        /// </summary>
        private void CaptureMesh(Mesh mesh, MeshInfo mi)
        {
            Vector3[] verts = mesh.vertices;
            int n = verts.Length;
            if (n == 0 || n > 65535) { mi.GeomId = 0; return; }
            Vector2[] uvs = mesh.uv;
            Color32[] cols = mesh.colors32;
            // At least 1, so a mesh reporting zero submeshes still gets one triangle list.
            int sub = Math.Max(1, mesh.subMeshCount);
            int[][] tris = new int[sub][];
            for (int s = 0; s < sub; s++) tris[s] = mesh.GetTriangles(s);
            // compress: detect constant colour arrays
            bool uniform = true;
            // Colours count as uniform when the array has one per vertex and all match the first.
            // An empty or mismatched array leaves uniform true, with the first colour or white.
            Color32 c0 = cols.Length > 0 ? cols[0] : new Color32(255, 255, 255, 255);
            if (cols.Length == n) for (int i = 1; i < n; i++) { Color32 c = cols[i]; if (c.r != c0.r || c.g != c0.g || c.b != c0.b || c.a != c0.a) { uniform = false; break; } }
            bool hasZ = false;
            // HasZ records whether any vertex leaves the z = 0 plane.
            for (int i = 0; i < n; i++) if (verts[i].z != 0) { hasZ = true; break; }
            // hash
            Hash64 h = default(Hash64);
            // The flags word puts HasZ in bit 0 and non-uniform colour in bit 1, so equal
            // positions with different flags hash differently; HasZ with varying colours adds 3.
            h.Add(n); h.Add((hasZ ? 1 : 0) | (uniform ? 0 : 2));
            for (int i = 0; i < n; i++) { h.Add(verts[i].x); h.Add(verts[i].y); h.Add(verts[i].z); }
            // UVs are hashed only when there is one per vertex, the same rule GeomDef uses below.
            if (uvs.Length == n) for (int i = 0; i < n; i++) { h.Add(uvs[i].x); h.Add(uvs[i].y); }
            h.Add(sub);
            for (int s = 0; s < sub; s++)
            {
                h.Add(tris[s].Length);
                for (int t = 0; t < tris[s].Length; t++) h.Add(tris[s][t]);
            }
            // Per-vertex colours are packed as r | g<<8 | b<<16 | a<<24 and hashed only when they
            // vary. A uniform colour stays on MeshInfo and goes out through the renderer's Color
            // instead.
            if (!uniform) for (int i = 0; i < n; i++) h.Add(cols[i].r | ((uint)cols[i].g << 8) | ((uint)cols[i].b << 16) | ((uint)cols[i].a << 24));
            var geom = new GeomDef
            {
                Pos = verts,
                Uv = uvs.Length == n ? uvs : null,
                Tris = tris,
                Colors = uniform ? null : cols,
                HasZ = hasZ,
            };
            mi.GeomId = Defs.GetGeomId(geom, h.Value);
            mi.Uniform = uniform;
            mi.Color = c0;
        }

        /// <summary>
        /// Collects the keys first because a Dictionary cannot be modified while it is being
        /// enumerated.
        /// </summary>
        private void PruneMeshCache()
        {
            var dead = new List<int>();
            foreach (KeyValuePair<int, MeshInfo> kv in s_meshCache)
                if (kv.Value.Mesh == null) dead.Add(kv.Key);
            foreach (int id in dead) s_meshCache.Remove(id);
        }

        // ----- materials ----------------------------------------------------
        private sealed class MatExtra
        {
            public Material M;
            /// <summary>
            /// Tick at which shaderKeywords is next re-read; it starts at 0, so the first capture
            /// reads them.
            /// </summary>
            public int NextKeywordTick;
        }

        /// <summary>
        /// Creates the entity and captures it in full on first reference, so it carries state from
        /// its first tick. Every call stamps LastRefTick with the current Tick.
        /// </summary>
        private HostEntity MaterialEntity(Material m)
        {
            int iid = m.GetInstanceID();
            HostEntity e;
            if (!m_matById.TryGetValue(iid, out e))
            {
                e = NewEntity((int)EntityKind.Material, iid, new MatExtra { M = m });
                ((MaterialState)e.State).Name = m.name;
                m_matById[iid] = e;
                Materials.Add(e);
                CaptureMaterial(e, (MatExtra)e.Extra);
            }
            e.LastRefTick = Tick;
            return e;
        }

        private void CaptureMaterials()
        {
            for (int i = 0; i < Materials.Count; i++)
            {
                HostEntity e = Materials[i];
                if (e.Destroyed) continue;
                var x = (MatExtra)e.Extra;
                // Destroys a material whose object is gone or that no MaterialEntity call has
                // touched for more than 900 ticks; one last referenced at tick 100 goes at tick
                // 1001.
                if (x.M == null || Tick - e.LastRefTick > 900) { e.Destroy(Tick); m_matById.Remove(e.SourceIid); continue; }
                // Only materials referenced this tick are re-read. One created this tick was
                // already captured inside MaterialEntity and is read again here.
                if (e.LastRefTick == Tick) CaptureMaterial(e, x);
            }
        }

        private readonly MaterialPropertyBlock m_pb = new MaterialPropertyBlock();
        /// <summary>
        /// Keyed by shader instance id, or 0 for no shader; each value flags which texture, vector,
        /// float and matrix properties that shader has.
        /// </summary>
        private readonly Dictionary<int, bool[]> m_shaderProps = new Dictionary<int, bool[]>();

        /// <summary>
        /// The flag array is laid out as all texture ids, then vectors, floats and matrices,
        /// matching the ai cursor in CaptureMaterial. It is built from the first material seen with
        /// a given shader and reused for every other material using that shader.
        /// </summary>
        private bool[] ShaderProps(Material m)
        {
            Shader sh = m.shader;
            int key = sh != null ? sh.GetInstanceID() : 0;
            bool[] arr;
            if (m_shaderProps.TryGetValue(key, out arr)) return arr;
            arr = new bool[m_texIds.Length + m_vecIds.Length + m_floatIds.Length + m_matrixIds.Length];
            int k = 0;
            for (int i = 0; i < m_texIds.Length; i++) arr[k++] = m.HasProperty(m_texIds[i]);
            for (int i = 0; i < m_vecIds.Length; i++) arr[k++] = m.HasProperty(m_vecIds[i]);
            for (int i = 0; i < m_floatIds.Length; i++) arr[k++] = m.HasProperty(m_floatIds[i]);
            for (int i = 0; i < m_matrixIds.Length; i++) arr[k++] = m.HasProperty(m_matrixIds[i]);
            m_shaderProps[key] = arr;
            return arr;
        }

        /// <summary>
        /// Mark groups are 1 for shader, render queue and keywords; 2 textures; 3 vectors; 4
        /// floats; and 5 matrices. Each section packs only the properties the shader has, storing
        /// each with its index into Proto's list, and marks its group when any entry or the count
        /// changed.
        /// </summary>
        private void CaptureMaterial(HostEntity e, MatExtra x)
        {
            var st = (MaterialState)e.State;
            Material m = x.M;
            // Shader id and render queue are compared on every call but stored only when something
            // in group 1 changed.
            int shaderId = Defs.GetShaderId(m.shader);
            int rq = m.renderQueue;
            bool changed = shaderId != st.ShaderId || rq != st.RenderQueue;
            if (Tick >= x.NextKeywordTick)
            {
                // Keywords are re-read only every 120 ticks, so a keyword change can take that
                // long to appear.
                x.NextKeywordTick = Tick + 120;
                string[] kw = m.shaderKeywords ?? new string[0];
                bool same = kw.Length == st.Keywords.Length;
                if (same) for (int i = 0; i < kw.Length; i++) if (kw[i] != st.Keywords[i]) { same = false; break; }
                if (!same) { st.Keywords = kw; changed = true; }
            }
            if (changed) { st.ShaderId = shaderId; st.RenderQueue = rq; e.Mark(1, Tick); }
            e.DefRefs.Clear();
            if (shaderId > 0) e.DefRefs.Add(HostEntity.PackDef((int)DefKind.Shader, shaderId));

            bool[] has = ShaderProps(m);
            // ai walks the flag array across all four sections; each loop iteration advances it
            // exactly once, on both the skip and the read branch, or later sections would read the
            // wrong flags.
            int ai = 0;

            // textures
            int ti = 0; bool tc = false;
            for (int i = 0; i < m_texIds.Length; i++)
            {
                if (!has[ai]) { ai++; continue; }
                Texture t = m.GetTexture(m_texIds[i]);
                int td = Defs.GetTextureId(t);
                string name = Proto.TexProps[i];
                // Offset and scale are read by property name rather than id and packed as offset
                // x, offset y, scale x, scale y.
                Vector2 off = m.GetTextureOffset(name), scl = m.GetTextureScale(name);
                Vector4 st4 = new Vector4(off.x, off.y, scl.x, scl.y);
                if (ti >= st.TexCount || st.TexIdx[ti] != i || st.TexId[ti] != td || st.TexST[ti] != st4) tc = true;
                st.TexIdx[ti] = (byte)i; st.TexId[ti] = td; st.TexST[ti] = st4; ti++;
                if (td > 0) e.DefRefs.Add(HostEntity.PackDef((int)DefKind.Texture, td));
                ai++;
            }
            if (ti != st.TexCount) tc = true;
            st.TexCount = ti;
            if (tc) e.Mark(2, Tick);

            // vectors
            int vi = 0; bool vc = false;
            for (int i = 0; i < m_vecIds.Length; i++)
            {
                if (!has[ai]) { ai++; continue; }
                Vector4 v = m.GetVector(m_vecIds[i]);
                if (vi >= st.VecCount || st.VecIdx[vi] != i || st.VecVal[vi] != v) vc = true;
                st.VecIdx[vi] = (byte)i; st.VecVal[vi] = v; vi++;
                ai++;
            }
            if (vi != st.VecCount) vc = true;
            st.VecCount = vi;
            if (vc) e.Mark(3, Tick);

            // floats
            int fi = 0; bool fc = false;
            for (int i = 0; i < m_floatIds.Length; i++)
            {
                if (!has[ai]) { ai++; continue; }
                float f = m.GetFloat(m_floatIds[i]);
                if (fi >= st.FloatCount || st.FloatIdx[fi] != i || st.FloatVal[fi] != f) fc = true;
                st.FloatIdx[fi] = (byte)i; st.FloatVal[fi] = f; fi++;
                ai++;
            }
            if (fi != st.FloatCount) fc = true;
            st.FloatCount = fi;
            if (fc) e.Mark(4, Tick);

            // matrices
            int mi = 0; bool mc = false;
            for (int i = 0; i < m_matrixIds.Length; i++)
            {
                if (!has[ai]) { ai++; continue; }
                Matrix4x4 mx = m.GetMatrix(m_matrixIds[i]);
                if (mi >= st.MatrixCount || st.MatrixIdx[mi] != i || st.MatrixVal[mi] != mx) mc = true;
                st.MatrixIdx[mi] = (byte)i; st.MatrixVal[mi] = mx; mi++;
                ai++;
            }
            if (mi != st.MatrixCount) mc = true;
            st.MatrixCount = mi;
            if (mc) e.Mark(5, Tick);
        }

        // ----- audio ------------------------------------------------------
        private void RegisterAudio(AudioSource s)
        {
            if (s == null) return;
            int iid = s.GetInstanceID();
            if (m_audioById.ContainsKey(iid)) return;
            var x = new AudioExtra { S = s };
            HostEntity e = NewEntity((int)EntityKind.Audio, iid, x);
            m_audioById[iid] = e;
            Audio.Add(e);
        }

        /// <summary>
        /// Registers SystemAudio's sources every tick and rebuilds m_clipInfos from its active
        /// clips, keyed by source instance id. Every 60 ticks it also searches the scene for any
        /// other AudioSource. It then destroys entities whose source is gone and captures the rest.
        /// </summary>
        private void CaptureAudio()
        {
            SystemAudio sys = SingletonAuto<SystemAudio>.m_instance;
            // Cleared every tick so a clip that is no longer active leaves no stale paused flag or
            // type.
            m_clipInfos.Clear();
            if (sys != null)
            {
                var sources = sys.m_audioSources;
                if (sources != null) for (int i = 0; i < sources.Count; i++) RegisterAudio(sources[i]);
                var active = sys.m_activeAudio;
                if (active != null) for (int i = 0; i < active.Count; i++)
                    {
                        SystemAudio.ClipInfo ci = active[i];
                        if (ci != null && ci.source != null) m_clipInfos[ci.source.GetInstanceID()] = ci;
                    }
            }
            if (Tick >= m_nextAudioDiscoveryTick)
            {
                m_nextAudioDiscoveryTick = Tick + 60;
                Object[] all = Object.FindObjectsOfType(typeof(AudioSource));
                for (int i = 0; i < all.Length; i++) RegisterAudio((AudioSource)all[i]);
            }
            for (int i = 0; i < Audio.Count; i++)
            {
                HostEntity e = Audio[i];
                if (e.Destroyed) continue;
                var x = (AudioExtra)e.Extra;
                if (x.S == null) { e.Destroy(Tick); m_audioById.Remove(e.SourceIid); continue; }
                CaptureAudioSource(e, x, sys);
            }
        }

        private readonly Dictionary<int, SystemAudio.ClipInfo> m_clipInfos = new Dictionary<int, SystemAudio.ClipInfo>();

        private sealed class AudioExtra
        {
            public AudioSource S;
            /// <summary>
            /// Previous tick's time, play state and clip instance id, used to detect restarts.
            /// </summary>
            public float PrevTime;
            public int PrevState;
            public int PrevClipIid;
            /// <summary>
            /// While false, the filter components are looked up again on the next call that gets
            /// past the stopped-state return.
            /// </summary>
            public bool FiltersResolved;
            public AudioLowPassFilter Lp;
            public AudioHighPassFilter Hp;
            public AudioEchoFilter Echo;
            public AudioChorusFilter Chorus;
            public AudioDistortionFilter Dist;
            public AudioReverbFilter Reverb;
        }

        /// <summary>
        /// Play state is 0 stopped, 1 playing or 2 paused, and paused comes only from SystemAudio's
        /// clip info. A source stopped now and before returns at once, so idle sources cost little.
        /// Mark groups are 1 for clip, loop and type mask; 2 play state, time and restart token; 3
        /// volume, pitch and pan; and 4 encoded filters.
        /// </summary>
        private void CaptureAudioSource(HostEntity e, AudioExtra x, SystemAudio sa)
        {
            var st = (AudioState)e.State;
            AudioSource s = x.S;
            bool enabled = s.enabled && s.gameObject.activeInHierarchy;
            bool isPlaying = enabled && s.isPlaying;
            SystemAudio.ClipInfo ci; m_clipInfos.TryGetValue(e.SourceIid, out ci);
            bool paused = enabled && ci != null && ci.paused;
            // play state: 0 stopped, 1 playing, 2 paused
            int state = isPlaying ? 1 : (paused ? 2 : 0);
            if (state == 0 && st.PlayState == 0 && x.PrevState == 0) return;

            AudioClip clip = s.clip;
            int clipIid = clip != null ? clip.GetInstanceID() : 0;
            int clipId = Defs.GetClipId(clip);
            bool loop = s.loop;
            // Without clip info the type mask defaults to 1.
            int typeMask = ci != null ? (int)ci.type : 1;
            if (clipId != st.ClipId || loop != st.Loop || typeMask != st.TypeMask)
            { st.ClipId = clipId; st.Loop = loop; st.TypeMask = typeMask & 0xFF; e.Mark(1, Tick); }
            e.DefRefs.Clear();
            if (clipId > 0) e.DefRefs.Add(HostEntity.PackDef((int)DefKind.Clip, clipId));

            // While not playing, time stays at the last value seen during playback, so a pause or
            // stop reports where playback stood.
            float time = isPlaying ? s.time : x.PrevTime;
            float length = clip != null ? clip.length : 0f;
            // A restart is a switch to playing from stopped, a clip change, or time jumping back
            // by more than 0.05 s. For a looping clip the jump counts only if the previous time
            // was under 90% of the length, so the loop wrap is not a restart: in a 10 s loop, 9.5
            // to 0.1 is a wrap but 5.0 to 0.1 is a restart.
            bool restart = state == 1 && (x.PrevState == 0 ||
                clipIid != x.PrevClipIid || (time + 0.05f < x.PrevTime && (!loop || x.PrevTime < length * 0.9f)));
            // The token increments on each restart and wraps within 16 bits, so 65535 becomes 0.
            if (restart) st.Token = (st.Token + 1) & 0xFFFF;
            // Time goes out only on a restart or a state change, never during steady playback.
            if (restart || state != st.PlayState) { st.PlayState = state; st.Time = time; e.Mark(2, Tick); }
            x.PrevState = state; x.PrevTime = time; x.PrevClipIid = clipIid;

            // Stopped sources skip volume and filters.
            if (state == 0) return;

            // continuous params
            float typeVol = 1f;
            if (sa != null) { try { typeVol = sa.GetTypeVolume(typeMask); } catch { typeVol = 1f; } }
            // Divides by SystemAudio's type volume to recover the source's own level, and sends 0
            // when the type volume is at most 0.0001; a source at 0.4 with type volume 0.5 gives
            // 0.8.
            float rawVol = typeVol > 0.0001f ? s.volume / typeVol : 0f;
            float pitch = s.pitch, pan = s.panStereo;
            // Changes below these thresholds are not sent, so a slow fade does not mark group 3 on
            // every tick.
            if (Mathf.Abs(rawVol - st.Volume) > 0.003f || Mathf.Abs(pitch - st.Pitch) > 0.0005f || Mathf.Abs(pan - st.Pan) > 0.003f)
            { st.Volume = rawVol; st.Pitch = pitch; st.Pan = pan; e.Mark(3, Tick); }

            // filters
            if (!x.FiltersResolved)
            {
                // Filters are looked up once. While no reverb filter has been found, the lookup is
                // repeated on ticks divisible by 30.
                x.FiltersResolved = true;
                GameObject go = s.gameObject;
                x.Lp = go.GetComponent<AudioLowPassFilter>();
                x.Hp = go.GetComponent<AudioHighPassFilter>();
                x.Echo = go.GetComponent<AudioEchoFilter>();
                x.Chorus = go.GetComponent<AudioChorusFilter>();
                x.Dist = go.GetComponent<AudioDistortionFilter>();
                x.Reverb = go.GetComponent<AudioReverbFilter>();
            }
            else if (x.Reverb == null && Tick % 30 == 0) { x.FiltersResolved = false; } // revelation adds filters after init
            // Shares the scratch writer with camera effects; the two uses do not nest, and each
            // starts with Reset.
            m_scratch.Reset();
            WriteFilters(x, m_scratch);
            if (!BytesEqual(st.Filters, m_scratch)) { st.Filters = m_scratch.ToArray(); e.Mark(4, Tick); }
        }

        /// <summary>
        /// Writes a bitmask byte of enabled filters (1 low-pass, 2 high-pass, 4 echo, 8 chorus, 16
        /// distortion, 32 reverb), then each enabled filter's parameters as 32-bit floats in bit
        /// order. Reverb sends only its preset as one byte, and a disabled or missing filter adds
        /// nothing beyond its zero bit.
        /// </summary>
        private static void WriteFilters(AudioExtra x, ByteWriter w)
        {
            int mask = 0;
            if (x.Lp != null && x.Lp.enabled) mask |= 1;
            if (x.Hp != null && x.Hp.enabled) mask |= 2;
            if (x.Echo != null && x.Echo.enabled) mask |= 4;
            if (x.Chorus != null && x.Chorus.enabled) mask |= 8;
            if (x.Dist != null && x.Dist.enabled) mask |= 16;
            if (x.Reverb != null && x.Reverb.enabled) mask |= 32;
            w.U8(mask);
            if ((mask & 1) != 0) { w.F32(x.Lp.cutoffFrequency); w.F32(x.Lp.lowpassResonanceQ); }
            if ((mask & 2) != 0) { w.F32(x.Hp.cutoffFrequency); w.F32(x.Hp.highpassResonanceQ); }
            if ((mask & 4) != 0) { w.F32(x.Echo.delay); w.F32(x.Echo.decayRatio); w.F32(x.Echo.dryMix); w.F32(x.Echo.wetMix); }
            if ((mask & 8) != 0) { w.F32(x.Chorus.delay); w.F32(x.Chorus.depth); w.F32(x.Chorus.dryMix); w.F32(x.Chorus.wetMix1); w.F32(x.Chorus.wetMix2); w.F32(x.Chorus.wetMix3); w.F32(x.Chorus.rate); }
            if ((mask & 16) != 0) { w.F32(x.Dist.distortionLevel); }
            if ((mask & 32) != 0) { w.U8((int)x.Reverb.reverbPreset); }
        }

        // ------------------------------------------------------------------
        public void ResetClient(int c)
        {
            // Passes client index c to every entity still held, including destroyed ones not yet
            // forgotten.
            Global.ResetClient(c);
            for (int i = 0; i < Cameras.Count; i++) Cameras[i].ResetClient(c);
            for (int i = 0; i < Materials.Count; i++) Materials[i].ResetClient(c);
            for (int i = 0; i < Renderers.Count; i++) Renderers[i].ResetClient(c);
            for (int i = 0; i < Audio.Count; i++) Audio[i].ResetClient(c);
        }

        /// <summary>Drop destroyed entities once every known client has acknowledged their removal.</summary>
        public void ForgetDestroyed(bool[] activeClients)
        {
            // The lookup dictionaries already dropped these entities at Destroy, so only the lists
            // need pruning here.
            Cameras.RemoveAll(e => e.CanForget(activeClients));
            Materials.RemoveAll(e => e.CanForget(activeClients));
            Renderers.RemoveAll(e => e.CanForget(activeClients));
            Audio.RemoveAll(e => e.CanForget(activeClients));
        }

        /// <summary>
        /// Counts the global entity plus every list entry, destroyed ones included until
        /// ForgetDestroyed removes them.
        /// </summary>
        public int EntityCount { get { return 1 + Cameras.Count + Materials.Count + Renderers.Count + Audio.Count; } }
    }
}

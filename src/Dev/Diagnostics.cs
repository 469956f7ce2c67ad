/*
 * Builds one multi-line text report of the current runtime state and writes it with a single
 * LogInfo call. The report covers the active scene and frame timing, counts of active GameObjects,
 * details of every camera and its components, and renderer statistics. It also covers counts of
 * exPlane and exClipping objects, audio sources and listeners, and the totals of loaded textures,
 * shaders, materials, fonts, audio clips and render textures. Several find calls and one renderer
 * loop are timed with Stopwatch so the report shows their cost. The code only reads state and
 * gathers the results in local collections.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CrawlOnline.Dev
{
    // Read-only snapshot of counts relevant to perf debugging.
    internal static class Diagnostics
    {
        /// <summary>
        /// These are the property names probed on each non-empty property block; a name is counted
        /// only when GetVector returns a non-zero vector for it.
        /// </summary>
        private static readonly string[] KnownProps = new[] { "_MainTex", "_ColorRamp", "_Tint", "_FlashCol", "_Color", "_ClipRect", "_OffsetY" };

        public static void Dump()
        {
            var sb = new StringBuilder();
            sb.AppendLine("===== CrawlOnline diagnostics =====");
            sb.AppendLine("Scene: " + SceneManager.GetActiveScene().name
                + " frame=" + Time.frameCount + " dt=" + Time.deltaTime
                + " screen=" + Screen.width + "x" + Screen.height
                + " vsync=" + QualitySettings.vSyncCount
                + " targetFps=" + Application.targetFrameRate);

            var sw = Stopwatch.StartNew();
            // FindObjectsOfType returns only active objects, and the stopwatch reading taken right
            // after covers just this find.
            var allGo = UnityEngine.Object.FindObjectsOfType(typeof(GameObject));
            sb.AppendLine("GameObjects(active): " + allGo.Length + " find=" + sw.Elapsed.TotalMilliseconds.ToString("F2") + "ms");

            var cams = UnityEngine.Object.FindObjectsOfType(typeof(Camera)) as Camera[];
            sb.AppendLine("Cameras: " + cams.Length);
            foreach (var c in cams)
            {
                // The en column combines the camera's enabled flag with activeInHierarchy, so a
                // camera that is enabled but sits on an inactive object shows false.
                sb.AppendFormat("  CAM '{0}' en={1} depth={2} mask={3} clear={4} bg={5} ortho={6} size={7} rect={8} near={9} far={10} rt={11} pos={12} layer={13}\n",
                    c.name, c.enabled && c.gameObject.activeInHierarchy, c.depth,
                    MaskToString(c.cullingMask), c.clearFlags, c.backgroundColor,
                    c.orthographic, c.orthographicSize, c.rect, c.nearClipPlane, c.farClipPlane,
                    c.targetTexture != null ? c.targetTexture.name : "-",
                    c.transform.position, c.gameObject.layer);
                // Lists every component on the camera's GameObject; components that are not a
                // Behaviour have no enabled flag and print n/a.
                foreach (var comp in c.GetComponents<Component>())
                {
                    var b = comp as Behaviour;
                    sb.AppendFormat("      comp {0} en={1}\n", comp.GetType().FullName, b != null ? b.enabled.ToString() : "n/a");
                }
            }

            sw = Stopwatch.StartNew();
            // Each find gets its own stopwatch, and MeshRenderers are also included in the
            // Renderers total.
            var renderers = UnityEngine.Object.FindObjectsOfType(typeof(Renderer)) as Renderer[];
            double findMs = sw.Elapsed.TotalMilliseconds;
            sw = Stopwatch.StartNew();
            var meshRenderers = UnityEngine.Object.FindObjectsOfType(typeof(MeshRenderer)) as MeshRenderer[];
            double findMeshMs = sw.Elapsed.TotalMilliseconds;
            sb.AppendLine("Renderers: " + renderers.Length + " (find " + findMs.ToString("F2") + "ms), MeshRenderers: " + meshRenderers.Length + " (find " + findMeshMs.ToString("F2") + "ms)");

            var perType = new Dictionary<string, int>();
            var perLayer = new Dictionary<int, int>();
            int enabled = 0, visible = 0, withTextMesh = 0, withMeshFilter = 0, multiMat = 0, propBlockNonEmpty = 0;
            int maxVerts = 0, totalVertsVisible = 0;
            var distinctMats = new Dictionary<string, int>();
            var distinctTex = new Dictionary<string, string>();
            var uniqueMatIds = new HashSet<int>();
            int instanceMats = 0;
            var block = new MaterialPropertyBlock();
            var propKeys = new Dictionary<string, int>();
            sw = Stopwatch.StartNew();
            // This loop only reads the three values and discards them, so iterMs measures bare
            // access cost without the bookkeeping of the next loop.
            foreach (var r in renderers)
            {
                // touch what frustum culling costs: renderer transform, isVisible and enabled
                var _ = r.transform.localToWorldMatrix;
                var __ = r.isVisible;
                var ___ = r.enabled;
            }
            double iterMs = sw.Elapsed.TotalMilliseconds;

            foreach (var r in renderers)
            {
                string typeName = r.GetType().Name;
                int tc; perType.TryGetValue(typeName, out tc); perType[typeName] = tc + 1;
                // The filters are nested: the type is counted for every renderer, and the later
                // counters only see enabled renderers, and then only visible ones, so visible
                // never exceeds enabled.
                if (!r.enabled) continue;
                enabled++;
                if (!r.isVisible) continue;
                visible++;
                int lc; perLayer.TryGetValue(r.gameObject.layer, out lc); perLayer[r.gameObject.layer] = lc + 1;
                if (r.GetComponent<TextMesh>() != null) withTextMesh++;
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    withMeshFilter++;
                    int vc = mf.sharedMesh.vertexCount;
                    totalVertsVisible += vc;
                    if (vc > maxVerts) maxVerts = vc;
                }
                var mats = r.sharedMaterials;
                if (mats.Length > 1) multiMat++;
                foreach (var m in mats)
                {
                    if (m == null) continue;
                    // Deduplicating by instance ID means a material shared by many renderers is
                    // counted once, so distinctMats counts materials per shader name, not
                    // renderers.
                    if (!uniqueMatIds.Add(m.GetInstanceID())) continue;
                    // Only previously unseen materials reach this point, so instanceMats counts
                    // distinct materials whose names end in "(Instance)".
                    if (m.name.EndsWith("(Instance)")) instanceMats++;
                    string shader = m.shader != null ? m.shader.name : "null";
                    int sc; distinctMats.TryGetValue(shader, out sc); distinctMats[shader] = sc + 1;
                    foreach (var pn in new[] { "_MainTex", "_ColorRamp" })
                    {
                        if (!m.HasProperty(pn)) continue;
                        var t = m.GetTexture(pn);
                        if (t == null) continue;
                        // The key pairs the name with the instance ID, so textures with the same
                        // name stay separate entries.
                        if (!distinctTex.ContainsKey(t.name + "#" + t.GetInstanceID())) distinctTex[t.name + "#" + t.GetInstanceID()] = t.GetType().Name + " " + t.width + "x" + t.height + " " + pn;
                    }
                }
                // The same block is refilled for each renderer, so one allocation serves the whole
                // loop.
                r.GetPropertyBlock(block);
                if (!block.isEmpty)
                {
                    propBlockNonEmpty++;
                    foreach (var pk in KnownProps)
                    {
                        // A property set to exactly zero cannot be told apart from an unset one
                        // here, so it goes uncounted.
                        if (block.GetVector(pk) != Vector4.zero) { int cc; propKeys.TryGetValue(pk, out cc); propKeys[pk] = cc + 1; }
                    }
                }
            }
            sb.AppendLine("  iterate(transform+isVisible+enabled) cost: " + iterMs.ToString("F2") + "ms");
            sb.AppendLine("  enabled=" + enabled + " visible=" + visible + " textMesh(vis)=" + withTextMesh + " meshFilter(vis)=" + withMeshFilter + " multiMat=" + multiMat + " propBlockNonEmpty=" + propBlockNonEmpty + " maxVerts=" + maxVerts + " totalVisVerts=" + totalVertsVisible);
            foreach (var kv in perType) sb.AppendLine("  type " + kv.Key + ": " + kv.Value);
            foreach (var kv in perLayer) sb.AppendLine("  visible layer " + kv.Key + " (" + LayerMask.LayerToName(kv.Key) + "): " + kv.Value);
            sb.AppendLine("  distinct materials (visible): " + uniqueMatIds.Count + " instances=" + instanceMats);
            foreach (var kv in distinctMats) sb.AppendLine("  shader " + kv.Key + ": " + kv.Value);
            foreach (var kv in propKeys) sb.AppendLine("  propblock " + kv.Key + ": " + kv.Value);
            foreach (var kv in distinctTex) sb.AppendLine("  tex " + kv.Key + " -> " + kv.Value);

            // ex2D planes in scene
            var planes = UnityEngine.Object.FindObjectsOfType(typeof(exPlane)) as exPlane[];
            // Counts are grouped by runtime type name, so subclasses of exPlane appear as separate
            // lines.
            var planeTypes = new Dictionary<string, int>();
            foreach (var p in planes) { int pc; planeTypes.TryGetValue(p.GetType().Name, out pc); planeTypes[p.GetType().Name] = pc + 1; }
            foreach (var kv in planeTypes) sb.AppendLine("  ex2D " + kv.Key + ": " + kv.Value);
            var clips = UnityEngine.Object.FindObjectsOfType(typeof(exClipping)) as exClipping[];
            sb.AppendLine("  exClipping: " + clips.Length);

            var audios = UnityEngine.Object.FindObjectsOfType(typeof(AudioSource)) as AudioSource[];
            int playing = 0;
            // Only playing sources get a detail line, while the total below counts every active
            // source.
            foreach (var a in audios) if (a.isPlaying) { playing++; sb.AppendLine("  audio playing: " + (a.clip != null ? a.clip.name : "null") + " vol=" + a.volume + " pitch=" + a.pitch + " loop=" + a.loop + " t=" + a.time + " go=" + a.gameObject.name + " spatial=" + a.spatialBlend + " pan=" + a.panStereo); }
            sb.AppendLine("AudioSources: " + audios.Length + " playing=" + playing);
            var listeners = UnityEngine.Object.FindObjectsOfType(typeof(AudioListener)) as AudioListener[];
            foreach (var l in listeners) sb.AppendLine("  listener on " + l.gameObject.name + " en=" + l.enabled);

            // Resources.FindObjectsOfTypeAll also returns inactive and non-scene assets, so these
            // totals can exceed what is in use in the scene.
            sb.AppendLine("Loaded Texture2D: " + Resources.FindObjectsOfTypeAll(typeof(Texture2D)).Length
                + " Shaders: " + Resources.FindObjectsOfTypeAll(typeof(Shader)).Length
                + " Materials: " + Resources.FindObjectsOfTypeAll(typeof(Material)).Length
                + " Fonts: " + Resources.FindObjectsOfTypeAll(typeof(Font)).Length
                + " AudioClips: " + Resources.FindObjectsOfTypeAll(typeof(AudioClip)).Length
                + " RenderTextures: " + Resources.FindObjectsOfTypeAll(typeof(RenderTexture)).Length);
            foreach (RenderTexture rt in Resources.FindObjectsOfTypeAll(typeof(RenderTexture)))
                sb.AppendLine("  RT " + rt.name + " " + rt.width + "x" + rt.height + " created=" + rt.IsCreated());
            // The material and texture checks use Unity's implicit bool conversion, which is false
            // for null or destroyed objects.
            foreach (Font f in Resources.FindObjectsOfTypeAll(typeof(Font)))
                sb.AppendLine("  font " + f.name + " dynamic=" + f.dynamic + " mat=" + (f.material ? f.material.name : "-") + " tex=" + (f.material && f.material.mainTexture ? f.material.mainTexture.name : "-"));

            Plugin.Log.LogInfo(sb.ToString());
        }

        private static string MaskToString(int mask)
        {
            // A mask of -1 has all 32 bits set; otherwise each set bit is listed as index:name, so
            // a mask of 5 yields entries for layers 0 and 2.
            if (mask == -1) return "Everything";
            var names = new List<string>();
            for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) names.Add(i + ":" + LayerMask.LayerToName(i));
            return string.Join(",", names.ToArray());
        }
    }
}

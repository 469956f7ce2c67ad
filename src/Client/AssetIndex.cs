/*
 * Keeps name-keyed caches of the assets currently loaded in memory (textures, shaders, fonts,
 * audio clips and materials), built by scanning Resources.FindObjectsOfTypeAll in Rebuild.
 * Textures, clips and materials keep every asset found under a name, and their lookups prefer an
 * exact size or length match before falling back to the first live entry. Shaders and fonts keep
 * one asset per name. On a miss, the texture, clip, shader and font lookups call TryRebuild, which
 * rescans at most once every two seconds of real time and then lets the lookup try once more.
 * Misses that survive that retry are logged once for each distinct description.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CrawlOnline.Client
{
    // Name+dimension keyed cache of the game's own assets, for remap lookups on the hot path.
    // A cache is only valid while its scene is loaded - scene unloads destroy the assets.
    public sealed class AssetIndex
    {
        public void Rebuild()
        {
            // All five caches are cleared first, so entries for destroyed assets drop out only
            // when a rebuild runs.
            m_textures.Clear(); m_shaders.Clear(); m_fonts.Clear(); m_clips.Clear(); m_materials.Clear();
            foreach (Texture t in Resources.FindObjectsOfTypeAll(typeof(Texture)))
            {
                // RenderTextures are skipped, so texture lookups can only return other Texture
                // kinds.
                if (t == null || t is RenderTexture) continue;
                AddTo(m_textures, t.name, t);
            }
            foreach (Shader sh in Resources.FindObjectsOfTypeAll(typeof(Shader)))
            {
                if (sh == null) continue;
                // When several shaders share a name, the first one the scan returns is kept and
                // the rest are ignored; fonts follow the same rule.
                if (!m_shaders.ContainsKey(sh.name)) m_shaders[sh.name] = sh;
            }
            foreach (Font f in Resources.FindObjectsOfTypeAll(typeof(Font)))
            {
                if (f == null) continue;
                if (!m_fonts.ContainsKey(f.name)) m_fonts[f.name] = f;
            }
            foreach (AudioClip a in Resources.FindObjectsOfTypeAll(typeof(AudioClip)))
            {
                if (a == null) continue;
                AddTo(m_clips, a.name, a);
            }
            foreach (Material mt in Resources.FindObjectsOfTypeAll(typeof(Material)))
            {
                // Materials with any hideFlags set are excluded, so only materials whose flags are
                // HideFlags.None can be returned by FindBaseMaterial.
                if (mt == null || mt.hideFlags != HideFlags.None) continue;
                AddTo(m_materials, mt.name, mt);
            }
        }

        private static void AddTo<T>(Dictionary<string, List<T>> d, string key, T v)
        {
            List<T> list;
            // Creates the list the first time a key is seen, and same-named assets are appended in
            // scan order.
            if (!d.TryGetValue(key, out list)) d[key] = list = new List<T>(1);
            list.Add(v);
        }

        // allow at most one rebuild every 2 seconds so repeated misses do not scan every frame
        private bool TryRebuild()
        {
            // realtimeSinceStartup ignores timeScale, and m_nextRebuild starts at 0, so the first
            // call always rebuilds; a rebuild at 10.0 blocks further ones until 12.0.
            if (Time.realtimeSinceStartup < m_nextRebuild) return false;
            m_nextRebuild = Time.realtimeSinceStartup + 2f;
            Rebuild();
            return true;
        }

        private void ReportMissing(string what)
        {
            // HashSet.Add returns false for a repeat, and m_reported is never cleared, so each
            // distinct message is logged once for this instance's lifetime.
            if (m_reported.Add(what)) Plugin.Log.LogWarning("[Client] missing asset: " + what);
        }

        public Texture FindTexture(string name, int w, int h)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Pass one reads the current cache, and pass two runs only if TryRebuild actually
            // rescanned; a throttled refusal breaks straight to the report.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                List<Texture> list;
                if (m_textures.TryGetValue(name, out list))
                {
                    Texture fallback = null;
                    foreach (Texture t in list)
                    {
                        if (t == null) continue;
                        // For entries [null, 64x64, 128x128], a request for 128x128 returns the
                        // third one, while a request for 32x32 returns the 64x64 fallback.
                        if (t.width == w && t.height == h) return t;
                        if (fallback == null) fallback = t;
                    }
                    if (fallback != null) return fallback;
                }
                if (!TryRebuild()) break;
            }
            // The size is part of the message, so each requested size of the same name is reported
            // separately.
            ReportMissing("texture " + name + " " + w + "x" + h);
            return null;
        }

        public Shader FindShader(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Shader sh;
            // Unity's overloaded null check catches cached shaders that have since been destroyed.
            if (m_shaders.TryGetValue(name, out sh) && sh != null) return sh;
            // Shader.Find can locate shaders the scan missed, and its result is cached under the
            // requested name.
            sh = Shader.Find(name);
            if (sh != null) { m_shaders[name] = sh; return sh; }
            // A rescan is tried only after Shader.Find has also failed.
            if (TryRebuild() && m_shaders.TryGetValue(name, out sh) && sh != null) return sh;
            ReportMissing("shader " + name);
            return null;
        }

        public Font FindFont(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Font f;
            if (m_fonts.TryGetValue(name, out f) && f != null) return f;
            if (TryRebuild() && m_fonts.TryGetValue(name, out f) && f != null) return f;
            ReportMissing("font " + name);
            return null;
        }

        public AudioClip FindClip(string name, float length)
        {
            if (string.IsNullOrEmpty(name)) return null;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                List<AudioClip> list;
                if (m_clips.TryGetValue(name, out list))
                {
                    AudioClip fallback = null;
                    foreach (AudioClip a in list)
                    {
                        if (a == null) continue;
                        // Lengths within 0.01 seconds count as a match, so a stored length of
                        // 1.504 matches a request for 1.5.
                        if (Mathf.Abs(a.length - length) < 0.01f) return a;
                        if (fallback == null) fallback = a;
                    }
                    if (fallback != null) return fallback;
                }
                if (!TryRebuild()) break;
            }
            // The length is left out of the message, so a name is reported once however many
            // lengths miss.
            ReportMissing("clip " + name);
            return null;
        }

        public Material FindBaseMaterial(string name, Shader shader)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Strips every trailing " (Instance)", so "Rock (Instance) (Instance)" becomes "Rock".
            string n = name;
            while (n.EndsWith(" (Instance)")) n = n.Substring(0, n.Length - " (Instance)".Length);
            List<Material> list;
            // Unlike the other lookups, a miss here neither rebuilds nor logs; it just returns
            // null.
            if (!m_materials.TryGetValue(n, out list)) return null;
            foreach (Material mt in list)
            {
                // The shader must be the same reference, so a same-named material on another
                // shader is not returned.
                if (mt != null && mt.shader == shader) return mt;
            }
            return null;
        }

        private float m_nextRebuild;
        private readonly Dictionary<string, List<Texture>> m_textures = new Dictionary<string, List<Texture>>();
        private readonly Dictionary<string, Shader> m_shaders = new Dictionary<string, Shader>();
        private readonly Dictionary<string, Font> m_fonts = new Dictionary<string, Font>();
        private readonly Dictionary<string, List<AudioClip>> m_clips = new Dictionary<string, List<AudioClip>>();
        private readonly Dictionary<string, List<Material>> m_materials = new Dictionary<string, List<Material>>();
        private readonly HashSet<string> m_reported = new HashSet<string>();
    }
}

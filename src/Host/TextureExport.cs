/*
 * Encodes a texture's pixels as PNG bytes by blitting it into a temporary ARGB32 render texture
 * and reading that back into a CPU-side Texture2D. Results are cached per instance id together
 * with the version from TextureVersions, so a matching version returns the stored bytes without
 * touching the GPU.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CrawlOnline.Host
{
    // Re-encode a GPU texture as PNG for transport. Caches by (instanceID,
    // version) so an unchanged texture is only encoded once.
    public static class TextureExport
    {
        /// <summary>
        /// Instance id to (version, PNG bytes); only the latest encoding per texture is kept.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<int, byte[]>> s_cache =
            new Dictionary<int, KeyValuePair<int, byte[]>>();

        public static byte[] EncodePng(Texture tex)
        {
            if (tex == null)
            {
                return null;
            }
            int id = tex.GetInstanceID();
            int ver = TextureVersions.Get(tex);
            KeyValuePair<int, byte[]> cached;
            // A texture never bumped reads as version 0, so its first encoding is reused until
            // Bump is called.
            if (s_cache.TryGetValue(id, out cached) && cached.Key == ver)
            {
                return cached.Value;
            }

            byte[] png;
            int w = tex.width;
            int h = tex.height;
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Default);
            RenderTexture prev = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                Graphics.Blit(tex, rt);
                // ReadPixels copies from the active render texture, so rt must be active here; the
                // previous target is restored in finally.
                RenderTexture.active = rt;
                copy = new Texture2D(w, h, TextureFormat.ARGB32, false);
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                copy.Apply(false);
                png = copy.EncodeToPNG();
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                if (copy != null)
                {
                    // The readback copy is destroyed so repeated encodes do not leave textures
                    // behind.
                    Object.Destroy(copy);
                }
            }

            s_cache[id] = new KeyValuePair<int, byte[]>(ver, png);
            return png;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace CrawlOnline.Host
{
    // Per-texture version counter, keyed by instance id. Bump whenever a
    // texture's contents change so cached encodings are invalidated.
    public static class TextureVersions
    {
        private static readonly Dictionary<int, int> s_versions = new Dictionary<int, int>();

        public static void Bump(Texture tex)
        {
            if (tex == null)
            {
                return;
            }
            int id = tex.GetInstanceID();
            int cur;
            // TryGetValue leaves cur at 0 when the id is absent, so the first Bump stores 1. That
            // differs from the 0 that Get reports for a texture never bumped.
            s_versions.TryGetValue(id, out cur);
            s_versions[id] = cur + 1;
        }

        /// <summary>
        /// Returns 0 for null and for textures never bumped.
        /// </summary>
        public static int Get(Texture tex)
        {
            if (tex == null)
            {
                return 0;
            }
            int cur;
            if (!s_versions.TryGetValue(tex.GetInstanceID(), out cur))
            {
                return 0;
            }
            return cur;
        }
    }
}

/*
 * Assigns small integer ids to shared resources (geometry, textures, shaders, fonts and audio
 * clips) and queues each definition for a client the first time that client needs it. Each Get*Id
 * method returns the cached id or appends a new definition. Slot 0 of every list is a null
 * placeholder, so id 0 means none. Ensure appends a definition to the client's pending batch at
 * most once per kind and id. TakePending then patches the entry count into the batch header and
 * hands over the batch. An id must come from the matching Get*Id method before Ensure is given it,
 * because Ensure indexes the definition lists directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CrawlOnline.Net;
using CrawlOnline.Util;

namespace CrawlOnline.Host
{
    /// <summary>
    /// Host-side dictionary of reliable shared definitions. Geoms dedupe structurally (hash),
    /// everything else by object identity. Outbound messages accumulate per client.
    /// </summary>
    public sealed class HostDefs
    {
        /// <summary>
        /// Keyed by a caller-supplied structural hash. A later geom with an equal hash reuses the
        /// first geom's id, even if its contents differ.
        /// </summary>
        readonly Dictionary<ulong, int> m_geomByHash = new Dictionary<ulong, int>();
        readonly List<GeomDef> m_geoms = new List<GeomDef> { null };
        readonly Dictionary<int, int> m_texById = new Dictionary<int, int>();
        readonly List<TextureDef> m_textures = new List<TextureDef> { null };
        /// <summary>
        /// Parallel to m_textures, so GetTextureObject can map a texture id back to the live
        /// Texture.
        /// </summary>
        readonly List<Texture> m_textureObjects = new List<Texture> { null };
        readonly Dictionary<int, int> m_shaderById = new Dictionary<int, int>();
        readonly List<NamedDef> m_shaders = new List<NamedDef> { null };
        readonly Dictionary<string, int> m_fontByName = new Dictionary<string, int>();
        readonly List<NamedDef> m_fonts = new List<NamedDef> { null };
        readonly Dictionary<int, int> m_clipById = new Dictionary<int, int>();
        readonly List<NamedDef> m_clips = new List<NamedDef> { null };
        /// <summary>
        /// Maps an atlas texture's instance id to its font name. It is filled by the scans in
        /// FindFontForTexture.
        /// </summary>
        readonly Dictionary<int, string> m_fontTextures = new Dictionary<int, string>();
        /// <summary>
        /// A realtimeSinceStartup value. Until this time passes, lookups for textures not named
        /// "Font Texture" skip the font rescan.
        /// </summary>
        float m_nextFontScan;

        /// <summary>
        /// Excludes the null placeholder at index 0.
        /// </summary>
        public int GeomCount => m_geoms.Count - 1;

        public int GetGeomId(GeomDef g, ulong hash)
        {
            if (m_geomByHash.TryGetValue(hash, out var existing))
                return existing;
            var id = m_geoms.Count;
            m_geoms.Add(g);
            m_geomByHash[hash] = id;
            return id;
        }

        public int GetTextureId(Texture t)
        {
            if (t == null) return 0;
            var iid = t.GetInstanceID();
            if (m_texById.TryGetValue(iid, out var existing))
                return existing;
            var d = new TextureDef
            {
                Name = t.name,
                Width = t.width,
                Height = t.height,
                FontName = FindFontForTexture(t),
                Filter = (int)t.filterMode
            };
            var id = m_textures.Count;
            m_textures.Add(d);
            m_textureObjects.Add(t);
            m_texById[iid] = id;
            return id;
        }

        /// <summary>
        /// Returns the name of the font whose material uses t as its main texture, or null. A miss
        /// is not cached, so a later call may scan again.
        /// </summary>
        string FindFontForTexture(Texture t)
        {
            var iid = t.GetInstanceID();
            if (m_fontTextures.TryGetValue(iid, out var name))
                return name;
            // dynamic atlases are named like the font; rescan periodically to catch lazily built ones
            if (t.name == "Font Texture" || Time.realtimeSinceStartup >= m_nextFontScan)
            {
                // Set before scanning, so the next time-triggered scan waits another 5 seconds
                // even if this one finds nothing.
                m_nextFontScan = Time.realtimeSinceStartup + 5f;
                foreach (Font f in Resources.FindObjectsOfTypeAll(typeof(Font)))
                {
                    if (f == null || f.material == null || f.material.mainTexture == null) continue;
                    m_fontTextures[f.material.mainTexture.GetInstanceID()] = f.name;
                }
                if (m_fontTextures.TryGetValue(iid, out name))
                    return name;
            }
            return null;
        }

        /// <summary>
        /// Ids 0 and out-of-range ids both give null.
        /// </summary>
        public Texture GetTextureObject(int id) => id > 0 && id < m_textureObjects.Count ? m_textureObjects[id] : null;

        public int GetShaderId(Shader s)
        {
            if (s == null) return 0;
            var iid = s.GetInstanceID();
            if (m_shaderById.TryGetValue(iid, out var existing))
                return existing;
            var id = m_shaders.Count;
            m_shaders.Add(new NamedDef { Name = s.name });
            m_shaderById[iid] = id;
            return id;
        }

        /// <summary>
        /// Fonts are keyed by name, not by instance id, so distinct Font objects that share a name
        /// get one id.
        /// </summary>
        public int GetFontId(Font f)
        {
            if (f == null) return 0;
            var n = f.name;
            if (m_fontByName.TryGetValue(n, out var existing))
                return existing;
            var id = m_fonts.Count;
            m_fonts.Add(new NamedDef { Name = n });
            m_fontByName[n] = id;
            return id;
        }

        public int GetClipId(AudioClip c)
        {
            if (c == null) return 0;
            var iid = c.GetInstanceID();
            if (m_clipById.TryGetValue(iid, out var existing))
                return existing;
            var id = m_clips.Count;
            m_clips.Add(new NamedDef { Name = c.name, Length = c.length });
            m_clipById[iid] = id;
            return id;
        }

        public sealed class ClientState
        {
            /// <summary>
            /// Indexed by the def kind byte, with slot 0 null, so kinds 1 to 5 are valid. Each set
            /// holds the ids already queued to this client.
            /// </summary>
            public readonly HashSet<int>[] Sent =
                { null, new HashSet<int>(), new HashSet<int>(), new HashSet<int>(), new HashSet<int>(), new HashSet<int>() };
            /// <summary>
            /// One writer is reused for every batch, and TakePending returns this same object.
            /// </summary>
            public readonly ByteWriter Pending = new ByteWriter(4096);
            public int PendingCount;
            public long BytesSent;
        }

        public void Ensure(ClientState cs, byte type, int id)
        {
            if (id <= 0) return;
            // HashSet.Add returns false for an id this client already has, so a repeated Ensure
            // writes nothing.
            if (!cs.Sent[type].Add(id)) return;
            if (cs.PendingCount == 0)
            {
                // The first entry of a new batch rewrites the header: a message-type byte at
                // offset 0, then a two-byte count slot.
                cs.Pending.Reset();
                cs.Pending.U8((byte)SMsg.Defs);
                cs.Pending.U16(0); // patched when flushed
            }
            cs.Pending.U8(type);
            cs.Pending.VarU((uint)id);
            switch (type)
            {
                case (byte)DefKind.Geom:
                    m_geoms[id].Write(cs.Pending);
                    break;
                case (byte)DefKind.Texture:
                    m_textures[id].Write(cs.Pending);
                    break;
                case (byte)DefKind.Shader:
                    m_shaders[id].Write(cs.Pending, false);
                    break;
                case (byte)DefKind.Font:
                    m_fonts[id].Write(cs.Pending, false);
                    break;
                case (byte)DefKind.Clip:
                    m_clips[id].Write(cs.Pending, true);
                    break;
            }
            cs.PendingCount++;
            // The count is written as U16, so the batch is capped below the 65535 a U16 can hold.
            if (cs.PendingCount >= 60000)
                throw new InvalidOperationException("def batch overflow");
        }

        /// <summary>Take the pending batch as a ready-to-send message; false if empty.</summary>
        public bool TakePending(ClientState cs, out ByteWriter msg)
        {
            msg = null;
            if (cs.PendingCount == 0) return false;
            // Seeks to offset 1, just past the message-type byte, overwrites the count slot, then
            // restores the end position so the written length is kept.
            int end = cs.Pending.Position;
            cs.Pending.Position = 1;
            cs.Pending.U16(cs.PendingCount);
            cs.Pending.Position = end;
            cs.PendingCount = 0;
            // The caller must send msg before the next Ensure on this client. That Ensure resets
            // the same writer.
            msg = cs.Pending;
            return true;
        }
    }
}

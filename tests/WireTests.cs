/*
 * Round-trips each part of the host-to-guest wire by writing with the host-side types and reading
 * back with the guest-side ones. Entity records go from HostEntity marks through Record into
 * SceneMirror.ReadRecords. Defs go through HostDefs.Ensure and TakePending into ReadDefs. Anchors
 * use Write and Read, and effect values use FxCodec. SceneMirror's private dictionaries are
 * reached by reflection through Priv, and results are checked field by field with Same. The UDP
 * test uses two transports on loopback and sets the static SimLossPercent, so it must restore it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using CrawlOnline.Client;
using CrawlOnline.Host;
using CrawlOnline.Net;
using CrawlOnline.Util;
using UnityEngine;
using Xunit;

// The wire between host and guest: entity records as HostSession writes them and SceneMirror reads them,
// the defs batch as HostDefs queues it and SceneMirror reads it, anchors, effect values, and UDP delivery.
public class WireTests
{
    /// <summary>
    /// The entity kinds handed to EntityState.Create; MirroredCameraAddsOnlyImageEffects relies on
    /// kind 3 creating a CameraState.
    /// </summary>
    static readonly int[] Kinds = { 0, 1, 2, 3, 4 };

    // Every field group of a kind filled with values that need the full width of their wire type.
    static void Fill(EntityState s)
    {
        // GameCamId 70000 does not fit in 16 bits and SkyMatId 300 does not fit in a byte, so a
        // field written narrower than its type reads back different and fails Same.
        if (s is GlobalState g) { g.ScreenW = 1920; g.ScreenH = 1080; g.SkyMatId = 300; g.GameCamId = 70000; g.MenuCamId = 9; }
        if (s is CameraState c)
        {
            // The mask has its top bit set and so is a negative int, which checks that sign
            // survives the trip; Fx ends in 250 to use a high byte value.
            c.Enabled = true; c.Depth = -2.5f; c.CullingMask = unchecked((int)0x80000101); c.ClearFlags = 2;
            c.Bg = new Color(0.1f, 0.2f, 0.3f, 0.4f); c.Ortho = true; c.Near = 0.3f; c.Far = 1000f; c.Fov = 60f;
            c.Rect = new Rect(0.1f, 0.2f, 0.8f, 0.6f); c.OrthoSize = 5.4f; c.Pos = new Vector3(1f, 2f, -10f);
            c.Rot = new Quaternion(0f, 0.6f, 0f, 0.8f); c.Fx = new byte[] { 1, 2, 3, 250 };
        }
        if (s is RendererState r)
        {
            // SortingLayerId is both negative and beyond 16 bits, and Layer 31 is the largest
            // value that fits in five bits.
            r.Visible = true; r.IsText = true; r.Layer = 31; r.SortingLayerId = -70000; r.SortingOrder = -3;
            r.Pos = new Vector3(3.5f, -7.25f, 0.5f); r.M00 = 1.5f; r.M01 = -0.5f; r.M10 = 0.25f; r.M11 = 2f;
            r.M02 = 0.1f; r.M12 = 0.2f; r.M20 = 0.3f; r.M21 = 0.4f; r.M22 = 0.9f; r.GeomId = 200000;
            // UniformColor is false so the per-renderer Color is in play, and Mats contains a 0
            // between other ids.
            r.UniformColor = false; r.Color = new Color32(1, 2, 3, 254); r.Mats = new[] { 5, 0, 300 };
            // The block arrays already exist on a new RendererState, so only the count and the
            // entries are set; index 16 sits past the first 16 slots.
            r.BlockCount = 2; r.BlockIdx[0] = 1; r.BlockVal[0] = new Vector4(1f, 0.5f, 0.25f, 1f);
            r.BlockIdx[1] = 16; r.BlockVal[1] = new Vector4(-3f, 0f, 0f, 0f);
            TextParams t = r.Text;
            // The text includes a non-ASCII character, so it needs more than one byte per
            // character, and FontSize is negative.
            t.Text = "SCORE ü 12"; t.FontId = 4; t.FontSize = -1; t.FontStyle = 3; t.CharacterSize = 0.05f; t.LineSpacing = 1.2f;
            t.Anchor = 8; t.Alignment = 2; t.TabSize = 4f; t.RichText = true; t.OffsetZ = -0.01f; t.Color = new Color(1f, 0.5f, 0f, 0.75f);
            r.Owner = 49;
        }
        if (s is MaterialState m)
        {
            // The empty keyword checks that an empty string survives inside an array rather than
            // being dropped or turned into null.
            m.Name = "Sprite (Instance)"; m.ShaderId = 3; m.RenderQueue = 3000; m.Keywords = new[] { "PIXELSNAP_ON", "" };
            m.TexCount = 2; m.TexIdx[0] = 1; m.TexId[0] = 1000; m.TexST[0] = new Vector4(0.5f, 0.25f, 2f, 1f);
            m.TexIdx[1] = 0; m.TexId[1] = 4; m.TexST[1] = new Vector4(0f, 0f, 1f, 1f);
            m.VecCount = 4;
            // The vector indices run 3, 2, 1, 0, so the read side cannot rely on them being
            // sorted.
            for (int i = 0; i < 4; i++) { m.VecIdx[i] = (byte)(3 - i); m.VecVal[i] = new Vector4(i, -i, 0.5f * i, 1f); }
            m.FloatCount = 1; m.FloatIdx[0] = 0; m.FloatVal[0] = -0.125f;
        }
        if (s is AudioState a)
        {
            // Token 65535 is the largest 16-bit value, and TypeMask 200 is above 127.
            a.ClipId = 12; a.Loop = true; a.TypeMask = 200; a.PlayState = 2; a.Time = 1.25f; a.Token = 65535;
            a.Volume = 0.5f; a.Pitch = 1.5f; a.Pan = -1f; a.Filters = new byte[] { 9, 8, 7 };
        }
    }

    // A record as HostSession.SendTo lays it out: head (id << 3 | kind), the entity's mask for the client,
    // then each marked field group in order.
    static void Record(ByteWriter w, HostEntity e, int slot)
    {
        // The head packs the id above three bits of kind, so kinds must stay below 8; for example,
        // id 5 of kind 2 gives 42. The loop starts at 1 because bit 0 is never a field group; with
        // FieldCount 4, a full mask is 14.
        uint mask = e.MaskFor(slot);
        w.VarU((uint)((e.Id << 3) | e.Kind));
        w.VarU(mask);
        for (int f = 1; f < e.State.FieldCount; f++)
            if ((mask >> f & 1) != 0) e.State.Write(f, w);
    }

    static T Priv<T>(object o, string name)
    {
        // GetField returns null for a name that does not exist, so renaming the private field
        // makes this throw NullReferenceException rather than fail an assertion.
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    static byte[] Bytes(EntityState s, int f)
    {
        // Serializes a single group on its own so that states can be compared byte for byte,
        // without depending on how their types define equality.
        var w = new ByteWriter(64);
        s.Write(f, w);
        return w.ToArray();
    }

    // Value equality over public fields, arrays by element, nested classes (TextParams) by their fields.
    static void Same(object a, object b, string path)
    {
        // When a is an array, b is expected to be one too; elements are compared recursively with
        // their index added to the path.
        if (a is Array x)
        {
            var y = (Array)b;
            Assert.True(y != null && x.Length == y.Length, path + ": length");
            for (int i = 0; i < x.Length; i++) Same(x.GetValue(i), y.GetValue(i), path + "[" + i + "]");
            return;
        }
        // Value types, including Unity structs, are compared with Equals, so floats must match
        // exactly; other reference types are walked through their public fields only, so private
        // state is not compared.
        if (a == null || a is string || a.GetType().IsValueType) { Assert.True(Equals(a, b), path + ": " + a + " != " + b); return; }
        foreach (FieldInfo f in a.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            Same(f.GetValue(a), f.GetValue(b), path + "." + f.Name);
    }

    [Fact]
    public void EntityRecordsReadBackPerFieldAndWithSeveralFields()
    {
        // All records go into one buffer back to back and are read in a single pass, so any
        // mismatch in record length misaligns every record after it.
        var w = new ByteWriter(4096);
        var single = new List<KeyValuePair<HostEntity, int>>();
        var whole = new List<HostEntity>();
        int id = 1;
        foreach (int kind in Kinds)
        {
            // One entity per field group, each with only that group marked...
            for (int f = 1; f < EntityState.Create(kind).FieldCount; f++)
            {
                // Ids keep rising across kinds, so every record gets its own entity, and id - 1 at
                // the end equals the number of entities written.
                var e = new HostEntity(id++, kind);
                Fill(e.State);
                // Single-group entities mark only group f, so their mask has exactly one bit set.
                e.Mark(f, 1);
                Record(w, e, 2);
                single.Add(new KeyValuePair<HostEntity, int>(e, f));
            }
            // ...and one with every group marked over several ticks.
            var all = new HostEntity(id++, kind);
            Fill(all.State);
            // Each group is marked at a different tick f, and the assertion below expects client
            // slot 2 to see all of them, bit 0 clear: (1 << FieldCount) - 2.
            for (int f = 1; f < all.State.FieldCount; f++) all.Mark(f, f);
            Assert.Equal((1u << all.State.FieldCount) - 2u, all.MaskFor(2));
            Record(w, all, 2);
            whole.Add(all);
        }

        var mirror = new SceneMirror();
        try
        {
            var r = new ByteReader(w.Buffer, 0, w.Length);
            // r.Remaining being 0 afterwards shows the reader consumed exactly the bytes Record
            // wrote, no more and no less.
            mirror.ReadRecords(r, 5);
            Assert.Equal(0, r.Remaining);
            var got = Priv<Dictionary<int, SceneMirror.Entity>>(mirror, "m_entities");
            Assert.Equal(id - 1, got.Count);
            foreach (var p in single)
            {
                SceneMirror.Entity g = got[p.Key.Id];
                // A fresh state of the same kind supplies the guest's default bytes for every
                // group that was not sent.
                EntityState blank = EntityState.Create(p.Key.Kind);
                Assert.Equal(p.Key.Kind, g.Kind);
                // On the guest, Dirty is expected to hold exactly the bit of the one group that
                // arrived.
                Assert.Equal(1u << p.Value, g.Dirty);
                // The marked group arrives; the others keep the guest's defaults.
                for (int f = 1; f < blank.FieldCount; f++)
                    Assert.True(Bytes(f == p.Value ? p.Key.State : blank, f).AsSpan().SequenceEqual(Bytes(g.State, f)),
                        g.State.GetType().Name + " group " + f + " when " + p.Value + " is sent");
            }
            foreach (HostEntity e in whole) Same(e.State, got[e.Id].State, e.State.GetType().Name);
        }
        finally { mirror.Dispose(); }
    }

    [Fact]
    public void DefsBatchAndAnchorRoundTrip()
    {
        var defs = new HostDefs();
        var geom = new GeomDef
        {
            Pos = new[] { new Vector3(0f, 0f, 0.5f), new Vector3(1f, 0f, -1f), new Vector3(1f, 2f, 0f) },
            Uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f) },
            Tris = new[] { new[] { 0, 1, 2 }, new int[0], new[] { 2, 1, 0, 0, 1, 2 } },
            Colors = new[] { new Color32(1, 2, 3, 4), new Color32(255, 0, 0, 255), new Color32(0, 0, 0, 0) },
            HasZ = true
        };
        // flat leaves Uv and Colors null and HasZ false, and repeats an index, so absent arrays
        // must come back null. geom, by contrast, has an empty submesh.
        var flat = new GeomDef { Pos = new[] { new Vector3(-1f, 3f, 0f), new Vector3(200f, 0.5f, 0f) }, Tris = new[] { new[] { 0, 1, 1 } } };
        var tex = new Texture2D(64, 32) { name = "atlas", filterMode = FilterMode.Point };
        Shader shader = Shader.Create("Wire/Sprite");
        var font = new Font("WirePixel");
        AudioClip clip = AudioClip.Create("wire_hit", 22050, 1, 44100, false);
        var mirror = new SceneMirror();
        try
        {
            var cs = new HostDefs.ClientState();
            int g1 = defs.GetGeomId(geom, 11), g2 = defs.GetGeomId(flat, 12);
            // Ensure queues each def for this client; TakePending then returns a single message
            // holding all of them.
            defs.Ensure(cs, (byte)DefKind.Geom, g1);
            defs.Ensure(cs, (byte)DefKind.Geom, g2);
            defs.Ensure(cs, (byte)DefKind.Texture, defs.GetTextureId(tex));
            defs.Ensure(cs, (byte)DefKind.Shader, defs.GetShaderId(shader));
            defs.Ensure(cs, (byte)DefKind.Font, defs.GetFontId(font));
            defs.Ensure(cs, (byte)DefKind.Clip, defs.GetClipId(clip));
            ByteWriter msg;
            Assert.True(defs.TakePending(cs, out msg));

            var r = new ByteReader(msg.Buffer, 0, msg.Length);
            // The message starts with its type byte, which is consumed here because ReadDefs
            // starts reading after it.
            Assert.Equal((int)SMsg.Defs, r.U8());
            mirror.ReadDefs(r);
            Assert.Equal(0, r.Remaining);
            Same(geom, Priv<Dictionary<int, GeomDef>>(mirror, "m_geoms")[g1], "geom");
            Same(flat, Priv<Dictionary<int, GeomDef>>(mirror, "m_geoms")[g2], "flat geom");
            // A texture travels as name, size and filter mode only, not as pixels.
            Same(new TextureDef { Name = "atlas", Width = 64, Height = 32, Filter = (int)FilterMode.Point },
                Priv<Dictionary<int, TextureDef>>(mirror, "m_textureDefs")[defs.GetTextureId(tex)], "texture");
            Same(new NamedDef { Name = "Wire/Sprite" }, Priv<Dictionary<int, NamedDef>>(mirror, "m_shaderDefs")[defs.GetShaderId(shader)], "shader");
            Same(new NamedDef { Name = "WirePixel" }, Priv<Dictionary<int, NamedDef>>(mirror, "m_fontDefs")[defs.GetFontId(font)], "font");
            // The clip length is 22050 samples at 44100 Hz, which is 0.5 seconds.
            Same(new NamedDef { Name = "wire_hit", Length = 0.5f }, Priv<Dictionary<int, NamedDef>>(mirror, "m_clipDefs")[defs.GetClipId(clip)], "clip");
        }
        finally
        {
            mirror.Dispose();
            // The Unity objects are destroyed only after the mirror is disposed, and this happens
            // even when an assertion fails.
            UnityEngine.Object.DestroyImmediate(tex); UnityEngine.Object.DestroyImmediate(shader);
            UnityEngine.Object.DestroyImmediate(font); UnityEngine.Object.DestroyImmediate(clip);
        }

        var a = new PredictionAnchor
        {
            Player = 3, RemoteSlot = 4, Pos = new Vector2(12.5f, -3f), Vel = new Vector2(-1f, 0.25f), Face = new Vector2(0f, -1f),
            SpeedMax = 6f, Accel = 40f, AccelRev = 80f, Decel = 30f, Friction = 0.9f, InputMul = 0.75f, AnimTagVel = 1.1f,
            Flags = 1 | 4 | 8, FixedDt = 0.02f, ApplyDelay = 0.016f, CameraId = 300, AimOffsetY = 0.6f, MouseEdge = 0.15f,
            FreeLeft = 1f, FreeRight = 2f, FreeDown = 3f, FreeUp = 4f
        };
        var aw = new ByteWriter(16);
        a.Write(aw);
        var ar = new ByteReader(aw.Buffer, 0, aw.Length);
        PredictionAnchor b = PredictionAnchor.Read(ar);
        Assert.Equal(0, ar.Remaining);
        Same(a, b, "anchor");
        // Flags 1 | 4 | 8 is expected to surface through the derived properties CanMove, MoveFree
        // and Paused.
        Assert.True(b.CanMove && b.MoveFree && b.Paused);
    }

    [Fact]
    public void MirroredCameraAddsOnlyImageEffects()
    {
        // The camera's effect list names the game's image effect and a component that is none.
        var fx = new ByteWriter(64);
        // Effect list layout: a component count byte, then for each component its type's full
        // name, a flag, a field count, and each field's name followed by its FxCodec value;
        // LevelController carries no fields.
        fx.U8(2);
        fx.Str(typeof(PixelEffect).FullName); fx.Bool(true); fx.U8(1);
        fx.Str("m_intensity"); FxCodec.WriteValue(fx, FxCodec.TFloat, 0.5f, null, null);
        fx.Str(typeof(LevelController).FullName); fx.Bool(true); fx.U8(0);
        var cam = new HostEntity(1, 3);
        Fill(cam.State);
        ((CameraState)cam.State).Fx = fx.ToArray();
        // Every group is marked so the camera arrives fully defined.
        for (int f = 1; f < cam.State.FieldCount; f++) cam.Mark(f, 1);
        var w = new ByteWriter(256);
        Record(w, cam, 2);
        var mirror = new SceneMirror();
        try
        {
            mirror.ReadRecords(new ByteReader(w.Buffer, 0, w.Length), 1);
            // ReadRecords only fills entity state; Apply is what creates the Unity camera that
            // TryGetCamera looks up.
            mirror.Apply();
            Camera c;
            Assert.True(mirror.TryGetCamera(1, out c));
            Assert.Equal(0.5f, c.GetComponent<PixelEffect>().m_intensity);
            Assert.Null(c.GetComponent<LevelController>());
        }
        finally { mirror.Dispose(); }
    }

    /// <summary>
    /// A local enum, so the check shows FxCodec handles enum types it was not written against.
    /// </summary>
    enum Mode { Off, Soft, Hard }

    [Fact]
    public void FxCodecSkipsUnknownFieldTypesAndKeepsNulls()
    {
        var defs = new HostDefs();
        Shader shader = Shader.Create("Wire/Fx");
        int sid = defs.GetShaderId(shader);
        // The values as SceneCapture.WriteEffects hands them on: string, Shader, Texture and float[] carry their own null.
        object[] vals = { 2.5f, null, "", Mode.Hard, new Vector4(1f, 2f, 3f, 4f), null, new[] { 0.5f, -1f }, shader, null, true, new Rect(1f, 2f, 3f, 4f) };
        Type[] types = { typeof(float), typeof(string), typeof(string), typeof(Mode), typeof(Vector4), typeof(float[]), typeof(float[]), typeof(Shader), typeof(Texture), typeof(bool), typeof(Rect) };
        var w = new ByteWriter(64);
        for (int i = 0; i < vals.Length; i++) FxCodec.WriteValue(w, FxCodec.TypeCode(types[i]), vals[i], defs.GetShaderId, defs.GetTextureId);

        // A guest without the effect type steps over every value.
        var r = new ByteReader(w.Buffer, 0, w.Length);
        // With a null type, ReadValue still consumes each value's bytes, which r.Remaining being 0
        // confirms.
        for (int i = 0; i < vals.Length; i++) Assert.Null(FxCodec.ReadValue(r, null, id => shader, id => null));
        Assert.Equal(0, r.Remaining);

        // A guest with it gets the values back, nulls as nulls; a field it lacks in between is skipped.
        r = new ByteReader(w.Buffer, 0, w.Length);
        for (int i = 0; i < vals.Length; i++)
        {
            // Passing null at index 4 skips that value in the middle of the stream, and the values
            // after it must still line up; the shader comes back through the resolver only for
            // sid.
            object v = FxCodec.ReadValue(r, i == 4 ? null : types[i], id => id == sid ? shader : null, id => null);
            Same(i == 4 ? null : vals[i], v, "value " + i);
        }
        Assert.Equal(0, r.Remaining);
        UnityEngine.Object.DestroyImmediate(shader);
    }

    [Fact]
    public void UdpReliableMessagesArriveWholeAndInOrderUnderLoss()
    {
        // The host listens on 27400 with no remote, and the guest sends to it over loopback.
        var host = new UdpTransport(27400, null, 0);
        var guest = new UdpTransport(27401, "127.0.0.1", 27400);
        // SimLossPercent is static, which is why the finally block resets it to 0; otherwise the
        // loss would carry into other tests.
        UdpTransport.SimLossPercent = 30;
        try
        {
            var rnd = new System.Random(7);
            var sent = new List<byte[]>();
            // A fixed seed makes the payloads repeatable; the sizes mix single bytes with messages
            // of several thousand bytes.
            foreach (int n in new[] { 1, 1100, 1101, 5000, 3, 12345, 2200 })
            {
                var b = new byte[n];
                rnd.NextBytes(b);
                sent.Add(b);
                Assert.True(guest.Send(UdpTransport.HostPeerId, b, n, true));
            }
            var got = new List<byte[]>();
            var back = new List<byte[]>();
            PacketHandler atHost = (peer, buf, off, len, reliable) =>
            {
                // Unreliable packets are ignored, so only the reliable channel is counted.
                if (!reliable) return;
                byte[] m = buf.AsSpan(off, len).ToArray();
                got.Add(m);
                // Each message goes back to the guest, so both directions repair their losses.
                host.Send(peer, m, m.Length, true);
            };
            PacketHandler atGuest = (peer, buf, off, len, reliable) => { if (reliable) back.Add(buf.AsSpan(off, len).ToArray()); };
            var clock = Stopwatch.StartNew();
            // Both sides are polled until every message has arrived in both directions, or 20
            // seconds pass; the sleep gives retransmits time to fire.
            while ((got.Count < sent.Count || back.Count < sent.Count) && clock.Elapsed.TotalSeconds < 20)
            {
                host.Poll(atHost);
                guest.Poll(atGuest);
                Thread.Sleep(2);
            }
            // Late retransmits deliver nothing twice.
            for (var quiet = Stopwatch.StartNew(); quiet.Elapsed.TotalSeconds < 0.5;) { host.Poll(atHost); guest.Poll(atGuest); Thread.Sleep(2); }
            // Equal counts after the quiet period show that nothing was delivered twice, and the
            // per-index comparisons show that order was kept.
            Assert.Equal(sent.Count, got.Count);
            Assert.Equal(sent.Count, back.Count);
            for (int i = 0; i < sent.Count; i++)
            {
                Assert.True(sent[i].AsSpan().SequenceEqual(got[i]), "to host, message " + i);
                Assert.True(sent[i].AsSpan().SequenceEqual(back[i]), "to guest, message " + i);
            }
        }
        finally
        {
            // Shutting both transports down frees their ports for later runs.
            UdpTransport.SimLossPercent = 0;
            host.Shutdown();
            guest.Shutdown();
        }
    }
}

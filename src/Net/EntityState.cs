/*
 * Defines the per-entity state objects that the host fills, serialises group by group, and the
 * guest rebuilds. A record's kind goes through EntityState.Create to get an empty state, then Read
 * is called once for each group number in the record's mask. Each Write(field) must produce
 * exactly the bytes the matching Read(field) consumes, or every later value in the stream is
 * misread. The shared helpers frame blobs and matrices the same way for all kinds. TextParams
 * carries a renderer's text settings, and Proto fixes the index of each replicated shader
 * property.
 */
using System;
using CrawlOnline.Util;
using UnityEngine;

namespace CrawlOnline.Net
{
    /// <summary>
    /// The replicated state of one entity, split into numbered field groups. The host marks a
    /// group when any value in it changes and writes only the marked groups; the guest reads them
    /// back in the same order. Group 0 is never written: bit 0 of a record's mask means destroyed.
    /// </summary>
    public abstract class EntityState
    {
        /// <summary>Number of groups including the unused group 0.</summary>
        public abstract int FieldCount { get; }
        /// <summary>
        /// Writes one group's values. Read must consume exactly these bytes in this order; unknown
        /// group numbers write nothing here, while Read rejects them.
        /// </summary>
        public abstract void Write(int field, ByteWriter w);
        public abstract void Read(int field, ByteReader r);

        /// <summary>
        /// Casting an int to EntityKind never fails, so an unknown kind falls through the switch to
        /// the exception rather than producing a wrong state type.
        /// </summary>
        public static EntityState Create(int kind)
        {
            switch ((EntityKind)kind)
            {
                case EntityKind.Global: return new GlobalState();
                case EntityKind.Renderer: return new RendererState();
                case EntityKind.Material: return new MaterialState();
                case EntityKind.Camera: return new CameraState();
                case EntityKind.Audio: return new AudioState();
            }
            throw new FormatException("unknown entity kind " + kind);
        }

        /// <summary>
        /// Returns rather than throws, so callers can write "throw BadField(field)" as a switch
        /// default and the compiler sees that path end.
        /// </summary>
        protected static FormatException BadField(int field)
        {
            return new FormatException("bad field " + field);
        }

        // Length-prefixed blob; the state keeps its own copy.
        protected static void WriteBlob(ByteWriter w, byte[] b)
        {
            // WriteBlob needs a non-null array, which is why the blob fields start as empty
            // arrays. An empty blob costs only its length prefix.
            w.VarU((uint)b.Length);
            w.Bytes(b, 0, b.Length);
        }

        protected static byte[] ReadBlob(ByteReader r)
        {
            // The array is always freshly sized from the prefix, so a zero length gives an empty
            // array, never null.
            var b = new byte[r.VarU()];
            r.Bytes(b, 0, b.Length);
            return b;
        }

        // Row by row: m00 m01 m02 m03, m10 ...
        protected static void WriteMatrix(ByteWriter w, Matrix4x4 m)
        {
            // Always 16 floats, 64 bytes, with no compression for the usual zero bottom row.
            w.F32(m.m00); w.F32(m.m01); w.F32(m.m02); w.F32(m.m03);
            w.F32(m.m10); w.F32(m.m11); w.F32(m.m12); w.F32(m.m13);
            w.F32(m.m20); w.F32(m.m21); w.F32(m.m22); w.F32(m.m23);
            w.F32(m.m30); w.F32(m.m31); w.F32(m.m32); w.F32(m.m33);
        }

        protected static Matrix4x4 ReadMatrix(ByteReader r)
        {
            // Starts as all zeros, but every element is overwritten below, so the result does not
            // depend on that start.
            var m = new Matrix4x4();
            m.m00 = r.F32(); m.m01 = r.F32(); m.m02 = r.F32(); m.m03 = r.F32();
            m.m10 = r.F32(); m.m11 = r.F32(); m.m12 = r.F32(); m.m13 = r.F32();
            m.m20 = r.F32(); m.m21 = r.F32(); m.m22 = r.F32(); m.m23 = r.F32();
            m.m30 = r.F32(); m.m31 = r.F32(); m.m32 = r.F32(); m.m33 = r.F32();
            return m;
        }
    }

    /// <summary>Entity 0: the host's screen size, skybox and which cameras are the game's.</summary>
    public sealed class GlobalState : EntityState
    {
        /// <summary>
        /// The trailing numbers are group numbers; each group is written and read as a unit.
        /// </summary>
        public int ScreenW, ScreenH;   // 1
        public int SkyMatId;           // 2: material entity id, 0 for none
        public int GameCamId, MenuCamId; // 3: camera entity ids, 0 for none

        /// <summary>
        /// Groups 1 to 3 plus the unused group 0.
        /// </summary>
        public override int FieldCount { get { return 4; } }

        public override void Write(int field, ByteWriter w)
        {
            switch (field)
            {
                case 1: w.VarU((uint)ScreenW); w.VarU((uint)ScreenH); break;
                case 2: w.VarU((uint)SkyMatId); break;
                case 3: w.VarU((uint)GameCamId); w.VarU((uint)MenuCamId); break;
            }
        }

        public override void Read(int field, ByteReader r)
        {
            switch (field)
            {
                case 1: ScreenW = (int)r.VarU(); ScreenH = (int)r.VarU(); break;
                case 2: SkyMatId = (int)r.VarU(); break;
                case 3: GameCamId = (int)r.VarU(); MenuCamId = (int)r.VarU(); break;
                default: throw BadField(field);
            }
        }
    }

    public sealed class CameraState : EntityState
    {
        // 1: settings
        public bool Enabled;
        public float Depth;
        public int CullingMask;
        public int ClearFlags;
        public Color Bg;
        public bool Ortho;
        public float Near, Far, Fov;
        public Rect Rect;
        // 2
        public float OrthoSize;
        // 3: world transform
        public Vector3 Pos;
        public Quaternion Rot;
        // 4: image effects as SceneCapture.WriteEffects lays them out
        public byte[] Fx = new byte[0];

        /// <summary>
        /// Four groups plus group 0, so Pos and Rot can change without resending the settings in
        /// group 1.
        /// </summary>
        public override int FieldCount { get { return 5; } }

        public override void Write(int field, ByteWriter w)
        {
            switch (field)
            {
                case 1:
                    // CullingMask goes as a fixed 32-bit integer, so every bit pattern, including
                    // one with the top bit set, keeps its exact value. ClearFlags fits in one
                    // byte.
                    w.Bool(Enabled); w.F32(Depth); w.I32(CullingMask); w.U8(ClearFlags); w.Col(Bg);
                    w.Bool(Ortho); w.F32(Near); w.F32(Far); w.F32(Fov); w.Rect(Rect);
                    break;
                case 2: w.F32(OrthoSize); break;
                // Position and rotation share a group, so one moving camera sends both together.
                case 3: w.Vec3(Pos); w.Quat(Rot); break;
                case 4: WriteBlob(w, Fx); break;
            }
        }

        public override void Read(int field, ByteReader r)
        {
            switch (field)
            {
                case 1:
                    Enabled = r.Bool(); Depth = r.F32(); CullingMask = r.I32(); ClearFlags = r.U8(); Bg = r.Col();
                    Ortho = r.Bool(); Near = r.F32(); Far = r.F32(); Fov = r.F32(); Rect = r.Rect();
                    break;
                case 2: OrthoSize = r.F32(); break;
                case 3: Pos = r.Vec3(); Rot = r.Quat(); break;
                // Fx is replaced by a new array rather than filled in, so its length always
                // matches the blob received.
                case 4: Fx = ReadBlob(r); break;
                default: throw BadField(field);
            }
        }
    }

    /// <summary>
    /// A mesh or text renderer. The host's localToWorld travels as Pos (column 3) and the 3x3
    /// part split over groups 3 and 4, so a sprite that only moves sends group 2 alone.
    /// </summary>
    public sealed class RendererState : EntityState
    {
        // 1
        public bool Visible, IsText;
        /// <summary>
        /// Layer goes as one byte; the sorting values are signed varints, so negative values are
        /// allowed.
        /// </summary>
        public int Layer, SortingLayerId, SortingOrder;
        // 2
        public Vector3 Pos;
        // 3: in-plane rotation and scale
        public float M00, M01, M10, M11;
        // 4: the Z-related terms
        public float M02, M12, M20, M21, M22;
        // 5: geometry def id, 0 for none
        public int GeomId;
        // 6: vertex colour when the geometry carries none
        public bool UniformColor = true;
        /// <summary>
        /// White by default, so a renderer tints nothing until group 6 says otherwise.
        /// </summary>
        public Color32 Color = new Color32(255, 255, 255, 255);
        // 7: material entity ids per slot, 0 for an empty slot
        public int[] Mats = new int[0];
        // 8: property block; an index of 16 or more is float 16+i held in the value's x
        public int BlockCount;
        /// <summary>
        /// Fixed at eight entries. Read indexes these arrays directly, so a received BlockCount
        /// above 8 throws IndexOutOfRangeException.
        /// </summary>
        public readonly byte[] BlockIdx = new byte[8];
        public readonly Vector4[] BlockVal = new Vector4[8];
        // 9
        public readonly TextParams Text = new TextParams();
        // 10: 1..4 for a player's renderer, other values for the host's cursors and arrows
        public int Owner;

        /// <summary>
        /// Ten groups plus group 0.
        /// </summary>
        public override int FieldCount { get { return 11; } }

        /// <summary>
        /// Rebuilds the affine localToWorld: the 3x3 part from groups 3 and 4, the translation
        /// column from Pos, a bottom row of 0, 0, 0, 1. For example, a sprite at (2, 3, 0) with
        /// uniform scale 2 gives M00 = M11 = 2 and m03 = 2, m13 = 3.
        /// </summary>
        public Matrix4x4 GetMatrix()
        {
            var m = new Matrix4x4();
            m.m00 = M00; m.m01 = M01; m.m02 = M02; m.m03 = Pos.x;
            m.m10 = M10; m.m11 = M11; m.m12 = M12; m.m13 = Pos.y;
            m.m20 = M20; m.m21 = M21; m.m22 = M22; m.m23 = Pos.z;
            m.m33 = 1f;
            return m;
        }

        public override void Write(int field, ByteWriter w)
        {
            switch (field)
            {
                case 1:
                    // Both flags share one byte: bit 1 is Visible, bit 2 is IsText.
                    w.U8((Visible ? 1 : 0) | (IsText ? 2 : 0));
                    w.U8(Layer); w.VarI(SortingLayerId); w.VarI(SortingOrder);
                    break;
                case 2: w.Vec3(Pos); break;
                case 3: w.F32(M00); w.F32(M01); w.F32(M10); w.F32(M11); break;
                case 4: w.F32(M02); w.F32(M12); w.F32(M20); w.F32(M21); w.F32(M22); break;
                case 5: w.VarU((uint)GeomId); break;
                case 6: w.Bool(UniformColor); w.Col32(Color); break;
                case 7:
                    // The count comes first, so a renderer with no slots sends only a zero count.
                    w.VarU((uint)Mats.Length);
                    for (int i = 0; i < Mats.Length; i++) w.VarU((uint)Mats[i]);
                    break;
                case 8:
                    w.U8(BlockCount);
                    // Only the first BlockCount entries are sent, each as its index byte and a
                    // Vector4, so entries past the count are ignored.
                    for (int i = 0; i < BlockCount; i++) { w.U8(BlockIdx[i]); w.Vec4(BlockVal[i]); }
                    break;
                case 9: Text.Write(w); break;
                case 10: w.VarI(Owner); break;
            }
        }

        public override void Read(int field, ByteReader r)
        {
            switch (field)
            {
                case 1:
                    int flags = r.U8();
                    Visible = (flags & 1) != 0; IsText = (flags & 2) != 0;
                    Layer = r.U8(); SortingLayerId = r.VarI(); SortingOrder = r.VarI();
                    break;
                case 2: Pos = r.Vec3(); break;
                case 3: M00 = r.F32(); M01 = r.F32(); M10 = r.F32(); M11 = r.F32(); break;
                case 4: M02 = r.F32(); M12 = r.F32(); M20 = r.F32(); M21 = r.F32(); M22 = r.F32(); break;
                case 5: GeomId = (int)r.VarU(); break;
                case 6: UniformColor = r.Bool(); Color = r.Col32(); break;
                case 7:
                    // A new array is built from the received count and only then assigned to Mats.
                    var mats = new int[r.VarU()];
                    for (int i = 0; i < mats.Length; i++) mats[i] = (int)r.VarU();
                    Mats = mats;
                    break;
                case 8:
                    BlockCount = r.U8();
                    // The same arrays are reused; entries past the new BlockCount keep older
                    // values but are never read because the count bounds every loop.
                    for (int i = 0; i < BlockCount; i++) { BlockIdx[i] = (byte)r.U8(); BlockVal[i] = r.Vec4(); }
                    break;
                case 9: Text.Read(r); break;
                case 10: Owner = r.VarI(); break;
                default: throw BadField(field);
            }
        }
    }

    /// <summary>
    /// A material: its shader and the Proto properties it has. Each list holds the property's
    /// index in the Proto array and its value; the arrays are sized for every Proto property and
    /// only the first ...Count entries are meaningful.
    /// </summary>
    public sealed class MaterialState : EntityState
    {
        // 1
        public string Name;
        public int ShaderId;
        public int RenderQueue;
        public string[] Keywords = new string[0];
        // 2: TexST is offset in x, y and scale in z, w
        public int TexCount;
        /// <summary>
        /// Each array has one slot per Proto property, so a material can list each property at most
        /// once. A received count larger than the Proto list throws on indexing.
        /// </summary>
        public readonly byte[] TexIdx = new byte[Proto.TexProps.Length];
        public readonly int[] TexId = new int[Proto.TexProps.Length];
        public readonly Vector4[] TexST = new Vector4[Proto.TexProps.Length];
        // 3
        public int VecCount;
        public readonly byte[] VecIdx = new byte[Proto.VecProps.Length];
        public readonly Vector4[] VecVal = new Vector4[Proto.VecProps.Length];
        // 4
        public int FloatCount;
        public readonly byte[] FloatIdx = new byte[Proto.FloatProps.Length];
        public readonly float[] FloatVal = new float[Proto.FloatProps.Length];
        // 5
        public int MatrixCount;
        public readonly byte[] MatrixIdx = new byte[Proto.MatrixProps.Length];
        public readonly Matrix4x4[] MatrixVal = new Matrix4x4[Proto.MatrixProps.Length];

        public override int FieldCount { get { return 6; } }

        public override void Write(int field, ByteWriter w)
        {
            switch (field)
            {
                case 1:
                    // RenderQueue is a signed varint; keywords go as a count followed by each
                    // string.
                    w.Str(Name); w.VarU((uint)ShaderId); w.VarI(RenderQueue);
                    w.VarU((uint)Keywords.Length);
                    for (int i = 0; i < Keywords.Length; i++) w.Str(Keywords[i]);
                    break;
                case 2:
                    w.U8(TexCount);
                    // Each texture entry is its Proto index, the texture def id, then offset and
                    // scale as one Vector4.
                    for (int i = 0; i < TexCount; i++) { w.U8(TexIdx[i]); w.VarU((uint)TexId[i]); w.Vec4(TexST[i]); }
                    break;
                case 3:
                    w.U8(VecCount);
                    for (int i = 0; i < VecCount; i++) { w.U8(VecIdx[i]); w.Vec4(VecVal[i]); }
                    break;
                case 4:
                    w.U8(FloatCount);
                    for (int i = 0; i < FloatCount; i++) { w.U8(FloatIdx[i]); w.F32(FloatVal[i]); }
                    break;
                case 5:
                    w.U8(MatrixCount);
                    // Each matrix costs a byte for its index plus 64 bytes from WriteMatrix.
                    for (int i = 0; i < MatrixCount; i++) { w.U8(MatrixIdx[i]); WriteMatrix(w, MatrixVal[i]); }
                    break;
            }
        }

        public override void Read(int field, ByteReader r)
        {
            switch (field)
            {
                case 1:
                    Name = r.Str(); ShaderId = (int)r.VarU(); RenderQueue = r.VarI();
                    // Keywords is replaced by a freshly sized array, so removed keywords do not
                    // linger.
                    var kw = new string[r.VarU()];
                    for (int i = 0; i < kw.Length; i++) kw[i] = r.Str();
                    Keywords = kw;
                    break;
                case 2:
                    TexCount = r.U8();
                    // Read in the same order as written: index byte, def id, then the offset and
                    // scale vector.
                    for (int i = 0; i < TexCount; i++) { TexIdx[i] = (byte)r.U8(); TexId[i] = (int)r.VarU(); TexST[i] = r.Vec4(); }
                    break;
                case 3:
                    VecCount = r.U8();
                    for (int i = 0; i < VecCount; i++) { VecIdx[i] = (byte)r.U8(); VecVal[i] = r.Vec4(); }
                    break;
                case 4:
                    FloatCount = r.U8();
                    for (int i = 0; i < FloatCount; i++) { FloatIdx[i] = (byte)r.U8(); FloatVal[i] = r.F32(); }
                    break;
                case 5:
                    MatrixCount = r.U8();
                    for (int i = 0; i < MatrixCount; i++) { MatrixIdx[i] = (byte)r.U8(); MatrixVal[i] = ReadMatrix(r); }
                    break;
                default: throw BadField(field);
            }
        }
    }

    public sealed class AudioState : EntityState
    {
        // 1: TypeMask is the game's sound type, for its volume fader
        public int ClipId;
        public bool Loop;
        public int TypeMask;
        // 2: PlayState 0 stopped, 1 playing, 2 paused; Token changes on every restart
        public int PlayState;
        public float Time;
        public int Token;
        // 3: Volume has the type volume divided out
        public float Volume = 1f, Pitch = 1f, Pan;
        // 4: filters as SceneCapture.WriteFilters lays them out
        public byte[] Filters = new byte[0];

        /// <summary>
        /// Four groups plus group 0, so playback changes in group 2 travel without the clip or mix
        /// settings.
        /// </summary>
        public override int FieldCount { get { return 5; } }

        public override void Write(int field, ByteWriter w)
        {
            switch (field)
            {
                case 1: w.VarU((uint)ClipId); w.Bool(Loop); w.U8(TypeMask); break;
                // Play state, position in seconds and Token travel together, so a restart and its
                // new time arrive in the same update. Token is written as a 16-bit value.
                case 2: w.U8(PlayState); w.F32(Time); w.U16(Token); break;
                // Volume, pitch and pan are plain floats with no range limits applied here.
                case 3: w.F32(Volume); w.F32(Pitch); w.F32(Pan); break;
                case 4: WriteBlob(w, Filters); break;
            }
        }

        public override void Read(int field, ByteReader r)
        {
            switch (field)
            {
                case 1: ClipId = (int)r.VarU(); Loop = r.Bool(); TypeMask = r.U8(); break;
                // Read in the same order as written: the state byte, the float time, then the
                // 16-bit token.
                case 2: PlayState = r.U8(); Time = r.F32(); Token = r.U16(); break;
                case 3: Volume = r.F32(); Pitch = r.F32(); Pan = r.F32(); break;
                case 4: Filters = ReadBlob(r); break;
                default: throw BadField(field);
            }
        }
    }

    /// <summary>A TextMesh's settings, group 9 of a text renderer.</summary>
    public sealed class TextParams
    {
        /// <summary>
        /// Starts as an empty string rather than null, so SameAs and Write see a value before any
        /// text is assigned.
        /// </summary>
        public string Text = "";
        public int FontId;
        public int FontSize;
        public int FontStyle;
        public float CharacterSize;
        public float LineSpacing;
        public int Anchor;
        public int Alignment;
        public float TabSize;
        public bool RichText;
        public float OffsetZ;
        public Color Color;

        // Exact comparison, like the host's other change checks.
        public bool SameAs(TextParams o)
        {
            // Color is compared channel by channel with exact float equality, so any tiny
            // difference counts as a change.
            return Text == o.Text && FontId == o.FontId && FontSize == o.FontSize && FontStyle == o.FontStyle &&
                CharacterSize == o.CharacterSize && LineSpacing == o.LineSpacing && Anchor == o.Anchor &&
                Alignment == o.Alignment && TabSize == o.TabSize && RichText == o.RichText && OffsetZ == o.OffsetZ &&
                Color.r == o.Color.r && Color.g == o.Color.g && Color.b == o.Color.b && Color.a == o.Color.a;
        }

        /// <summary>
        /// Copies every field that SameAs compares. A new field has to be added to SameAs,
        /// CopyFrom, Write and Read together, or changes to it are missed or lost.
        /// </summary>
        public void CopyFrom(TextParams o)
        {
            Text = o.Text; FontId = o.FontId; FontSize = o.FontSize; FontStyle = o.FontStyle;
            CharacterSize = o.CharacterSize; LineSpacing = o.LineSpacing; Anchor = o.Anchor;
            Alignment = o.Alignment; TabSize = o.TabSize; RichText = o.RichText; OffsetZ = o.OffsetZ;
            Color = o.Color;
        }

        public void Write(ByteWriter w)
        {
            // FontSize is a signed varint; FontStyle, Anchor and Alignment each take one byte;
            // Color goes as a full float colour.
            w.Str(Text); w.VarU((uint)FontId); w.VarI(FontSize); w.U8(FontStyle);
            w.F32(CharacterSize); w.F32(LineSpacing); w.U8(Anchor); w.U8(Alignment);
            w.F32(TabSize); w.Bool(RichText); w.F32(OffsetZ); w.Col(Color);
        }

        public void Read(ByteReader r)
        {
            // Read in the same order as Write: string and ids first, then the sizing floats, the
            // two one-byte enums, then TabSize, RichText, OffsetZ and Color.
            Text = r.Str(); FontId = (int)r.VarU(); FontSize = r.VarI(); FontStyle = r.U8();
            CharacterSize = r.F32(); LineSpacing = r.F32(); Anchor = r.U8(); Alignment = r.U8();
            TabSize = r.F32(); RichText = r.Bool(); OffsetZ = r.F32(); Color = r.Col();
        }
    }

    /// <summary>
    /// The shader properties that are replicated. A property travels as its index in these
    /// arrays, so host and guest must list them in the same order.
    /// </summary>
    public static class Proto
    {
        /// <summary>
        /// The array position is the wire index; for example, in VecProps _Tint is index 1.
        /// Appending keeps older indices valid, while reordering changes what received indices
        /// mean.
        /// </summary>
        public static readonly string[] TexProps = { "_MainTex", "_ColorRamp" };
        public static readonly string[] VecProps = { "_Color", "_Tint", "_FlashCol", "_ClipRect" };
        public static readonly string[] FloatProps = { "_OffsetY" };
        /// <summary>
        /// Empty, so the matrix arrays have length 0 and any nonzero MatrixCount received makes
        /// Read throw.
        /// </summary>
        public static readonly string[] MatrixProps = { };
    }
}

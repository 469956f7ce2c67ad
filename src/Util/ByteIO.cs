/*
 * Writes and reads a compact little-endian binary format, where each ByteWriter method has a
 * ByteReader counterpart that must be called in the same order. Signed variable-length integers
 * use zigzag over unsigned LEB128, and strings carry their UTF-8 byte count plus one so that null
 * can be told apart from "". A writer can be reused through Reset; Buffer and Length expose its
 * bytes without copying, while ToArray returns a copy.
 */
using System;
using System.Text;
using UnityEngine;

namespace CrawlOnline.Util
{
    /// <summary>Binary writer over a growable byte[].</summary>
    public sealed class ByteWriter
    {
        private byte[] m_buf;
        private int m_pos;

        /// <summary>
        /// At least 16 bytes, so a capacity of 0 still gets a buffer and the doubling in Ensure
        /// never starts from zero.
        /// </summary>
        public ByteWriter(int capacity = 1024) { m_buf = new byte[Math.Max(16, capacity)]; }

        public byte[] Buffer { get { return m_buf; } }
        public int Length { get { return m_pos; } }
        /// <summary>
        /// Length and Position share m_pos, so moving Position back also shortens Length.
        /// </summary>
        public int Position { get { return m_pos; } set { Ensure(value); m_pos = value; } }
        public void Reset() { m_pos = 0; }

        private void Ensure(int needed)
        {
            if (needed <= m_buf.Length) return;
            // Doubles until the need is met, e.g. a 16-byte buffer asked for 40 bytes grows to 32
            // and then 64.
            int cap = m_buf.Length * 2;
            while (cap < needed) cap *= 2;
            var nb = new byte[cap];
            System.Buffer.BlockCopy(m_buf, 0, nb, 0, m_pos);
            m_buf = nb;
        }

        public void U8(int v) { Ensure(m_pos + 1); m_buf[m_pos++] = (byte)v; }
        public void Bool(bool v) { U8(v ? 1 : 0); }
        /// <summary>
        /// Only the low 16 bits are kept, low byte first: 0x12345 writes 0x45 then 0x23.
        /// </summary>
        public void U16(int v)
        {
            Ensure(m_pos + 2);
            m_buf[m_pos++] = (byte)v;
            m_buf[m_pos++] = (byte)(v >> 8);
        }
        public void U32(uint v)
        {
            Ensure(m_pos + 4);
            m_buf[m_pos++] = (byte)v;
            m_buf[m_pos++] = (byte)(v >> 8);
            m_buf[m_pos++] = (byte)(v >> 16);
            m_buf[m_pos++] = (byte)(v >> 24);
        }
        public void I32(int v) { U32((uint)v); }
        /// <summary>
        /// Low 32-bit half first, then the high half, matching ByteReader.U64.
        /// </summary>
        public void U64(ulong v) { U32((uint)(v)); U32((uint)(v >> 32)); }
        public void F32(float f) { FloatBits b; b.U = 0; b.F = f; U32(b.U); }

        /// <summary>Unsigned LEB128.</summary>
        public void VarU(uint v)
        {
            // Reserves five bytes, the most a 32-bit value can take at seven bits per byte.
            Ensure(m_pos + 5);
            while (v >= 128)
            {
                // Each byte carries seven bits plus a continuation flag: 300 is written as 0xAC
                // then 0x02.
                m_buf[m_pos++] = (byte)(v | 0x80);
                v >>= 7;
            }
            m_buf[m_pos++] = (byte)v;
        }
        /// <summary>
        /// Zigzag maps 0, -1, 1, -2 to 0, 1, 2, 3, so small negative numbers still fit in one byte.
        /// </summary>
        public void VarI(int v) { VarU((uint)((v << 1) ^ (v >> 31))); }

        /// <summary>Length-prefixed UTF-8 string. null and "" are distinct: stored as len+1.</summary>
        public void Str(string s)
        {
            if (s == null) { VarU(0); return; }
            int n = Encoding.UTF8.GetByteCount(s);
            // The tag counts UTF-8 bytes, not characters: "é" takes two bytes, so it is written as
            // tag 3 followed by those two bytes.
            VarU((uint)(n + 1));
            Ensure(m_pos + n);
            Encoding.UTF8.GetBytes(s, 0, s.Length, m_buf, m_pos);
            m_pos += n;
        }

        public void Bytes(byte[] data, int offset, int count)
        {
            Ensure(m_pos + count);
            System.Buffer.BlockCopy(data, offset, m_buf, m_pos, count);
            m_pos += count;
        }

        public void Vec2(Vector2 v) { F32(v.x); F32(v.y); }
        public void Vec3(Vector3 v) { F32(v.x); F32(v.y); F32(v.z); }
        public void Vec4(Vector4 v) { F32(v.x); F32(v.y); F32(v.z); F32(v.w); }
        public void Quat(Quaternion q) { F32(q.x); F32(q.y); F32(q.z); F32(q.w); }
        public void Col(Color c) { F32(c.r); F32(c.g); F32(c.b); F32(c.a); }
        public void Col32(Color32 c) { Ensure(m_pos + 4); m_buf[m_pos++] = c.r; m_buf[m_pos++] = c.g; m_buf[m_pos++] = c.b; m_buf[m_pos++] = c.a; }
        public void Rect(Rect r) { F32(r.x); F32(r.y); F32(r.width); F32(r.height); }

        /// <summary>Copy of the written bytes.</summary>
        public byte[] ToArray()
        {
            // A separate array, so the result stays valid after Reset lets later writes reuse
            // m_buf.
            var r = new byte[m_pos];
            System.Buffer.BlockCopy(m_buf, 0, r, 0, m_pos);
            return r;
        }
    }

    /// <summary>Strict binary reader. Throws IndexOutOfRangeException on underflow.</summary>
    public sealed class ByteReader
    {
        private byte[] m_buf;
        private int m_pos;
        /// <summary>
        /// With Set's offset and count the reader covers a slice of a larger array.
        /// </summary>
        private int m_end;   // one past the last readable byte

        public ByteReader() { }
        public ByteReader(byte[] buf, int offset, int count) { Set(buf, offset, count); }

        public void Set(byte[] buf, int offset, int count)
        {
            m_buf = buf;
            m_pos = offset;
            m_end = offset + count;
        }

        public int Remaining { get { return m_end - m_pos; } }
        public int Position { get { return m_pos; } }
        public byte[] Buffer { get { return m_buf; } }

        /// <summary>
        /// The check is against m_end rather than the array length, so reads cannot run past the
        /// slice even when the array holds more bytes.
        /// </summary>
        private void Need(int n) { if (m_pos + n > m_end) throw new IndexOutOfRangeException("ByteReader underflow"); }

        public int U8() { Need(1); return m_buf[m_pos++]; }
        public bool Bool() { return U8() != 0; }
        public int U16() { Need(2); int v = m_buf[m_pos] | (m_buf[m_pos + 1] << 8); m_pos += 2; return v; }
        public uint U32()
        {
            Need(4);
            int v = m_buf[m_pos] | (m_buf[m_pos + 1] << 8) | (m_buf[m_pos + 2] << 16) | (m_buf[m_pos + 3] << 24);
            m_pos += 4;
            // Casting back to uint keeps the bit pattern when the top byte is 0x80 or higher.
            return (uint)v;
        }
        public int I32() { return (int)U32(); }
        public ulong U64() { ulong lo = U32(); ulong hi = U32(); return lo | (hi << 32); }
        public float F32() { FloatBits b; b.F = 0; b.U = U32(); return b.F; }

        public uint VarU()
        {
            uint result = 0;
            int shift = 0;
            for (; ; )
            {
                // If the terminating byte is missing, U8 throws the underflow exception.
                int b = U8();
                result |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
                shift += 7;
                // A long run of continuation bytes ends in FormatException instead of going on
                // until the data runs out.
                if (shift > 35) throw new FormatException("VarU too long");
            }
            return result;
        }
        /// <summary>
        /// Reverses the zigzag step: 3 gives 1 ^ -1 = -2, and 2 gives 1.
        /// </summary>
        public int VarI() { uint u = VarU(); return (int)(u >> 1) ^ -((int)(u & 1)); }

        /// <summary>Length-prefixed UTF-8 string (null encoded as VarU(0)).</summary>
        public string Str()
        {
            uint tag = VarU();
            if (tag == 0) return null;
            int n = (int)(tag - 1);
            // Checked before decoding, so a declared length longer than the remaining data throws
            // instead of reading past m_end.
            Need(n);
            string s = Encoding.UTF8.GetString(m_buf, m_pos, n);
            m_pos += n;
            return s;
        }

        public void Bytes(byte[] dst, int offset, int count)
        {
            Need(count);
            System.Buffer.BlockCopy(m_buf, m_pos, dst, offset, count);
            m_pos += count;
        }

        public void Skip(int n) { Need(n); m_pos += n; }

        /// <summary>
        /// C# evaluates arguments left to right, so x is read before y, matching the writer's
        /// order.
        /// </summary>
        public Vector2 Vec2() { return new Vector2(F32(), F32()); }
        public Vector3 Vec3() { return new Vector3(F32(), F32(), F32()); }
        public Vector4 Vec4() { return new Vector4(F32(), F32(), F32(), F32()); }
        public Quaternion Quat() { return new Quaternion(F32(), F32(), F32(), F32()); }
        public Color Col() { return new Color(F32(), F32(), F32(), F32()); }
        /// <summary>
        /// Reads four raw bytes in r, g, b, a order, against sixteen for Col.
        /// </summary>
        public Color32 Col32() { Need(4); var c = new Color32(m_buf[m_pos], m_buf[m_pos + 1], m_buf[m_pos + 2], m_buf[m_pos + 3]); m_pos += 4; return c; }
        public Rect Rect() { return new Rect(F32(), F32(), F32(), F32()); }
    }
}

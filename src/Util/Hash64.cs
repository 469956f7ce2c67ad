/*
 * Builds a running hash from a sequence of values, so equal sequences fed in the same order give
 * equal results. A default-constructed struct can be used directly: the first Add seeds the offset
 * basis, and Value returns that basis when nothing has been added yet.
 */
namespace CrawlOnline.Util
{
    /// <summary>
    /// 64-bit FNV-1a hash, fed byte by byte in little-endian order.
    /// </summary>
    public struct Hash64
    {
        private const ulong Offset = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;
        private ulong m_h;
        private bool m_init;

        public ulong Value { get { return m_init ? m_h : Offset; } }

        public void Add(uint v)
        {
            // The seeding is lazy because a default struct starts with m_h at 0, not at the offset
            // basis.
            if (!m_init) { m_h = Offset; m_init = true; }
            for (int i = 0; i < 4; i++)
            {
                m_h ^= (byte)(v >> (i * 8));
                m_h *= Prime;
            }
        }
        public void Add(int v) { Add((uint)v); }
        public void Add(float f) { FloatBits b; b.U = 0; b.F = f; Add(b.U); }
    }
}

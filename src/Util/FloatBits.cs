using System.Runtime.InteropServices;

namespace CrawlOnline.Util
{
    /// <summary>
    /// A float and a uint over the same four bytes, so a float's bit pattern can be written and
    /// read back exactly (NaN payloads and -0 included). 1.0f is 0x3F800000.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct FloatBits
    {
        [FieldOffset(0)] public uint U;
        [FieldOffset(0)] public float F;
    }
}

// Stand-in for Lennox.LibYuvSharp (not served here): hands on to Debian's libyuv (package libyuv0).
using System.Runtime.InteropServices;

namespace Lennox.LibYuvSharp;

public static unsafe class LibYuv
{
    [DllImport("libyuv.so.0")]
    public static extern int I420ToARGB(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV,
        byte* dstArgb, int dstStrideArgb, int width, int height);
}

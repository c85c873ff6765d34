/*
 * Converts a packed I420 frame to 32-bit BGRA through libyuv, whose ARGB format is stored B, G, R,
 * A in memory.
 */
using Lennox.LibYuvSharp;
using Lib.Log;

namespace Lib.FrameReceiveEngine;

internal class LibYuvWrapper
{
    public static unsafe void Yuv420ToBgr32(nint yuvPtr, int width, int height, nint bgr32Ptr)
    {
        var srcY = yuvPtr;
        // The planes are contiguous: Y is width×height, and U and V are each (width/2)×(height/2).
        // For 1920×1080, U starts at 2,073,600, V at 2,592,000, and the output stride is 7,680
        // bytes.
        var srcU = srcY + width * height;
        var srcV = srcU + width / 2 * (height / 2);
        var srcStrideY = width;
        var srcStrideU = width / 2;
        var srcStrideV = width / 2;
        var dstStrideArgb = width * 4;

        LibYuv.I420ToARGB((byte*)srcY, srcStrideY, (byte*)srcU, srcStrideU, (byte*)srcV, srcStrideV,
            (byte*)bgr32Ptr, dstStrideArgb, width, height);
    }
}

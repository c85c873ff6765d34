/*
 * Mutable record of one received frame. Dispose zeroes only the pointer, size and dimensions, so
 * the instance can be reused with its channel and type kept.
 */
using Backend.Network.ProtocolSdk;
namespace Lib.FrameReceiveEngine;

public sealed class FrameInfo : IDisposable
{
    public nint data;
    public int frameSize;
    public FrameType frameType;
    public ushort width;
    public ushort height;
    public CnlID cnlid;
    internal volatile int isUsing;

    public void Dispose()
    {
        data = 0;
        width = 0;
        height = 0;
        frameSize = 0;
    }
}

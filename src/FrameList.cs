/*
 * Pool of eight reusable byte buffers served round-robin; a buffer is reallocated only when a
 * request exceeds its current length.
 */
using Lib.Framework;

namespace Lib.FrameReceiveEngine;

public sealed class FrameList : IDisposable
{
    private const int bufferCount = 8;
    private int _bufferIndex;
    private readonly BufferData[] _videoBytes = new BufferData[bufferCount];

    public FrameList()
    {
        for (var i = 0; i < _videoBytes.Length; i++)
        {
            _videoBytes[i] = new BufferData { Buffer = Array.Empty<byte>() };
        }
    }

    public BufferData GetBufferData(int bufferSize)
    {
        // Buffers never shrink. Asking for 100 bytes after a 500-byte allocation returns the
        // 500-byte array, so callers go by the size they requested, not Buffer.Length. A given
        // buffer is handed out again eight calls later.
        _bufferIndex++;
        if (_bufferIndex > (bufferCount - 1))
        {
            _bufferIndex = 0;
        }

        var bufferData = _videoBytes[_bufferIndex];
        if (bufferData.Buffer.Length < bufferSize)
        {
            bufferData.Buffer = new byte[bufferSize];
        }

        return bufferData;
    }

    public void Dispose()
    {
        foreach (var bufferData in _videoBytes)
        {
            bufferData.Buffer.ClearArry();
        }

        _videoBytes.ClearArry();
    }
}

public sealed class BufferData
{
    public byte[] Buffer { get; set; }
    public int RealLength { get; set; }
    public int ShouldLength { get; set; }
}

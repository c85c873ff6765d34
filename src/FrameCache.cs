/*
 * Ring of FrameInfo slots, each tagged up front with one channel and handed out round-robin, so
 * frame metadata is reused rather than allocated per frame.
 */
using Backend.Network.ProtocolSdk;
using Lib.Framework;

namespace Lib.FrameReceiveEngine;

internal class FrameCache : IDisposable
{
    private readonly FrameInfo[] _frameInfos;
    private int _index;

    public FrameCache(int frameCount, CnlID channel)
    {
        _frameInfos = new FrameInfo[frameCount];
        for (var i = 0; i < frameCount; i++)
        {
            _frameInfos[i] = new FrameInfo { cnlid = channel };
        }
    }

    public FrameInfo GetFrame()
    {
        // Advances before reading, so the first call returns slot 1, or slot 0 with a single slot.
        // A slot marked in use is stepped past once, and the returned slot is then reset through
        // Dispose.
        _index++;
        if (_index >= _frameInfos.Length)
        {
            _index = 0;
        }

        var frame = _frameInfos[_index];
        if (frame.isUsing == 1)
        {
            _index++;
            if (_index >= _frameInfos.Length)
            {
                _index = 0;
            }

            frame = _frameInfos[_index];
        }

        frame.Dispose();
        return frame;
    }

    public void Dispose()
    {
        foreach (var frameInfo in _frameInfos)
        {
            frameInfo.Dispose();
        }

        _frameInfos.ClearArry();
    }
}

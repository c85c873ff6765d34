/*
 * Groups every VideoFrame subscribed to one channel, keyed by Guid, in a concurrent dictionary so
 * different threads can add, remove and fan out at the same time. FrameReceiver keeps one instance
 * per channel and drops it once CheckEmpty turns true. Each incoming frame goes through DecodeData
 * to every member, and the Update and Clear methods broadcast to the members the same way.
 */
using System.Collections.Concurrent;
using Backend.Network.ProtocolSdk;

namespace Lib.FrameReceiveEngine;

internal class CnlVideoFrame : IDisposable
{
    private readonly ConcurrentDictionary<Guid, VideoFrame> _videos = new();

    public VideoFrame GetVideoFrame(Guid id)
    {
        // Returns null when the Guid is absent, because TryGetValue leaves the out value at its
        // default.
        _videos.TryGetValue(id, out var video);
        return video;
    }

    public List<Guid> GetKeys()
    {
        return _videos.Keys.ToList();
    }

    public bool CheckEmpty()
    {
        return _videos.IsEmpty;
    }

    public bool Add(Guid guid, VideoFrame videoFrame)
    {
        return _videos.TryAdd(guid, videoFrame);
    }

    public bool Remove(Guid guid)
    {
        return _videos.TryRemove(guid, out _);
    }

    public bool ClearFrameQueue()
    {
        // Keys is a snapshot, and the TryGetValue re-check skips entries removed since the
        // snapshot was taken.
        foreach (var key in _videos.Keys)
        {
            if (_videos.TryGetValue(key, out var video))
            {
                video.ClearFrameQueue();
            }
        }

        return true;
    }

    public void DecodeData(in nint data, in int frameSize, in FrameType frameType, in ushort width, in ushort height)
    {
        foreach (var key in _videos.Keys)
        {
            if (_videos.TryGetValue(key, out var video))
            {
                video?.DecodeData(in data, in frameSize, in frameType, in width, in height);
            }
        }
    }

    public bool UpdateDebug(bool isDebug)
    {
        foreach (var key in _videos.Keys)
        {
            if (_videos.TryGetValue(key, out var video))
            {
                video?.UpdateDebug(isDebug);
            }
        }

        return true;
    }

    public bool UpdateControlValue(int freshRate, int maxDelay, bool isDebug)
    {
        foreach (var key in _videos.Keys)
        {
            if (_videos.TryGetValue(key, out var video))
            {
                video?.UpdateControlValue(freshRate, maxDelay, isDebug);
            }
        }

        return true;
    }

    public void Dispose()
    {
        // Drops the references only; the VideoFrames themselves are not disposed here.
        _videos.Clear();
    }
}

/*
 * Decodes one channel's frames and hands them on at a paced rate. DecodeData, on the caller's
 * thread, converts each frame into a BGR32 buffer and queues it with a timestamp. A long-running
 * worker wakes every freshRate ms, keeps only the newest queued frame, drops it if older than
 * maxDelay, and otherwise raises FrameReady on its own thread. The constructor starts the worker,
 * DisConnect cancels it and empties the queue, and ReConnect starts it again only after a cancel.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using Backend.Network.ProtocolSdk;
using Lib.Log;

namespace Lib.FrameReceiveEngine;

public sealed class VideoFrame
{
    private const int cacheFrameCount = 8;
    private readonly ConcurrentQueue<(BufferData Buffer, FrameInfo Info, long Time)> _frames = new();
    private readonly FrameList _frameList = new();
    private readonly FrameCache _frameCache;
    private readonly CnlID _channel;
    private readonly string _logType;
    private CancellationTokenSource _cancellation;
    private string _ip;
    private int _freshRate;
    private int _maxDelay;
    private bool _isDebug;

    public VideoFrame(CnlID channel, string ip, int freshRate, int maxDelay, bool isDebug, Guid guid)
    {
        _channel = channel;
        _ip = ip;
        _freshRate = freshRate;
        _maxDelay = maxDelay;
        _isDebug = isDebug;
        _logType = "VideoFrame_" + ip + "_" + channel + ".log";
        _frameCache = new FrameCache(cacheFrameCount, channel);
        Guid = guid;
        IsDecodeFrame = true;
        Start();
    }

    public event Action<FrameInfo> FrameReady;

    public Guid Guid { get; }

    public bool IsDecodeFrame { get; set; }

    /// <summary>
    /// Once DisConnect has cancelled the worker, incoming frames are discarded here rather than
    /// queued.
    /// </summary>
    public unsafe void DecodeData(in nint data, in int frameSize, in FrameType frameType, in ushort width, in ushort height)
    {
        if (!IsDecodeFrame || _cancellation.IsCancellationRequested)
        {
            return;
        }

        // The buffer is asked for width*height*4 bytes, e.g. 640x480 gives 1,228,800.
        var bufferData = _frameList.GetBufferData(width * height * 4);
        if (frameType == FrameType.yuv420)
        {
            fixed (byte* bgr32 = bufferData.Buffer)
            {
                LibYuvWrapper.Yuv420ToBgr32(data, width, height, (nint)bgr32);
            }
        }
        else
        {
            // Non-yuv420 frames are copied as they are, so they must already be in the
            // 4-byte-per-pixel layout that DoWork assumes when it sets frameSize.
            Marshal.Copy(data, bufferData.Buffer, 0, frameSize);
        }

        var frameInfo = _frameCache.GetFrame();
        frameInfo.frameType = frameType;
        frameInfo.frameSize = frameSize;
        frameInfo.width = width;
        frameInfo.height = height;
        _frames.Enqueue((bufferData, frameInfo, Stopwatch.GetTimestamp()));
    }

    public void ClearFrameQueue()
    {
        _frames.Clear();
    }

    public void UpdateDebug(bool isDebug)
    {
        _isDebug = isDebug;
    }

    public void UpdateControlValue(int freshRate, int maxDelay, bool isDebug)
    {
        _freshRate = freshRate;
        _maxDelay = maxDelay;
        _isDebug = isDebug;
    }

    public void DisConnect()
    {
        _cancellation.Cancel();
        ClearFrameQueue();
    }

    /// <summary>
    /// The ip is used only in log messages; the worker is restarted only if it was cancelled, so
    /// calling ReConnect without DisConnect starts no second worker.
    /// </summary>
    public void ReConnect(IPAddress ip)
    {
        _ip = ip.ToString();
        if (_cancellation.IsCancellationRequested)
        {
            Start();
        }
    }

    private void Start()
    {
        // A cancelled source cannot be reset, so each Start makes a new one, and the worker holds
        // its own token even after the field is replaced.
        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        Task.Factory.StartNew(() => DoWork(token), TaskCreationOptions.LongRunning);
    }

    private unsafe void DoWork(CancellationToken token)
    {
        // WaitOne returns true only on cancel, ending the loop; otherwise it times out after
        // freshRate ms, raised to 1 so that 0 does not spin.
        while (!token.WaitHandle.WaitOne(Math.Max(1, _freshRate)))
        {
            try
            {
                var dropped = 0;
                (BufferData Buffer, FrameInfo Info, long Time) newest = default;
                // Each frame replaced by a later one counts as dropped, e.g. three queued frames
                // give newest = third and dropped = 2.
                while (_frames.TryDequeue(out var frame))
                {
                    dropped += newest.Info == null ? 0 : 1;
                    newest = frame;
                }

                if (newest.Info == null)
                {
                    continue;
                }

                var delay = Stopwatch.GetElapsedTime(newest.Time).TotalMilliseconds;
                // With maxDelay 500, a frame queued 620 ms ago is counted as dropped and not
                // handed on.
                if (delay > _maxDelay)
                {
                    dropped++;
                }
                else
                {
                    var frameInfo = newest.Info;
                    // The buffer is pinned only while handlers run, so info.data is valid only
                    // inside a FrameReady handler.
                    fixed (byte* bgr32 = newest.Buffer.Buffer)
                    {
                        frameInfo.data = (nint)bgr32;
                        frameInfo.frameSize = frameInfo.width * frameInfo.height * 4;
                        frameInfo.isUsing = 1;
                        try
                        {
                            // Handlers run synchronously on this worker, so a slow handler delays
                            // the next cycle and more frames are then dropped; an exception from a
                            // handler resets isUsing and is logged below.
                            FrameReady?.Invoke(frameInfo);
                        }
                        finally
                        {
                            frameInfo.isUsing = 0;
                        }
                    }

                    if (_isDebug)
                    {
                        Logger.Info(_logType, $"Frame handed on, ip {_ip}, channel {_channel}, {frameInfo.width}x{frameInfo.height}, delay {delay:F1} ms");
                    }
                }

                if (_isDebug && dropped > 0)
                {
                    Logger.Info(_logType, $"Frames dropped, ip {_ip}, channel {_channel}, count {dropped}, maxDelay {_maxDelay} ms");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(_logType, $"VideoFrame DoWork error, ip {_ip}, channel {_channel}", ex);
            }
        }
    }
}

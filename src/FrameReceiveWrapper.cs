/*
 * Static facade, keyed by backend IP, that owns one FrameReceiver per address and routes both
 * public calls and native SDK callbacks to it. Init creates a receiver, Connect gives it a target
 * and wakes its worker, and EnableVideo and DisableVideo attach or detach VideoFrame consumers per
 * channel and Guid. Native error and frame callbacks carry an IP string and are resolved through
 * the same dictionary, so callbacks that arrive before Init's TryAdd completes find no receiver
 * and are dropped. BackendUninitialize disposes every receiver, waits for each to report
 * disconnected, and then shuts the native backend down.
 */
using System.Collections.Concurrent;
using Backend.Network.ProtocolSdk;
using Lib.Framework;
using Lib.Framework.IPs;
using Lib.Log;

namespace Lib.FrameReceiveEngine;

public static class FrameReceiveWrapper
{
    /// <summary>
    /// The delegates live in static readonly fields because native code keeps calling them after
    /// registration. A delegate handed to unmanaged code has to stay referenced, or the GC may
    /// collect it.
    /// </summary>
    internal static readonly ErrorCallBackDelegate _errorCallback;
    internal static readonly FrameCallbackDelegate _frameCallback;

    private static ConcurrentDictionary<string, FrameReceiver> FrameReceivers { get; }

    static FrameReceiveWrapper()
    {
        FrameReceivers = new ConcurrentDictionary<string, FrameReceiver>();
        _errorCallback = ErrorCallback;
        _frameCallback = FrameCallback;
        GC.KeepAlive(_errorCallback);
        GC.KeepAlive(_frameCallback);
    }

    /// <summary>
    /// Copies any ICollection into an array sized from Count and returns null for null input. As
    /// the closer extension on ICollection, it is chosen over LINQ for calls such as Values.ToArray
    /// and Keys.ToArray in this namespace.
    /// </summary>
    internal static TSource[] ToArray<TSource>(this ICollection<TSource> source)
    {
        if (source == null)
        {
            return null;
        }

        var array = new TSource[source.Count];
        var index = 0;
        foreach (var item in source)
        {
            array[index] = item;
            index++;
        }

        return array;
    }

    /// <summary>
    /// Called from native code with the IP the receiver registered under. Unknown IPs, including
    /// receivers already removed by Dispose(ip), are ignored.
    /// </summary>
    internal static void ErrorCallback(string ip, ErrorType type, int error_id, string error_str)
    {
        if (FrameReceivers.TryGetValue(ip, out var frameReceiver))
        {
            frameReceiver.ErrorCallback(type, error_id, error_str);
        }
    }

    /// <summary>
    /// Native frame entry point: forwards the unmanaged frame pointer, size, type and dimensions to
    /// the receiver for that IP, which fans them out to the channel's consumers.
    /// </summary>
    internal static void FrameCallback(string ip, CnlID cnlId, FrameType frame_type, nint frame, uint frame_size, ushort width, ushort height)
    {
        if (FrameReceivers.TryGetValue(ip, out var frameReceiver))
        {
            frameReceiver.FrameCallback(cnlId, frame_type, frame, frame_size, width, height);
        }
    }

    public static bool ContainsKey(string ip)
    {
        return FrameReceivers.ContainsKey(ip);
    }

    /// <summary>
    /// Creates a receiver only for a new beInfo.IP; if one already exists it returns false and
    /// leaves that receiver's settings unchanged. The receiver's constructor registers callbacks
    /// and starts its worker before TryAdd runs. No backend connection is attempted until Connect
    /// supplies a target, because the worker skips connecting while that address is empty.
    /// </summary>
    public static bool Init(AddressInfo beInfo, AddressInfo uigInfo, VideoTypeEnum videoType, int refreshRate, bool isUdp,
        int udpPacketSize, int pgmh, int replayh)
    {
        if (!FrameReceivers.ContainsKey(beInfo.IP))
        {
            var frameReceiver = new FrameReceiver(beInfo, uigInfo, videoType, refreshRate, isUdp, udpPacketSize, pgmh, replayh, _errorCallback, _frameCallback);
            FrameReceivers.TryAdd(beInfo.IP, frameReceiver);
            return true;
        }

        return false;
    }

    public static void Connect(string ip, AddressInfo uigInfo, VideoTypeEnum videoType, int pgmh, int replayh)
    {
        if (FrameReceivers.TryGetValue(ip, out var frameReceiver))
        {
            frameReceiver.Connect(uigInfo, videoType, pgmh, replayh);
        }
    }

    /// <summary>
    /// True only when a receiver exists for the IP and currently reports itself connected.
    /// </summary>
    public static bool CheckConnection(string ip)
    {
        return FrameReceivers.TryGetValue(ip, out var frameReceiver) && frameReceiver.IsConnected;
    }

    /// <summary>
    /// Drops the backend connection but keeps the receiver and its address. Its worker retries the
    /// connection the next time it is woken.
    /// </summary>
    public static void Disconnect(string ip)
    {
        if (FrameReceivers.TryGetValue(ip, out var frameReceiver))
        {
            frameReceiver.UnConnect(ip);
        }
    }

    /// <summary>
    /// Applies the values to every VideoFrame on each listed channel of one receiver; an unknown IP
    /// or channel is skipped.
    /// </summary>
    public static void UpdateControlValueForVideo(string ip, List<CnlID> channels, int freshRate, int maxDelay, bool isDebug)
    {
        foreach (var item in channels)
        {
            var cnlvideoFrame = GetCnlVideoFrame(ip, item);
            cnlvideoFrame?.UpdateControlValue(freshRate, maxDelay, isDebug);
        }
    }

    /// <summary>
    /// Only channels that are both in the list and subscribed on a receiver are touched.
    /// </summary>
    public static void EnableDebugForVideos(bool isDebug, List<CnlID> channels)
    {
        foreach (var key in FrameReceivers.Keys)
        {
            if (FrameReceivers.TryGetValue(key, out var frameReceiver) && frameReceiver != null)
            {
                foreach (var channel in channels)
                {
                    var cnlvideoFrame = frameReceiver.GetCnlVideoFrame(channel);
                    cnlvideoFrame?.UpdateDebug(isDebug);
                }
            }
        }
    }

    /// <summary>
    /// Walks each receiver's live Videos keys, so every channel currently subscribed gets the flag.
    /// </summary>
    public static void EnableDebugForVideos(bool isDebug)
    {
        foreach (var key in FrameReceivers.Keys)
        {
            if (FrameReceivers.TryGetValue(key, out var frameReceiver) && frameReceiver != null)
            {
                foreach (var channel in frameReceiver.Videos.Keys)
                {
                    var cnlvideoFrame = frameReceiver.GetCnlVideoFrame(channel);
                    cnlvideoFrame?.UpdateDebug(isDebug);
                }
            }
        }
    }

    public static void UpdateControlValueForVideos(List<CnlID> channels, int freshRate, int maxDelay, bool isDebug)
    {
        foreach (var key in FrameReceivers.Keys)
        {
            UpdateControlValueForVideo(key, channels, freshRate, maxDelay, isDebug);
        }
    }

    /// <summary>
    /// Sets the decode flag on the consumer with this Guid on each listed channel; channels where
    /// that Guid is not subscribed are skipped.
    /// </summary>
    public static void IsCanDecodeFrame(string ip, CnlID[] channels, bool isCanDecodeFrame, Guid guid)
    {
        foreach (var channel in channels)
        {
            var video = GetVideoFrame(ip, channel, guid);
            if (video != null)
            {
                video.IsDecodeFrame = isCanDecodeFrame;
            }
        }
    }

    public static void IsCanDecodeFrame(string ip, CnlID channel, bool isCanDecodeFrame, Guid guid)
    {
        var video = GetVideoFrame(ip, channel, guid);
        if (video == null)
        {
            return;
        }

        video.IsDecodeFrame = isCanDecodeFrame;
    }

    /// <summary>
    /// Removes the consumer from the receiver first, which re-registers the channel list when
    /// connected, and only then disconnects the VideoFrame. This way the receiver has stopped
    /// routing frames to it before it disconnects.
    /// </summary>
    public static void DisableVideo(string ip, CnlID channel, Guid guid)
    {
        var video = GetVideoFrame(ip, channel, guid);
        if (video == null)
        {
            return;
        }

        RemoveCnl(ip, channel, guid);
        video.DisConnect();
    }

    /// <summary>
    /// Works on a snapshot of the Guids, since each DisableVideo removes from the same dictionary
    /// and can drop the whole channel once it empties.
    /// </summary>
    public static void DisableVideo(string ip, CnlID channel)
    {
        var cnlVideoFrame = GetCnlVideoFrame(ip, channel);
        if (cnlVideoFrame != null)
        {
            foreach (var key in cnlVideoFrame.GetKeys())
            {
                DisableVideo(ip, channel, key);
            }
        }
    }

    /// <summary>
    /// Detaches every consumer on the listed channels across all receivers; the receivers
    /// themselves remain.
    /// </summary>
    public static void DisposeAllVideos(List<CnlID> channels)
    {
        foreach (var key in FrameReceivers.Keys)
        {
            foreach (var channel in channels)
            {
                DisableVideo(key, channel);
            }
        }
    }

    public static void DisposeVideos(string ip, List<CnlID> channels)
    {
        foreach (var channel in channels)
        {
            DisableVideo(ip, channel);
        }
    }

    /// <summary>
    /// A new Guid gets a fresh VideoFrame; if no receiver exists for the IP, that VideoFrame is
    /// created but not stored. An existing one is reconnected with the address from ToIpAddress and
    /// then re-added. That Add fails on the duplicate Guid, so no channel re-registration follows.
    /// </summary>
    public static void EnableVideo(string ip, CnlID channel, int freshRate, int maxDelay, bool isDebug, Guid guid)
    {
        var video = GetVideoFrame(ip, channel, guid);
        if (video == null)
        {
            video = new VideoFrame(channel, ip, freshRate, maxDelay, isDebug, guid);
            AddCnl(ip, channel, video);
            return;
        }

        video.ReConnect(ip.ToIpAddress());
        AddCnl(ip, channel, video);
    }

    public static void RegisterChannel(string ip)
    {
        if (FrameReceivers.TryGetValue(ip, out var frameReceiver))
        {
            frameReceiver.RegisterChannel();
        }
    }

    /// <summary>
    /// Silently does nothing when the IP has no receiver.
    /// </summary>
    public static void AddCnl(string ip, CnlID id, VideoFrame tcpVideo)
    {
        if (FrameReceivers.TryGetValue(ip, out var frameReceiver))
        {
            frameReceiver.AddCnl(id, tcpVideo);
        }
    }

    public static bool RemoveCnl(string ip, CnlID cnlId, Guid guid)
    {
        return FrameReceivers.TryGetValue(ip, out var frameReceiver) && frameReceiver.RemoveCnl(cnlId, guid);
    }

    public static bool UnRegisterChannels(string ip)
    {
        if (FrameReceivers.TryGetValue(ip, out var frameReceiver))
        {
            frameReceiver.UnRegisterChannel();
            return true;
        }

        return false;
    }

    public static VideoFrame GetVideoFrame(string ip, CnlID cnlId, Guid guid)
    {
        if (!FrameReceivers.TryGetValue(ip, out var frameReceiver))
        {
            return null;
        }

        return frameReceiver.GetVideoFrame(cnlId, guid);
    }

    private static CnlVideoFrame GetCnlVideoFrame(string ip, CnlID cnlId)
    {
        if (!FrameReceivers.TryGetValue(ip, out var frameReceiver))
        {
            return null;
        }

        return frameReceiver.GetCnlVideoFrame(cnlId);
    }

    public static bool ContainsKey(string ip, CnlID cnlId)
    {
        return FrameReceivers.TryGetValue(ip, out var frameReceiver) && frameReceiver.ContainsKey(cnlId);
    }

    public static VideoDebugInfo GetDebugInfo(string ip)
    {
        if (FrameReceivers.TryGetValue(ip, out var frameReceiver) && frameReceiver != null)
        {
            return frameReceiver.GetDebugInfo();
        }

        return null;
    }

    /// <summary>
    /// Calls the native SDK directly, without checking for a receiver; the backend fills cnlInfo
    /// through the ref.
    /// </summary>
    public static void GetDebugCnlInfo(string ip, CnlID cnlid, ref CnlInfo cnlInfo)
    {
        FrameReceiveAPI.backend_get_debug_cnl_info(ip, cnlid, ref cnlInfo);
    }

    /// <summary>
    /// Initializes the native backend with a log file path and bgr32_bgrx as the output pixel
    /// format.
    /// </summary>
    public static void BackendInitialize(string logPath = "C:\\Logs\\Refbox\\Dll_FrameReceiver.log")
    {
        FrameReceiveAPI.backend_initialize(logPath, OutputFormat.bgr32_bgrx);
    }

    /// <summary>
    /// Snapshots the receivers before Dispose clears the dictionary. It then polls every
    /// millisecond until each worker has cleared IsConnected, which DoWork does on exit, so the
    /// native backend is not uninitialized under a live connection.
    /// </summary>
    public static void BackendUninitialize()
    {
        var frameReceivers = FrameReceivers.Values.ToArray();
        Dispose();
        while (frameReceivers.Any(item => item.IsConnected))
        {
            Thread.Sleep(1);
        }

        FrameReceivers.Clear();
        FrameReceiveAPI.backend_uninitialize();
    }

    /// <summary>
    /// Removes the receiver before disposing it, so native callbacks for this IP stop finding it
    /// while its worker shuts down.
    /// </summary>
    public static void Dispose(string ip)
    {
        if (ContainsKey(ip))
        {
            FrameReceivers.TryRemove(ip, out var frameReceiver);
            frameReceiver?.Dispose();
        }
    }

    /// <summary>
    /// Disposing only signals each worker to stop; pipes, channel registrations and videos are torn
    /// down afterwards on the worker threads.
    /// </summary>
    public static void Dispose()
    {
        foreach (var key in FrameReceivers.Keys)
        {
            FrameReceivers[key].Dispose();
        }

        FrameReceivers.Clear();
    }
}

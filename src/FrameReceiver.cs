/*
 * Manages one backend video source. A long-running worker keeps the native SDK connection alive
 * and registers the subscribed channels; in proxy mode it also keeps a named pipe and a UIGWrapper
 * link up and connects through a local proxy port. Incoming native frames are looked up by channel
 * in Videos and handed to that channel's CnlVideoFrame. Connect, ErrorCallback and Dispose change
 * shared state (IsConnected, the connect parameters, disposedValue) and then set AutoResetEvent,
 * so the worker re-evaluates at once instead of waiting out its timeout. RegisterChannel always
 * sends the full Videos key set and is called again whenever a consumer is added or removed while
 * connected.
 */
using System.Collections.Concurrent;
using Backend.Network.ProtocolSdk;
using Lib.Framework;
using Lib.Log;
using Lib.Serialize;

namespace Lib.FrameReceiveEngine;

internal sealed class FrameReceiver : IDisposable
{
    /// <summary>
    /// Wakes the worker. Each Set releases at most one wait, and a Set made while nobody waits is
    /// kept until the next WaitOne.
    /// </summary>
    private readonly AutoResetEvent AutoResetEvent = new(false);
    private DebugInfo _debugInfo;
    private readonly VideoDebugInfo _videoDebugInfo;
    private ConnectParameter _connectParameter;
    private NamedPipeWrapper _namedPipeWrapper;
    private UIGWrapper _uigWrapper;
    /// <summary>
    /// Set by Dispose; the worker checks it at the top of each pass and, once it is true, runs its
    /// teardown.
    /// </summary>
    internal bool disposedValue;

    public FrameReceiver(AddressInfo beInfo, AddressInfo uigInfo, VideoTypeEnum videoType, int refreshRate, bool isUdp, int udpPacketSize, int pgmh, int replayh, ErrorCallBackDelegate errorCallBack,
        FrameCallbackDelegate frameCallback)
    {
        LogType = "FrameReceiver_" + beInfo.IP + ".log";
        VideoType = videoType;
        IsConnected = false;
        AddressInfo = beInfo;
        _videoDebugInfo = new VideoDebugInfo();
        _debugInfo = new DebugInfo();
        _connectParameter = new ConnectParameter();
        // Defaults: plugin off, 5000 ms timeout, and UDP settings and dispatcher interval from the
        // caller. The ip and port stay unset until Connect, so the worker cannot connect before
        // then.
        _connectParameter.enable_plugin = 0;
        _connectParameter.timeout_ms = 5000;
        _connectParameter.udp_pack_size = (uint)udpPacketSize;
        _connectParameter.is_udp = (byte)(isUdp ? 1 : 0);
        _connectParameter.dispatcher_interval = (uint)refreshRate;
        // The plugin web server address is a fixed 260-byte buffer, which Connect fills with ASCII
        // and compares the new URL against.
        _connectParameter.plugin_parameter.web_server_address = new byte[260];
        Videos = new ConcurrentDictionary<CnlID, CnlVideoFrame>();
        _namedPipeWrapper = new NamedPipeWrapper(AddressInfo);
        _uigWrapper = new UIGWrapper(AddressInfo, uigInfo, pgmh, replayh);
        // Callbacks are registered under the IP, the same key FrameReceiveWrapper uses to find
        // this receiver.
        FrameReceiveAPI.backend_register_error_callback(AddressInfo.IP, errorCallBack);
        FrameReceiveAPI.backend_register_frame_callback(AddressInfo.IP, frameCallback);

        // The worker starts immediately, before the wrapper has stored this receiver.
        Task.Factory.StartNew(DoWork, TaskCreationOptions.LongRunning);
    }

    internal ConcurrentDictionary<CnlID, CnlVideoFrame> Videos { get; }
    internal bool IsConnected { get; set; }
    private string LogType { get; }

    private VideoTypeEnum VideoType { get; set; }
    public AddressInfo AddressInfo { get; set; }

    public void ErrorCallback(ErrorType type, int error_id, string error_str)
    {
        // Marking the receiver disconnected and waking the worker makes it reconnect at once
        // instead of staying in its untimed wait.
        IsConnected = false;
        AutoResetEvent.Set();
        Logger.Error(LogType, $"Tcp error({error_id}), {type} => {error_str} on {_connectParameter.ip}");
    }

    /// <summary>
    /// Frames for channels with no subscribers are dropped here.
    /// </summary>
    public void FrameCallback(CnlID cnlId, FrameType frame_type, in nint frame, uint frame_size, ushort width, ushort height)
    {
        if (Videos.TryGetValue(cnlId, out var video))
        {
            video.DecodeData(in frame, (int)frame_size, in frame_type, in width, in height);
        }
    }

    /// <summary>
    /// Each pass runs in order. In proxy mode it brings up the pipe and the UIGWrapper link, and
    /// forces a backend reconnect if either had to be reinitialised; in other modes it disposes
    /// both. Then, if disconnected and an address is known, it disconnects, connects and registers
    /// channels. A connected worker blocks until signalled, and a disconnected one retries every 4
    /// s. After disposal it unregisters all channels and tears everything down.
    /// </summary>
    private void DoWork()
    {
        Logger.Info(LogType, "[DoWork thread]Starting DoWork Process");
        while (!disposedValue)
        {
            try
            {
                if (VideoType == VideoTypeEnum.BackendProxy)
                {
                    //  代理模式下， 如果NamedPipeWrapper 重新连接上。 那么就应该重新建立 UIGWrapper 的连接通道。
                    var isOutConnection = false;
                    if (_namedPipeWrapper != null && !_namedPipeWrapper.IsConnected)
                    {
                        _namedPipeWrapper.Init();
                        isOutConnection = true;
                        // These timed waits give the link time to come up, but a Set from Connect
                        // or ErrorCallback cuts them short.
                        AutoResetEvent.WaitOne(1000);
                    }

                    if (_namedPipeWrapper != null && _uigWrapper != null && !_uigWrapper.IsConnected)
                    {
                        // UIGWrapper is initialised with the pipe's NamedPipe, which is why the
                        // pipe step runs first.
                        _uigWrapper?.Init(_namedPipeWrapper.NamedPipe);
                        isOutConnection = true;
                        AutoResetEvent.WaitOne(2000);
                    }

                    if (isOutConnection)  // 如果开始重新连接，那么重新连接Video BE 源流
                    {
                        if (AddressInfo != null && !string.IsNullOrEmpty(AddressInfo.IP))
                        {
                            // Disconnecting here and clearing IsConnected makes the block below
                            // reconnect within this same pass.
                            FrameReceiveAPI.backend_disconnect_server(AddressInfo.IP);
                            IsConnected = false;
                            Logger.Info(LogType,
                                $"[DoWork thread]try to backend_disconnect_server, IpAddress {AddressInfo.IP}, port: {AddressInfo.Port}, IsConnected {IsConnected}");
                        }
                        else
                        {
                            Logger.Info(LogType, $"[BackendProxy]DoWork Process, IpAddress {AddressInfo?.IP}, IsConnected {IsConnected}");
                        }
                    }
                }
                else
                {
                    // Both wrappers are disposed on every pass outside proxy mode but stay
                    // assigned, so switching back to proxy mode calls Init on the same instances.
                    _uigWrapper?.Dispose();
                    _namedPipeWrapper?.Dispose();
                }

                if (!IsConnected && !string.IsNullOrEmpty(_connectParameter.ip))
                {
                    // Any previous native session for this address is dropped before the next
                    // connect attempt.
                    FrameReceiveAPI.backend_disconnect_server(_connectParameter.ip);
                    Logger.Info(LogType,
                        $"[DoWork thread]try to backend_disconnect_server, IpAddress {_connectParameter.ip}, port: {_connectParameter.port}, IsConnected {IsConnected}");
                    IsConnected = FrameReceiveAPI.backend_connect_server(_connectParameter);
                    Logger.Info(LogType,
                        $"[DoWork thread]try to backend_connect_server, IpAddress {_connectParameter.ip}, port: {_connectParameter.port}, enable_plugin: {_connectParameter.enable_plugin}, is_udp: {_connectParameter.is_udp}, IsConnected {IsConnected}");
                    if (IsConnected)
                    {
                        Logger.Info(LogType,
                            $"[DoWork thread]try to call register channels, IpAddress {_connectParameter.ip}, port: {_connectParameter.port}, IsConnected {IsConnected}");
                        // Registering right after connecting resends the channels that were added
                        // while offline.
                        RegisterChannel();
                    }
                }

                if (IsConnected)
                {
                    // Untimed wait: a connected worker wakes only on a Set from ErrorCallback,
                    // Connect or Dispose.
                    AutoResetEvent.WaitOne();
                }
                else
                {
                    AutoResetEvent.WaitOne(4000);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogType, $"DoWork Process error, IpAddress {_connectParameter.ip}, IsConnected {IsConnected}", ex);
                // Waiting after an exception keeps a repeated failure from spinning the loop.
                AutoResetEvent.WaitOne(4000);
            }
        }

        // An empty channel list clears the backend registration before local state is torn down;
        // the backend connection itself is not closed here.
        FrameReceiveAPI.backend_register_channel_withrole(_connectParameter.ip, [], 0, UIRoleType.RefBox);
        Logger.Info(LogType, $"[DoWork thread]backend_register_channel, IpAddress {_connectParameter.ip}, IsConnected {IsConnected}, CnlIDs: size is 0");
        IsConnected = false;
        _uigWrapper?.Dispose();
        _uigWrapper = null;
        _namedPipeWrapper?.Dispose();
        _namedPipeWrapper = null;
        // Each CnlVideoFrame's Dispose only clears its map; the VideoFrames are not disposed.
        if (Videos != null)
        {
            foreach (var item in Videos)
            {
                item.Value.Dispose();
            }

            Videos.Clear();
        }

        Logger.Info(LogType, $"[DoWork thread]Stopping DoWork Process. ip: {_connectParameter.ip}, IsConnected: {IsConnected}");
    }

    /// <summary>
    /// Returns the same VideoDebugInfo instance on every call, refreshed in place. The Max fields
    /// are running maxima over the receiver's lifetime; for example, decode times 3, 7, 5 leave the
    /// max at 7. In proxy mode only the decode time is refreshed, from the pipe's FrameDelay. Any
    /// exception is logged and yields null.
    /// </summary>
    public VideoDebugInfo GetDebugInfo()
    {
        try
        {
            if (VideoType == VideoTypeEnum.BackendProxy)
            {
                _videoDebugInfo.Lib_frame_decode_time = _namedPipeWrapper.FrameDelay;
                if (_videoDebugInfo.Lib_frame_decode_time > _videoDebugInfo.Lib_frame_decode_timeMax)
                {
                    _videoDebugInfo.Lib_frame_decode_timeMax = _videoDebugInfo.Lib_frame_decode_time;
                }
            }
            else
            {
                FrameReceiveAPI.backend_get_debug_info(_connectParameter.ip, ref _debugInfo);
                _videoDebugInfo.Lib_buffer_level = _debugInfo.buffer_level;
                _videoDebugInfo.Lib_dispatcher_interval = _debugInfo.dispatcher_interval;
                if (_videoDebugInfo.Lib_dispatcher_interval > _videoDebugInfo.Lib_dispatcher_intervalMax)
                {
                    _videoDebugInfo.Lib_dispatcher_intervalMax = _videoDebugInfo.Lib_dispatcher_interval;
                }

                _videoDebugInfo.Lib_miss_frame = _debugInfo.miss_frame;
                _videoDebugInfo.Lib_recv_interval = _debugInfo.recv_interval;
                if (_videoDebugInfo.Lib_recv_interval > _videoDebugInfo.Lib_recv_intervalMax)
                {
                    _videoDebugInfo.Lib_recv_intervalMax = _videoDebugInfo.Lib_recv_interval;
                }

                _videoDebugInfo.Lib_frame_callback_cost_time = _debugInfo.frame_callback_cost_time;
                if (_videoDebugInfo.Lib_frame_callback_cost_time > _videoDebugInfo.Lib_frame_callback_cost_timeMax)
                {
                    _videoDebugInfo.Lib_frame_callback_cost_timeMax = _videoDebugInfo.Lib_frame_callback_cost_time;
                }

                _videoDebugInfo.Lib_package_size = _debugInfo.package_size;
                _videoDebugInfo.Lib_frame_decode_time = _debugInfo.frame_decode_time;
                if (_videoDebugInfo.Lib_frame_decode_time > _videoDebugInfo.Lib_frame_decode_timeMax)
                {
                    _videoDebugInfo.Lib_frame_decode_timeMax = _videoDebugInfo.Lib_frame_decode_time;
                }
            }

            _videoDebugInfo.IpAddress = _connectParameter.ip;
            return _videoDebugInfo;
        }
        catch (Exception ex)
        {
            Logger.Error(LogType, "GetDebugInfo error." + _connectParameter.ip, ex);
        }

        return null;
    }

    /// <summary>
    /// Sends the current Videos keys to both the pipe and the native backend. It does nothing while
    /// disconnected, since DoWork registers after each successful connect.
    /// </summary>
    public void RegisterChannel()
    {
        if (IsConnected)
        {
            var aryCnlids = Videos.Keys.ToArray();
            _namedPipeWrapper?.InitCnls(aryCnlids);
            FrameReceiveAPI.backend_register_channel_withrole(_connectParameter.ip, aryCnlids, (uint)aryCnlids.Length, UIRoleType.RefBox);
            Logger.Info(LogType,
                $"[RegisterChannel]backend_register_channel, IpAddress {_connectParameter.ip}, port: {_connectParameter.port}, IsConnected {IsConnected}, CnlIDs:{Serialize.Serialize.ToJson(aryCnlids, false)}");
        }
    }

    /// <summary>
    /// Takes the same path with an empty list, clearing every registration while keeping local
    /// subscriptions, so a later RegisterChannel can restore them.
    /// </summary>
    public void UnRegisterChannel()
    {
        if (IsConnected)
        {
            var aryCnlids = Array.Empty<CnlID>();
            _namedPipeWrapper?.InitCnls(aryCnlids);
            FrameReceiveAPI.backend_register_channel_withrole(_connectParameter.ip, aryCnlids, (uint)aryCnlids.Length, UIRoleType.RefBox);
            Logger.Info(LogType,
                $"[RegisterChannel]backend_register_channel, IpAddress {_connectParameter.ip}, port: {_connectParameter.port}, IsConnected {IsConnected}, CnlIDs:{Serialize.Serialize.ToJson(aryCnlids, false)}");
        }
    }

    /// <summary>
    /// GetOrAdd covers another thread creating the channel entry between the lookup and the add.
    /// Returns false when the Guid is already subscribed on that channel, and only a successful add
    /// re-registers.
    /// </summary>
    public bool AddCnl(CnlID cnlId, VideoFrame videoFrame)
    {
        if (!Videos.TryGetValue(cnlId, out var video))
        {
            video = Videos.GetOrAdd(cnlId, new CnlVideoFrame());
        }

        var isSuccess = video.Add(videoFrame.Guid, videoFrame);
        if (isSuccess)
        {
            if (IsConnected)
            {
                RegisterChannel();
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Drops the channel entry once its last consumer is gone, so the next registration omits that
    /// channel. Registration is resent while connected even when nothing was removed.
    /// </summary>
    public bool RemoveCnl(CnlID cnlId, Guid guid)
    {
        var isSuccess = false;
        if (Videos.TryGetValue(cnlId, out var value))
        {
            isSuccess = value.Remove(guid);
            if (value.CheckEmpty())
            {
                Videos.TryRemove(cnlId, out _);
            }
        }

        if (IsConnected)
        {
            RegisterChannel();
        }

        return isSuccess;
    }

    public VideoFrame GetVideoFrame(CnlID cnlId, Guid guid)
    {
        if (Videos.TryGetValue(cnlId, out var video))
        {
            return video.GetVideoFrame(guid);
        }

        return null;
    }

    public CnlVideoFrame GetCnlVideoFrame(CnlID cnlId)
    {
        if (!Videos.TryGetValue(cnlId, out var cnlvideoFrame))
        {
            return null;
        }

        return cnlvideoFrame;
    }

    public bool ContainsKey(CnlID cnlId)
    {
        return Videos.ContainsKey(cnlId);
    }

    /// <summary>
    /// Picks the backend target by mode: direct to AddressInfo, a proxy port on the loopback
    /// address, or direct with the plugin enabled and the URL copied into the fixed buffer. In
    /// proxy mode, a changed UIG address disposes _uigWrapper so the worker rebuilds it. The method
    /// always ends by waking the worker.
    /// </summary>
    public void Connect(AddressInfo uigInfo, VideoTypeEnum videoType, int pgmh, int replayh)
    {
        // Starts as a mode-change flag; the plugin case also ORs in a URL change.
        var isAddressChanged = VideoType != videoType;
        VideoType = videoType;
        switch (VideoType)
        {
            default:
                _connectParameter.enable_plugin = 0;
                _connectParameter.ip = AddressInfo.IP;
                _connectParameter.port = (ushort)AddressInfo.Port;
                break;
            case VideoTypeEnum.BackendProxy:
                if (_uigWrapper != null && _uigWrapper.CheckAddressChanged(uigInfo, pgmh, replayh))
                {
                    _uigWrapper.Dispose();
                }

                _connectParameter.enable_plugin = 0;
                _connectParameter.ip = "127.0.0.1";
                _connectParameter.port = (ushort)uigInfo.ProxyPort;
                break;
            case VideoTypeEnum.Plugin:
                _connectParameter.enable_plugin = 1;
                // The buffer is decoded as ASCII with trailing zero padding trimmed, so a stored
                // URL followed by zero bytes compares equal to the same URL, and a null Url
                // compares as empty.
                isAddressChanged |= (uigInfo.Url ?? string.Empty) != System.Text.Encoding.ASCII.GetString(_connectParameter.plugin_parameter.web_server_address).TrimEnd('\0');
                uigInfo.Url.StringToBytes(_connectParameter.plugin_parameter.web_server_address, System.Text.Encoding.ASCII);
                _connectParameter.ip = AddressInfo.IP;
                _connectParameter.port = (ushort)AddressInfo.Port;
                break;
        }

        if (isAddressChanged)
        {
            // Clearing IsConnected makes the woken worker reconnect to the new target, and queued
            // frames from the old source are discarded.
            IsConnected = false;
            foreach (var cnlid in Videos.Keys)
            {
                Videos[cnlid].ClearFrameQueue();
            }

            Logger.Info(LogType,
                $"Connect, IpAddress {_connectParameter.ip}, port: {_connectParameter.port},  IsConnected {IsConnected}, VideoType {VideoType}, webIp: {uigInfo?.IP}, webport: {uigInfo?.Port}, url: {uigInfo?.Url}");
        }

        AutoResetEvent.Set();
    }

    /// <summary>
    /// IsConnected is cleared in finally, so it ends false even if the native disconnect or a
    /// wrapper disposal throws. The worker is not signalled here.
    /// </summary>
    public void UnConnect(string ip)
    {
        try
        {
            FrameReceiveAPI.backend_disconnect_server(ip);
            if (VideoType == VideoTypeEnum.BackendProxy)
            {
                _uigWrapper?.Dispose();
                _namedPipeWrapper?.Dispose();
            }
        }
        finally
        {
            IsConnected = false;
        }
    }

    // 此代码添加为正确实现可处置模式。
    private void Dispose(bool disposing)
    {
        try
        {
            // Only the first call sets disposedValue and wakes the worker, which then does the
            // real teardown on its own thread; later calls only log nothing and return.
            if (!disposedValue)
            {
                disposedValue = true;
                if (disposing)
                {
                    AutoResetEvent.Set();
                }

                Logger.Info(LogType, "Destroy system at " + _connectParameter.ip);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(LogType, "Dispose Process" + _connectParameter.ip, ex);
        }
    }

    #region IDisposable 支持

    // 添加此代码以正确实现可处置模式。
    public void Dispose()
    {
        Dispose(true);
    }

    #endregion
}

// Stand-in for the video backend's frame-receive SDK (Backend.Network.ProtocolSdk): a managed client of the
// stand-in backend (stubs/VideoBackend), one connection per ip. The transport is TCP whatever is_udp says.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace Backend.Network.ProtocolSdk;

public static class FrameReceiveAPI
{
    private static readonly ConcurrentDictionary<string, ErrorCallBackDelegate> _errorCallbacks = new();
    private static readonly ConcurrentDictionary<string, FrameCallbackDelegate> _frameCallbacks = new();
    private static readonly ConcurrentDictionary<string, Connection> _connections = new();
    private static readonly object _logLock = new();
    private static string _logPath;
    private static OutputFormat _outputFormat;

    public static void backend_initialize(string logPath, OutputFormat format)
    {
        _logPath = logPath;
        _outputFormat = format;
        Log($"initialize, output format {_outputFormat}");
    }

    public static void backend_uninitialize()
    {
        foreach (var ip in _connections.Keys)
        {
            backend_disconnect_server(ip);
        }

        Log("uninitialize");
    }

    public static void backend_register_error_callback(string ip, ErrorCallBackDelegate callback)
    {
        _errorCallbacks[ip] = callback;
    }

    public static void backend_register_frame_callback(string ip, FrameCallbackDelegate callback)
    {
        _frameCallbacks[ip] = callback;
    }

    public static bool backend_connect_server(ConnectParameter parameter)
    {
        var address = Encoding.ASCII.GetString(parameter.plugin_parameter.web_server_address ?? []).TrimEnd('\0');
        var client = new TcpClient();
        try
        {
            if (!client.ConnectAsync(parameter.ip, parameter.port).Wait((int)parameter.timeout_ms))
            {
                throw new TimeoutException("no answer within " + parameter.timeout_ms + " ms");
            }
        }
        catch (Exception ex)
        {
            client.Dispose();
            Log($"connect {parameter.ip}:{parameter.port} failed: {ex.GetBaseException().Message}");
            return false;
        }

        Log($"connect ip {parameter.ip}, port {parameter.port}, enable_plugin {parameter.enable_plugin}, web_server_address {address}, " +
            $"timeout_ms {parameter.timeout_ms}, udp_pack_size {parameter.udp_pack_size}, is_udp {parameter.is_udp}, dispatcher_interval {parameter.dispatcher_interval}");
        _connections[parameter.ip] = new Connection(parameter, client);
        return true;
    }

    public static void backend_disconnect_server(string ip)
    {
        if (ip != null && _connections.TryRemove(ip, out var connection) && connection.Close())
        {
            Log($"disconnect {ip}");
        }
    }

    public static void backend_register_channel_withrole(string ip, CnlID[] ids, uint count, UIRoleType role)
    {
        if (ip != null && _connections.TryGetValue(ip, out var connection))
        {
            connection.Register(ids, count);
            Log($"register {ip}, role {role}, channels [{string.Join(",", ids.Take((int)count))}]");
        }
    }

    public static void backend_get_debug_info(string ip, ref DebugInfo info)
    {
        info = ip != null && _connections.TryGetValue(ip, out var connection) ? connection.GetDebugInfo() : default;
    }

    public static void backend_get_debug_cnl_info(string ip, CnlID cnlid, ref CnlInfo info)
    {
        info = ip != null && _connections.TryGetValue(ip, out var connection) ? connection.GetCnlInfo(cnlid) : default;
    }

    private static void Log(string message)
    {
        if (string.IsNullOrEmpty(_logPath))
        {
            return;
        }

        lock (_logLock)
        {
            File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
    }

    private static int Milliseconds(long from, long to)
    {
        return from == 0 ? 0 : (int)Stopwatch.GetElapsedTime(from, to).TotalMilliseconds;
    }

    private sealed record Frame(FrameType Type, ushort Width, ushort Height, byte[] Data);

    private sealed class Connection
    {
        private readonly object _lock = new();
        private readonly Dictionary<CnlID, Frame> _pending = new();
        private readonly Dictionary<CnlID, CnlInfo> _cnlInfos = new();
        private readonly ConnectParameter _parameter;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private DebugInfo _debugInfo;
        private long _lastReceived;
        private long _lastDispatched;
        private int _closed;

        public Connection(ConnectParameter parameter, TcpClient client)
        {
            _parameter = parameter;
            _client = client;
            _stream = client.GetStream();
            new Thread(Receive) { IsBackground = true }.Start();
            new Thread(Dispatch) { IsBackground = true }.Start();
        }

        public bool Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 1)
            {
                return false;
            }

            _client.Dispose();
            return true;
        }

        public void Register(CnlID[] ids, uint count)
        {
            var message = new byte[4 + 4 * count];
            BinaryPrimitives.WriteUInt32LittleEndian(message, count);
            for (var i = 0; i < count; i++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(4 + 4 * i), (uint)ids[i]);
            }

            try
            {
                lock (_stream)
                {
                    _stream.Write(message);
                }
            }
            catch (Exception ex)
            {
                Log($"register {_parameter.ip} failed: {ex.Message}");
            }
        }

        public DebugInfo GetDebugInfo()
        {
            lock (_lock)
            {
                return _debugInfo;
            }
        }

        public CnlInfo GetCnlInfo(CnlID cnlid)
        {
            lock (_lock)
            {
                _cnlInfos.TryGetValue(cnlid, out var info);
                return info;
            }
        }

        private void Receive()
        {
            var header = new byte[16];
            var reason = "closed by the server";
            try
            {
                while (true)
                {
                    _stream.ReadExactly(header);
                    var channel = (CnlID)BinaryPrimitives.ReadUInt32LittleEndian(header);
                    var type = (FrameType)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
                    var width = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8));
                    var height = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10));
                    var data = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12))];
                    _stream.ReadExactly(data);
                    lock (_lock)
                    {
                        var now = Stopwatch.GetTimestamp();
                        _debugInfo.recv_interval = Milliseconds(_lastReceived, now);
                        _lastReceived = now;
                        _debugInfo.package_size = data.Length;
                        if (_pending.ContainsKey(channel))
                        {
                            _debugInfo.miss_frame++;
                        }

                        _pending[channel] = new Frame(type, width, height, data);
                        _debugInfo.buffer_level = _pending.Count;
                        _cnlInfos.TryGetValue(channel, out var info);
                        _cnlInfos[channel] = new CnlInfo { frame_count = info.frame_count + 1, width = width, height = height };
                    }
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }

            if (Close())
            {
                Log($"connection lost {_parameter.ip}: {reason}");
                if (_errorCallbacks.TryGetValue(_parameter.ip, out var callback))
                {
                    callback(_parameter.ip, ErrorType.connection_lost, 1, reason);
                }
            }
        }

        private unsafe void Dispatch()
        {
            while (Volatile.Read(ref _closed) == 0)
            {
                Thread.Sleep((int)Math.Max(1, _parameter.dispatcher_interval));
                KeyValuePair<CnlID, Frame>[] frames;
                lock (_lock)
                {
                    var now = Stopwatch.GetTimestamp();
                    _debugInfo.dispatcher_interval = Milliseconds(_lastDispatched, now);
                    _lastDispatched = now;
                    frames = _pending.ToArray();
                    _pending.Clear();
                    _debugInfo.buffer_level = 0;
                }

                if (!_frameCallbacks.TryGetValue(_parameter.ip, out var callback))
                {
                    continue;
                }

                foreach (var (channel, frame) in frames)
                {
                    var start = Stopwatch.GetTimestamp();
                    fixed (byte* data = frame.Data)
                    {
                        try
                        {
                            callback(_parameter.ip, channel, frame.Type, (nint)data, (uint)frame.Data.Length, frame.Width, frame.Height);
                        }
                        catch (Exception ex)
                        {
                            Log($"frame callback {_parameter.ip} failed: {ex}");
                        }
                    }

                    lock (_lock)
                    {
                        _debugInfo.frame_callback_cost_time = Milliseconds(start, Stopwatch.GetTimestamp());
                    }
                }
            }
        }
    }
}

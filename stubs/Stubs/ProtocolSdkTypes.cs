// Stand-in for the video backend's frame-receive SDK (Backend.Network.ProtocolSdk): its types.
namespace Backend.Network.ProtocolSdk;

public enum CnlID : uint
{
}

public enum FrameType
{
    yuv420,
    bgr32
}

public enum ErrorType
{
    connection_lost
}

public enum OutputFormat
{
    bgr32_bgrx
}

public enum UIRoleType
{
    RefBox
}

public delegate void ErrorCallBackDelegate(string ip, ErrorType type, int error_id, string error_str);

public delegate void FrameCallbackDelegate(string ip, CnlID cnlId, FrameType frame_type, nint frame, uint frame_size, ushort width, ushort height);

public struct PluginParameter
{
    public byte[] web_server_address;
}

public struct ConnectParameter
{
    public string ip;
    public ushort port;
    public byte enable_plugin;
    public uint timeout_ms;
    public uint udp_pack_size;
    public byte is_udp;
    public uint dispatcher_interval;
    public PluginParameter plugin_parameter;
}

public struct DebugInfo
{
    public int buffer_level;
    public int dispatcher_interval;
    public int miss_frame;
    public int recv_interval;
    public int frame_callback_cost_time;
    public int package_size;
    public int frame_decode_time;
}

public struct CnlInfo
{
    public int frame_count;
    public int width;
    public int height;
}

/*
 * Holds per-IP receive statistics as settable integers with no logic of its own; the names ending
 * in Max sit beside same-named values, and nothing in this type fills or checks them.
 */
namespace Lib.FrameReceiveEngine;

public class VideoDebugInfo
{
    public string IpAddress { get; set; }

    public int Lib_buffer_level { get; set; }

    public int Lib_dispatcher_interval { get; set; }

    public int Lib_dispatcher_intervalMax { get; set; }

    public int Lib_miss_frame { get; set; }

    public int Lib_recv_interval { get; set; }

    public int Lib_recv_intervalMax { get; set; }

    public int Lib_frame_callback_cost_time { get; set; }

    public int Lib_frame_callback_cost_timeMax { get; set; }

    public int Lib_package_size { get; set; }

    public int Lib_frame_decode_time { get; set; }

    public int Lib_frame_decode_timeMax { get; set; }
}

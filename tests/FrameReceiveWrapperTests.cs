/*
 * Drives FrameReceiveWrapper end to end against local VideoBackendServer instances that stream the
 * same two small frames. Each test starts a server, initializes and connects the wrapper, and
 * opens views with Show. It then checks what the server sees: the channels each client has
 * registered, and lines reported through its callback. It also checks what the views receive:
 * frames recorded from FrameReady into _frames. The wrapper is static, so its state carries across
 * tests. Each test therefore uses its own 127.0.0.x address and port, and Dispose tears the
 * wrapper and servers down after every test.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using Backend.Network.ProtocolSdk;
using Lib.FrameReceiveEngine;
using VideoBackend;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lib.FrameReceiveEngine.Tests;

public class FrameReceiveWrapperTests : IDisposable
{
    private const ushort Width = 64;
    private const ushort Height = 48;
    /// <summary>
    /// The wrapper writes its SDK log here, and the plugin and uninitialize tests read it back.
    /// </summary>
    private static readonly string SdkLog = Path.Combine(AppContext.BaseDirectory, "sdk.log");
    private readonly List<VideoBackendServer> _servers = [];
    private readonly ConcurrentQueue<string> _serverLines = new();
    /// <summary>
    /// Each entry holds the channel, the frame size and the first three bytes of the frame, which
    /// the assertions treat as blue, green and red.
    /// </summary>
    private readonly ConcurrentQueue<(CnlID Channel, int Size, byte B, byte G, byte R)> _frames = new();

    /// <summary>
    /// Runs once for the class, so the log is cleared and the backend initialized a single time
    /// before any test.
    /// </summary>
    static FrameReceiveWrapperTests()
    {
        File.Delete(SdkLog);
        FrameReceiveWrapper.BackendInitialize(SdkLog);
    }

    public void Dispose()
    {
        FrameReceiveWrapper.Dispose();
        _servers.ForEach(server => server.Dispose());
    }

    private static byte[] RedFrames()
    {
        // Lays out one frame as a Width*Height plane followed by two quarter-size planes: 3072 +
        // 768 + 768 = 4608 bytes, the figure the debug-info test expects as Lib_package_size.
        var frame = Enumerable.Repeat((byte)81, Width * Height).Concat(Enumerable.Repeat((byte)90, Width * Height / 4))
            .Concat(Enumerable.Repeat((byte)240, Width * Height / 4));
        // Two identical frames, 9216 bytes, are handed to the server to stream.
        return frame.Concat(frame).ToArray();
    }

    private VideoBackendServer Serve(string ip, int port, string pipe = null)
    {
        // Lines the server reports are appended to _serverLines, and the proxy test inspects them.
        var server = new VideoBackendServer(IPAddress.Parse(ip), port, RedFrames(), Width, Height, pipe, _serverLines.Enqueue);
        server.Start();
        _servers.Add(server);
        return server;
    }

    private static void Receive(string ip, int port, VideoTypeEnum videoType = VideoTypeEnum.Backend, AddressInfo uigInfo = null)
    {
        uigInfo ??= new AddressInfo();
        // Init takes the server address, while Connect only takes the IP. The trailing 3 and 4
        // show up again at the end of the pipe "uig" line in the proxy test.
        FrameReceiveWrapper.Init(new AddressInfo { IP = ip, Port = port }, uigInfo, videoType, 40, false, 1400, 3, 4);
        FrameReceiveWrapper.Connect(ip, uigInfo, videoType, 3, 4);
    }

    private Guid Show(string ip, uint channel)
    {
        var guid = Guid.NewGuid();
        // Every call makes a new Guid, so two Show calls on one channel give two separate views.
        FrameReceiveWrapper.EnableVideo(ip, (CnlID)channel, 40, 500, false, guid);
        // Reads the first three bytes behind info.data as an unmanaged pointer; the size is
        // recorded alongside them.
        FrameReceiveWrapper.GetVideoFrame(ip, (CnlID)channel, guid).FrameReady += info => _frames.Enqueue((info.cnlid, info.frameSize,
            Marshal.ReadByte(info.data, 0), Marshal.ReadByte(info.data, 1), Marshal.ReadByte(info.data, 2)));
        return guid;
    }

    private int Count(uint channel)
    {
        return _frames.Count(frame => frame.Channel == (CnlID)channel);
    }

    private bool Grows(uint channel)
    {
        var count = Count(channel);
        // Needs more than two new frames within the timeout; for example, from a count of 5 it
        // passes once the count reaches 8.
        return WaitFor(() => Count(channel) > count + 2);
    }

    private bool Stays(uint channel)
    {
        // The first sleep lets frames already under way arrive before the count is taken. The
        // channel then counts as stopped only if nothing more arrives in the next 500 ms.
        Thread.Sleep(200);
        var count = Count(channel);
        Thread.Sleep(500);
        return Count(channel) == count;
    }

    private static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // Polls every 50 ms and checks the condition before the deadline. A condition that already
        // holds returns true at once, and one that never holds returns false after about 10 s.
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                return false;
            }

            Thread.Sleep(50);
        }

        return true;
    }

    private static bool Has(VideoBackendServer server, params uint[] channels)
    {
        // Order() sorts each client's channels, so the order of registration does not matter. With
        // no channels given, it passes when a client has an empty list.
        return WaitFor(() => server.ClientChannels.Any(client => client.Order().SequenceEqual(channels)));
    }

    private VideoBackendServer ShowTwoChannels(string ip, int port, out Guid first)
    {
        var server = Serve(ip, port);
        Receive(ip, port);
        first = Show(ip, 1);
        Show(ip, 2);
        // Both channels must be registered on the server before the caller goes on.
        Assert.True(Has(server, 1, 2));
        return server;
    }

    [Fact]
    public void DirectMode_HandsEachViewItsChannelsFramesAsBgr32()
    {
        var server = Serve("127.0.0.2", 5702);
        Receive("127.0.0.2", 5702);
        // Channel 1 gets two views and channel 2 one, so channel 1 should collect about twice as
        // many frames.
        Show("127.0.0.2", 1);
        Show("127.0.0.2", 1);
        Show("127.0.0.2", 2);

        Assert.True(WaitFor(() => FrameReceiveWrapper.CheckConnection("127.0.0.2")));
        // The server still lists channel 1 once, although two views use it.
        Assert.True(Has(server, 1, 2));
        Assert.True(FrameReceiveWrapper.ContainsKey("127.0.0.2") && FrameReceiveWrapper.ContainsKey("127.0.0.2", (CnlID)2));
        Assert.True(WaitFor(() => Count(1) >= 6 && Count(2) >= 3));
        // Each frame is 64*48*4 = 12288 bytes, and its first pixel must be near pure red.
        Assert.All(_frames, frame => Assert.True(frame.Size == Width * Height * 4 && frame.B < 5 && frame.G < 5 && frame.R >= 250));
    }

    [Fact]
    public void LostConnection_ReconnectsAndRegistersTheChannelsAgain()
    {
        var server = ShowTwoChannels("127.0.0.3", 5703, out _);

        server.Dispose();
        // After the server goes away, the test waits for the wrapper to notice. A new server on
        // the same address and port must then see both channels with no further calls.
        Assert.True(WaitFor(() => !FrameReceiveWrapper.CheckConnection("127.0.0.3")));
        server = Serve("127.0.0.3", 5703);
        Assert.True(Has(server, 1, 2));
        Assert.True(FrameReceiveWrapper.CheckConnection("127.0.0.3"));
    }

    [Fact]
    public void RegistrationByHandAndDisconnect()
    {
        var server = ShowTwoChannels("127.0.0.4", 5704, out _);

        FrameReceiveWrapper.UnRegisterChannels("127.0.0.4");
        // Unregistering keeps the client connected but empties its channel list.
        Assert.True(Has(server));
        FrameReceiveWrapper.RegisterChannel("127.0.0.4");
        Assert.True(Has(server, 1, 2));

        FrameReceiveWrapper.Disconnect("127.0.0.4");
        Assert.True(WaitFor(() => server.ClientChannels.Length == 0));
        // After Disconnect no more frames reach channel 1, and Connect alone is enough to register
        // both channels again.
        Assert.True(Stays(1) && !FrameReceiveWrapper.CheckConnection("127.0.0.4"));
        FrameReceiveWrapper.Connect("127.0.0.4", new AddressInfo(), VideoTypeEnum.Backend, 3, 4);
        Assert.True(Has(server, 1, 2));
        Assert.True(Grows(1));
    }

    [Fact]
    public void DebugInfo_ReportsTheSdkFiguresAndTheChannelsFrames()
    {
        Serve("127.0.0.5", 5705);
        Receive("127.0.0.5", 5705);
        Show("127.0.0.5", 1);
        Assert.True(Grows(1));

        var info = FrameReceiveWrapper.GetDebugInfo("127.0.0.5");
        var cnlInfo = new CnlInfo();
        FrameReceiveWrapper.GetDebugCnlInfo("127.0.0.5", (CnlID)1, ref cnlInfo);
        Assert.Equal("127.0.0.5", info.IpAddress);
        // Equals one frame as laid out by RedFrames, 64*48*3/2 = 4608.
        Assert.Equal(Width * Height * 3 / 2, info.Lib_package_size);
        Assert.True(info.Lib_dispatcher_intervalMax >= info.Lib_dispatcher_interval && info.Lib_dispatcher_interval > 0);
        Assert.True(cnlInfo.frame_count >= 3 && cnlInfo.width == Width && cnlInfo.height == Height);
    }

    [Fact]
    public void PluginMode_ConnectsWithThePluginOnAndTheWebServerUrl()
    {
        Serve("127.0.0.6", 5706);
        Receive("127.0.0.6", 5706, VideoTypeEnum.Plugin, new AddressInfo { Url = "http://127.0.0.6:8080/plugin" });

        Assert.True(WaitFor(() => FrameReceiveWrapper.CheckConnection("127.0.0.6")));
        // The plugin flag and the web server URL can only be checked through the SDK log.
        Assert.Contains("enable_plugin 1, web_server_address http://127.0.0.6:8080/plugin,", File.ReadAllText(SdkLog));
    }

    [Fact]
    public void BackendUninitialize_EndsTheReceiversAndClosesTheConnections()
    {
        var server = Serve("127.0.0.7", 5707);
        Receive("127.0.0.7", 5707);
        Show("127.0.0.7", 1);
        Assert.True(Has(server, 1));

        FrameReceiveWrapper.BackendUninitialize();
        // Uninitializing leaves a registration with no channels in the log.
        Assert.Contains("register 127.0.0.7, role RefBox, channels []", File.ReadAllText(SdkLog));
        // The static constructor does not run again, so the backend is set up here for the tests
        // that follow.
        FrameReceiveWrapper.BackendInitialize(SdkLog);
        Assert.False(FrameReceiveWrapper.ContainsKey("127.0.0.7"));
        Assert.True(WaitFor(() => server.ClientChannels.Length == 0));
    }

    [Fact]
    public void IsCanDecodeFrame_PausesOneViewWhileTheOtherGoesOn()
    {
        ShowTwoChannels("127.0.0.8", 5708, out var guid);
        Assert.True(Grows(1));

        // The array overload pauses only the view with this guid. The second view on channel 2
        // keeps receiving, and the single-channel overload resumes channel 1.
        FrameReceiveWrapper.IsCanDecodeFrame("127.0.0.8", [(CnlID)1], false, guid);
        Assert.True(Stays(1) && Grows(2));
        FrameReceiveWrapper.IsCanDecodeFrame("127.0.0.8", (CnlID)1, true, guid);
        Assert.True(Grows(1));
    }

    [Fact]
    public void DisableVideo_StopsTheViewAndUnregistersAChannelWithNoViewLeft()
    {
        var server = ShowTwoChannels("127.0.0.9", 5709, out var guid);

        FrameReceiveWrapper.DisableVideo("127.0.0.9", (CnlID)1, guid);
        // The view is gone and channel 1 has no view left, so the wrapper drops its key and the
        // server sees only channel 2.
        Assert.Null(FrameReceiveWrapper.GetVideoFrame("127.0.0.9", (CnlID)1, guid));
        Assert.False(FrameReceiveWrapper.ContainsKey("127.0.0.9", (CnlID)1));
        Assert.True(Has(server, 2));
        Assert.True(Stays(1) && Grows(2));

        // Disposing the last channel's views leaves the client with no channels and stops its
        // frames.
        FrameReceiveWrapper.DisposeAllVideos([(CnlID)2]);
        Assert.True(Has(server) && Stays(2));
    }

    [Fact]
    public void ControlValues_ReachTheViews()
    {
        var log = Path.Combine(AppContext.BaseDirectory, "Logs", "VideoFrame_127.0.0.10_1.log");
        // The per-address, per-channel log is cleared, so its text comes only from this test.
        File.Delete(log);
        Serve("127.0.0.10", 5710);
        Receive("127.0.0.10", 5710);
        Show("127.0.0.10", 1);
        Assert.True(Grows(1));

        // With -1 in this call frames stop reaching the view and the log records dropped frames.
        // The call that follows, with 500 and false, brings them back.
        FrameReceiveWrapper.UpdateControlValueForVideos([(CnlID)1], 40, -1, true);
        Assert.True(Stays(1));
        Assert.Contains("Frames dropped", File.ReadAllText(log));
        FrameReceiveWrapper.UpdateControlValueForVideo("127.0.0.10", [(CnlID)1], 40, 500, false);
        Assert.True(Grows(1));
        FrameReceiveWrapper.EnableDebugForVideos(true, [(CnlID)1]);
        // The debug line appears only after debug is switched on for the channel.
        Assert.True(WaitFor(() => File.ReadAllText(log).Contains("Frame handed on")));
    }

    [Fact]
    public void ProxyMode_SetsTheUigUpThroughThePipeAndAgainWhenItChanges()
    {
        // The only server started here listens on 5711, the ProxyPort in uigInfo, not on 5900. It
        // also takes the pipe name, and what arrives over the pipe shows up in _serverLines.
        Serve("127.0.0.1", 5711, "FrameProxy_127.0.0.1");
        var uigInfo = new AddressInfo { IP = "127.0.0.1", Port = 8080, Url = "http://127.0.0.1:8080/a", ProxyPort = 5711 };
        Receive("127.0.0.1", 5900, VideoTypeEnum.BackendProxy, uigInfo);
        Show("127.0.0.1", 1);

        Assert.True(Grows(1));
        Assert.Contains("pipe: uig 127.0.0.1 8080 http://127.0.0.1:8080/a 3 4", _serverLines);
        Assert.Contains("pipe: cnls 1", _serverLines);
        Assert.True(WaitFor(() => FrameReceiveWrapper.GetDebugInfo("127.0.0.1").Lib_frame_decode_timeMax > 0));

        // Counts the registrations of channel 1 so far. A new one after the second Connect shows
        // the UIG was set up again with the changed URL.
        var clients = _serverLines.Count(line => line.EndsWith("channels [1]"));
        FrameReceiveWrapper.Connect("127.0.0.1", new AddressInfo { IP = "127.0.0.1", Port = 8080, Url = "http://127.0.0.1:8080/b", ProxyPort = 5711 },
            VideoTypeEnum.BackendProxy, 3, 4);
        Assert.True(WaitFor(() => _serverLines.Contains("pipe: uig 127.0.0.1 8080 http://127.0.0.1:8080/b 3 4")));
        Assert.True(WaitFor(() => _serverLines.Count(line => line.EndsWith("channels [1]")) > clients));
        Assert.True(Grows(1));
    }
}

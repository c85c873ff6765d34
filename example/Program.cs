// A calling program of Lib.FrameReceiveEngine. Usage: dotnet run --project example -- MODE PORT CHANNEL...
// MODE is backend, proxy or plugin; start the stand-in backend first (see README.md).
using System.Runtime.InteropServices;
using System.Text.Json;
using Backend.Network.ProtocolSdk;
using Lib.FrameReceiveEngine;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: example MODE PORT CHANNEL...   (MODE: backend, proxy or plugin)");
    return 1;
}

// Any first argument other than proxy or plugin, misspellings included, selects Backend.
var mode = args[0] switch { "proxy" => VideoTypeEnum.BackendProxy, "plugin" => VideoTypeEnum.Plugin, _ => VideoTypeEnum.Backend };
var port = int.Parse(args[1]);
const string ip = "127.0.0.1";
var beInfo = new AddressInfo { IP = ip, Port = port };
// The UIG address carries the backend port as ProxyPort, so PORT 9000 sets both beInfo.Port and
// uigInfo.ProxyPort to 9000, while Port 8080 and the Url stay fixed.
var uigInfo = new AddressInfo { IP = ip, Port = 8080, Url = "http://127.0.0.1:8080/", ProxyPort = port };

FrameReceiveWrapper.BackendInitialize(Path.Combine(Environment.CurrentDirectory, "FrameReceiver.log"));
FrameReceiveWrapper.Init(beInfo, uigInfo, mode, 40, false, 1400, 0, 0);
FrameReceiveWrapper.Connect(ip, uigInfo, mode, 0, 0);
var views = new List<View>();
foreach (var channel in args.Skip(2).Select(arg => (CnlID)uint.Parse(arg)))
{
    // The view's Guid is the key passed to EnableVideo, GetVideoFrame and DisableVideo for this
    // subscription.
    var view = new View { Channel = channel, Guid = Guid.NewGuid() };
    FrameReceiveWrapper.EnableVideo(ip, channel, 40, 500, false, view.Guid);
    FrameReceiveWrapper.GetVideoFrame(ip, channel, view.Guid).FrameReady += info =>
    {
        view.Frames++;
        // The pixel is read inside the handler and only the resulting string is kept, so
        // PrintViews never touches info.data.
        view.Last = $"{info.width}x{info.height}, first pixel B,G,R = {Marshal.ReadByte(info.data, 0)},{Marshal.ReadByte(info.data, 1)},{Marshal.ReadByte(info.data, 2)}";
    };
    views.Add(view);
}

// Polls at most 50 times, 100 ms apart, about 5 seconds, then goes on whether or not a connection
// was reported.
for (var i = 0; i < 50 && !FrameReceiveWrapper.CheckConnection(ip); i++)
{
    Thread.Sleep(100);
}

Thread.Sleep(2000);
PrintViews();
// The argument check guarantees at least one channel, so this message means no channel got a
// single frame.
if (views.All(view => view.Frames == 0))
{
    Console.WriteLine($"No frame came: is the backend running on port {port}?");
}

Console.WriteLine("GetDebugInfo: " + JsonSerializer.Serialize(FrameReceiveWrapper.GetDebugInfo(ip)));
foreach (var view in views)
{
    var cnlInfo = new CnlInfo();
    FrameReceiveWrapper.GetDebugCnlInfo(ip, view.Channel, ref cnlInfo);
    Console.WriteLine($"GetDebugCnlInfo channel {view.Channel}: frames {cnlInfo.frame_count}, {cnlInfo.width}x{cnlInfo.height}");
}

// Only the first channel is disabled, so the second PrintViews shows its count beside channels
// still enabled.
FrameReceiveWrapper.DisableVideo(ip, views[0].Channel, views[0].Guid);
Console.WriteLine($"DisableVideo channel {views[0].Channel}");
Thread.Sleep(1000);
PrintViews();
FrameReceiveWrapper.BackendUninitialize();
return 0;

void PrintViews()
{
    foreach (var view in views)
    {
        Console.WriteLine($"channel {view.Channel}: {view.Frames} frames" + (view.Frames > 0 ? ", " + view.Last : string.Empty));
    }
}

internal sealed class View
{
    public CnlID Channel { get; init; }

    public Guid Guid { get; init; }

    public int Frames { get; set; }

    public string Last { get; set; }
}

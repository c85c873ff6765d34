// Stand-in for the video backend (and, with PIPE, the local backend proxy).
// Usage: dotnet run --project stubs/VideoBackend -- PORT FILE WIDTH HEIGHT [PIPE]
using System.Net;
using VideoBackend;

if (args.Length < 4)
{
    Console.Error.WriteLine("Usage: VideoBackend PORT FILE WIDTH HEIGHT [PIPE]");
    return 1;
}

var server = new VideoBackendServer(IPAddress.Loopback, int.Parse(args[0]), File.ReadAllBytes(args[1]), int.Parse(args[2]), int.Parse(args[3]),
    args.Length > 4 ? args[4] : null, Console.WriteLine);
server.Start();
Console.WriteLine($"Video backend stand-in on 127.0.0.1:{args[0]}" + (args.Length > 4 ? $", proxy pipe {args[4]}" : string.Empty));
Thread.Sleep(Timeout.Infinite);
return 0;

// Stand-in for the video backend server and, given a pipe name, for the local backend proxy: every 40 ms it
// sends each client the next raw I420 frame of its file, once for each channel the client registered.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VideoBackend;

public sealed class VideoBackendServer : IDisposable
{
    private readonly ConcurrentDictionary<Client, bool> _clients = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly TcpListener _listener;
    private readonly byte[] _frames;
    private readonly int _width;
    private readonly int _height;
    private readonly int _frameSize;
    private readonly string _pipeName;
    private readonly Action<string> _output;
    private NamedPipeServerStream _pipe;

    public VideoBackendServer(IPAddress address, int port, byte[] frames, int width, int height, string pipeName = null, Action<string> output = null)
    {
        _listener = new TcpListener(address, port);
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _frames = frames;
        _width = width;
        _height = height;
        _frameSize = width * height * 3 / 2;
        _pipeName = pipeName;
        _output = output ?? (_ => { });
    }

    public uint[][] ClientChannels => _clients.Keys.Select(client => client.Channels).ToArray();

    public void Start()
    {
        _listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
        new Thread(SendFrames) { IsBackground = true }.Start();
        if (_pipeName != null)
        {
            new Thread(ServePipe) { IsBackground = true }.Start();
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        foreach (var client in _clients.Keys)
        {
            Drop(client);
        }

        _pipe?.Dispose();
    }

    private void Accept()
    {
        try
        {
            while (true)
            {
                var client = new Client(_listener.AcceptTcpClient());
                _clients[client] = true;
                new Thread(() => Receive(client)) { IsBackground = true }.Start();
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested)
        {
        }
    }

    private void Receive(Client client)
    {
        var stream = client.Tcp.GetStream();
        var word = new byte[4];
        try
        {
            while (true)
            {
                stream.ReadExactly(word);
                var ids = new byte[4 * BinaryPrimitives.ReadUInt32LittleEndian(word)];
                stream.ReadExactly(ids);
                client.Channels = Enumerable.Range(0, ids.Length / 4).Select(i => BinaryPrimitives.ReadUInt32LittleEndian(ids.AsSpan(4 * i))).ToArray();
                _output($"client {client.Name}: channels [{string.Join(",", client.Channels)}]");
            }
        }
        catch (Exception)
        {
            Drop(client);
        }
    }

    private void Drop(Client client)
    {
        if (_clients.TryRemove(client, out _))
        {
            client.Tcp.Dispose();
            _output($"client {client.Name} left");
        }
    }

    private void SendFrames()
    {
        var frameCount = Math.Max(1, _frames.Length / _frameSize);
        var packet = new byte[16 + _frameSize];
        var index = 0;
        while (!_stop.Token.WaitHandle.WaitOne(40))
        {
            var start = Stopwatch.GetTimestamp();
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), 0);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(8), (ushort)_width);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(10), (ushort)_height);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), (uint)_frameSize);
            _frames.AsSpan(index * _frameSize, _frameSize).CopyTo(packet.AsSpan(16));
            index = (index + 1) % frameCount;
            foreach (var client in _clients.Keys)
            {
                try
                {
                    foreach (var channel in client.Channels)
                    {
                        BinaryPrimitives.WriteUInt32LittleEndian(packet, channel);
                        client.Tcp.GetStream().Write(packet);
                    }
                }
                catch (Exception)
                {
                    Drop(client);
                }
            }

            var pipe = _pipe;
            try
            {
                if (pipe is { IsConnected: true })
                {
                    pipe.Write(Encoding.ASCII.GetBytes($"delay {(int)Math.Ceiling(Stopwatch.GetElapsedTime(start).TotalMilliseconds)}\n"));
                }
            }
            catch (Exception)
            {
                // the proxy's client left; ServePipe waits for the next one
            }
        }
    }

    private void ServePipe()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                pipe.WaitForConnectionAsync(_stop.Token).GetAwaiter().GetResult();
                _pipe = pipe;
                _output("pipe: client connected");
                using var reader = new StreamReader(pipe);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    _output("pipe: " + line);
                }

                _pipe = null;
                _output("pipe: client left");
            }
            catch (Exception)
            {
                // stopped, or the proxy's client left abruptly: the loop decides
            }
        }
    }

    private sealed class Client(TcpClient tcp)
    {
        public TcpClient Tcp { get; } = tcp;

        public string Name { get; } = tcp.Client.RemoteEndPoint?.ToString();

        public uint[] Channels { get; set; } = [];
    }
}

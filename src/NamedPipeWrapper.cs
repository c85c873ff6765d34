/*
 * Connects as a client to the local pipe named after the backend IP, writes channel lists to it,
 * and reads "delay N" lines back on a long-running task into FrameDelay. Init drops any earlier
 * pipe before connecting, so it can be called again to reconnect. The reader clears IsConnected
 * when its pipe ends, but only while that pipe is still the current one. InitCnls writes nothing
 * until an Init has succeeded.
 */
using System.IO.Pipes;
using Backend.Network.ProtocolSdk;
using Lib.Log;

namespace Lib.FrameReceiveEngine;

internal sealed class NamedPipeWrapper : IDisposable
{
    private readonly string _pipeName;
    private readonly string _logType;

    public NamedPipeWrapper(AddressInfo beInfo)
    {
        _pipeName = "FrameProxy_" + beInfo.IP;
        _logType = "NamedPipe_" + beInfo.IP + ".log";
    }

    public NamedPipeClientStream NamedPipe { get; private set; }

    public bool IsConnected { get; private set; }

    public int FrameDelay { get; private set; }

    public void Init()
    {
        // Disposing first replaces NamedPipe, so the old reader task, once its pipe ends, sees it
        // is no longer current and leaves IsConnected alone.
        Dispose();
        var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
        try
        {
            pipe.Connect(1000);
        }
        catch (Exception ex)
        {
            pipe.Dispose();
            Logger.Error(_logType, $"No proxy answers on the pipe {_pipeName}", ex);
            return;
        }

        NamedPipe = pipe;
        IsConnected = true;
        Logger.Info(_logType, $"Connected to the proxy on the pipe {_pipeName}");
        Task.Factory.StartNew(() => ReadLines(pipe), TaskCreationOptions.LongRunning);
    }

    public void InitCnls(CnlID[] ids)
    {
        var pipe = NamedPipe;
        if (IsConnected && pipe != null)
        {
            Helper.WriteLine(pipe, "cnls " + string.Join(",", ids), _logType);
        }
    }

    private void ReadLines(NamedPipeClientStream pipe)
    {
        try
        {
            using var reader = new StreamReader(pipe, leaveOpen: true);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // "delay 12" sets FrameDelay to 12 by skipping the six characters of "delay "; any
                // other line, or a non-integer after the prefix, is ignored and the old value
                // kept.
                if (line.StartsWith("delay ") && int.TryParse(line[6..], out var delay))
                {
                    FrameDelay = delay;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(_logType, $"Reading the pipe {_pipeName} failed", ex);
        }

        // The reference comparison keeps a reader of a replaced pipe from marking a newer
        // connection as down.
        if (NamedPipe == pipe)
        {
            IsConnected = false;
            Logger.Info(_logType, $"The pipe {_pipeName} is closed");
        }
    }

    public void Dispose()
    {
        IsConnected = false;
        NamedPipe?.Dispose();
        NamedPipe = null;
    }
}

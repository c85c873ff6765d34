/*
 * Keeps a snapshot of the UIG address together with pgmh and replayh, and sends it as one "uig"
 * line over the pipe handed to Init. CheckAddressChanged both compares and stores, so a true
 * result means the snapshot was replaced. The constructor calls it, so the snapshot is set from
 * the start.
 */
using System.IO.Pipes;

namespace Lib.FrameReceiveEngine;

internal sealed class UIGWrapper : IDisposable
{
    private readonly string _logType;
    private AddressInfo _uigInfo;
    private int _pgmh;
    private int _replayh;
    private PipeStream _pipe;

    public UIGWrapper(AddressInfo beInfo, AddressInfo uigInfo, int pgmh, int replayh)
    {
        _logType = "UIG_" + beInfo.IP + ".log";
        CheckAddressChanged(uigInfo, pgmh, replayh);
    }

    public bool IsConnected => _pipe != null && _pipe.IsConnected;

    public void Init(PipeStream pipe)
    {
        // Clearing first means a null pipe or a failed write leaves the wrapper disconnected
        // instead of keeping an earlier pipe.
        _pipe = null;
        if (pipe != null && Helper.WriteLine(pipe, $"uig {_uigInfo.IP} {_uigInfo.Port} {_uigInfo.Url} {_pgmh} {_replayh}", _logType))
        {
            _pipe = pipe;
        }
    }

    public bool CheckAddressChanged(AddressInfo uigInfo, int pgmh, int replayh)
    {
        var uig = uigInfo ?? new AddressInfo();
        if (_uigInfo != null && uig.IP == _uigInfo.IP && uig.Port == _uigInfo.Port && uig.Url == _uigInfo.Url &&
            uig.ProxyPort == _uigInfo.ProxyPort && pgmh == _pgmh && replayh == _replayh)
        {
            return false;
        }

        // ProxyPort is stored and compared but not sent in the "uig" line.
        _uigInfo = new AddressInfo { IP = uig.IP, Port = uig.Port, Url = uig.Url, ProxyPort = uig.ProxyPort };
        _pgmh = pgmh;
        _replayh = replayh;
        return true;
    }

    public void Dispose()
    {
        _pipe = null;
    }
}

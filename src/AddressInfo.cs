/*
 * Plain settable holder for an endpoint: host IP, port, version, URL and a proxy port.
 */
using System.Net.Sockets;
using Lib.Framework.IPs;

namespace Lib.FrameReceiveEngine;

public sealed class AddressInfo
{
    public string IP { get; set; }

    public int Port { get; set; }

    public string Version { get; set; }

    public string Url { get; set; }

    public int ProxyPort { get; set; }
}

/*
 * Writes one newline-terminated UTF-8 line to a pipe and reports success as a bool instead of
 * throwing.
 */
using System.IO.Pipes;
using System.Text;
using Lib.Framework;
using Lib.Log;
using Backend.Network.ProtocolSdk;

namespace Lib.FrameReceiveEngine;

internal class Helper
{
    public static bool WriteLine(PipeStream pipe, string line, string logType)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            // Locking on the pipe serialises callers of this helper that share the pipe, so their
            // lines do not interleave. Failures are logged with the line and return false.
            lock (pipe)
            {
                pipe.Write(bytes);
                pipe.Flush();
            }

            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(logType, "Write to the proxy's pipe failed: " + line, ex);
            return false;
        }
    }
}

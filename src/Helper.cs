using Lib.Framework;
using Lib.Log;
using Backend.Network.ProtocolSdk;

namespace Lib.FrameReceiveEngine;

internal class Helper
{
}

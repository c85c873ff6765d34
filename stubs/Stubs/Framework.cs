// Stand-in for the maker's own Lib.Framework library: only the members that Lib.FrameReceiveEngine calls.
using System.Net;
using System.Text;

namespace Lib.Framework
{
    public static class ArrayExtensions
    {
        public static void ClearArry<T>(this T[] array)
        {
            Array.Clear(array);
        }

        public static void StringToBytes(this string text, byte[] target, Encoding encoding)
        {
            Array.Clear(target);
            var bytes = encoding.GetBytes(text ?? string.Empty);
            Array.Copy(bytes, target, Math.Min(bytes.Length, target.Length));
        }
    }
}

namespace Lib.Framework.IPs
{
    public static class IpExtensions
    {
        public static IPAddress ToIpAddress(this string ip)
        {
            return IPAddress.Parse(ip);
        }
    }
}

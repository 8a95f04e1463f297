/*
 * Converts 16-, 32- and 64-bit integers between host byte order and big-endian network order,
 * either into a new byte array or by reading from a buffer at an offset. On a little-endian host
 * the int 1 becomes the bytes 00 00 00 01, and the read methods reverse this.
 */
using System;
using System.Net;

namespace DraleLio.Utils.Networking
{
    public static class NetworkingExtensions
    {
        public static byte[] GetNetworkOrderBytes(this short i)
        {
            return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(i));
        }

        public static byte[] GetNetworkOrderBytes(this int i)
        {
            return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(i));
        }

        public static byte[] GetNetworkOrderBytes(this long i)
        {
            return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(i));
        }

        /// <summary>
        /// Reads 2, 4 or 8 bytes starting at index; BitConverter throws if the buffer is too short.
        /// </summary>
        public static short GetInt16NetworkToHost(this byte[] buffer, int index)
        {
            return (IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, index)));
        }

        public static int GetInt32NetworkToHost(this byte[] buffer, int index)
        {
            return (IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, index)));
        }

        public static long GetInt64NetworkToHost(this byte[] buffer, int index)
        {
            return (IPAddress.NetworkToHostOrder(BitConverter.ToInt64(buffer, index)));
        }
    }
}

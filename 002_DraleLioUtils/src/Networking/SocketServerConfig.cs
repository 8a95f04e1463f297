/*
 * Holds the settings of a socket server behind IServerConfig: plain, secure and HTTP ports, the
 * local addresses and a pool byte threshold.
 */
namespace DraleLio.Utils.Networking
{
    public class SocketServerConfig : IServerConfig
    {
        public string AppName { get; }
        public int SocketPort { get; set; }
        public int SecureSocketPort { get; set; }
        public int PoolArrayBytesThresh { get; set; }
        public int HttpPort { get; set; }
        public string LocalIpAddress { get; set; }
        public string LocalSecureIpAddress { get; set; }
    }
}

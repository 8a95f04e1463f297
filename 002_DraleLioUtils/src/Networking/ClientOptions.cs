/*
 * Holds a remote host name and port as two settable properties.
 */
namespace DraleLio.Utils.Networking
{
    public class ClientOptions
    {
        public string remoteHost { get; set; }
        public int remotePort { get; set; }
    }
}

/*
 * Read-only server settings: app name, plain and secure socket ports, and matching local IP
 * addresses.
 */
namespace DraleLio.Utils.Networking
{
    public interface IServerConfig
    {
        string AppName { get; }
        int SocketPort { get; }
        int SecureSocketPort { get; }
        string LocalIpAddress { get; }
        string LocalSecureIpAddress { get; }
    }
}

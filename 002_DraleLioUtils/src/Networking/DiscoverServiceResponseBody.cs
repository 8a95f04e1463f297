/*
 * Message body that answers a service-discovery request with an app name, host and port, and
 * reports its body type as a short.
 */
namespace DraleLio.Utils.Networking
{
    public class DiscoverServiceResponseBody : MessageBody
    {
        /// <summary>
        /// GetBodyType reads this static field on each call, so assigning it changes the type every
        /// instance reports.
        /// </summary>
        public static ServiceDiscoveryMessageType BodyType = ServiceDiscoveryMessageType.DiscoverServiceResponse;

        public override short GetBodyType()
        {
            return (short) BodyType;
        }

        public string AppName { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
    }
}

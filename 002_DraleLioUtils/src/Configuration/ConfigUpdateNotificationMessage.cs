/*
 * Message body that reports the ConfigUpdateNotification type and carries a config directory as
 * bytes.
 */
using DraleLio.Utils.Networking;

namespace DraleLio.Utils.Configuration
{
	public class ConfigUpdateNotificationMessage : MessageBody
    {
        /// <summary>
        /// Not readonly; GetBodyType reads it on each call, so reassigning it changes the type
        /// every instance reports.
        /// </summary>
        public static ConfigMessageType BodyType = ConfigMessageType.ConfigUpdateNotification;

        public override short GetBodyType()
        {
            return (short)BodyType;
        }

        public byte[] GZippedConfigDir { get; set; }
        public ConfigUpdateNotificationMessage() {}
    }
}

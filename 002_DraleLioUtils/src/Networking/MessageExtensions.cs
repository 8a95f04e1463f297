/*
 * Reads parts of a message's '/'-separated topic and sender details from its metadata entries.
 * Each method returns null when the message is null or the field it reads (Topic or Metadata) is
 * null. The topic methods split the topic on every call, so they keep no state between calls.
 */
namespace DraleLio.Utils.Networking
{
    using Utils.TypeExtensions;

    public static class MessageExtensions
    {
        private const char TopicDelimiter = '/';

        public static string Entity(this IMessage message)
        {
            if (message?.Topic == null)
            {
                return null;
            }
            
            // Takes the first segment. For "E/G/R" this gives "E"; a topic with no '/' gives the
            // whole topic.
            return message.Topic.Split(TopicDelimiter)[0];
        }

        public static string ReportGroup(this IMessage message)
        {
            if (message?.Topic == null)
            {
                return null;
            }

            // Takes the second segment. For "E/G/R" this gives "G"; a topic with no '/' has no
            // second segment, so the index throws IndexOutOfRangeException.
            return message.Topic.Split(TopicDelimiter)[1];
        }

        public static string ReportEntityGroup(this IMessage message)
        {
            string topic = message?.Topic;
            if (topic == null)
            {
                return null;
            }

            // Keeps everything before the last '/'. For "E/G/R" this gives "E/G". With no '/',
            // LastIndexOf returns -1 and Substring(0, -1) throws ArgumentOutOfRangeException.
            return topic.Substring(0, topic.LastIndexOf(TopicDelimiter));
        }

        public static string ReportName(this IMessage message)
        {
            if (message?.Topic == null)
            {
                return null;
            }

            // Takes the third segment. For "E/G/R" this gives "R"; a topic with fewer than two '/'
            // throws IndexOutOfRangeException.
            return message.Topic.Split(TopicDelimiter)[2];
        }

        public static string SenderEntity(this IMessage message)
        {
            if (message?.Metadata == null)
            {
                return null;
            }

            // A metadata entry that is absent gives null through the null-conditional access, not
            // an exception. The same holds for each sender lookup below.
            var mde = message.Metadata.GetMetadataEntry("DRALELIO::SENDER_ENTITY");
            return mde?.ValueAsString;
        }

        public static string SenderUsername(this IMessage message)
        {
            if (message?.Metadata == null)
            {
                return null;
            }

            var mde = message.Metadata.GetMetadataEntry("DRALELIO::SENDER_USERNAME");
            return mde?.ValueAsString;
        }

        public static string SenderEntityUser(this IMessage message)
        {
            if (message?.Metadata == null)
            {
                return null;
            }
            // Joins the entity and username lookups with '/'. Either lookup can be null when its
            // metadata entry is missing.
            return "{0}/{1}".Fmt(SenderEntity(message), SenderUsername(message));
        }

        public static string SenderApp(this IMessage message)
        {
            if (message?.Metadata == null)
            {
                return null;
            }

            var mde = message.Metadata.GetMetadataEntry("DRALELIO::SENDER_APP");
            return mde?.ValueAsString;
        }

        public static string SenderAppVersion(this IMessage message)
        {
            if (message?.Metadata == null)
            {
                return null;
            }

            var mde = message.Metadata.GetMetadataEntry("DRALELIO::SENDER_APP_VERSION");
            return mde?.ValueAsString;
        }

        public static string SenderMachine(this IMessage message)
        {
            if (message?.Metadata == null)
            {
                return null;
            }

            var mde = message.Metadata.GetMetadataEntry("DRALELIO::SENDER_MACHINE");
            return mde?.ValueAsString;
        }

        public static string SenderProcessId(this IMessage message)
        {
            if (message?.Metadata == null)
            {
                return null;
            }

            var mde = message.Metadata.GetMetadataEntry("DRALELIO::SENDER_PROCESS_ID");
            return mde?.ValueAsString;
        }

        public static string SenderExcelSource(this IMessage message)
        {
            if (message?.Metadata == null)
            {
                return null;
            }

            var mde = message.Metadata.GetMetadataEntry("DRALELIO::SENDER_EXCEL_SOURCE");
            return mde?.ValueAsString;
        }
    }
}

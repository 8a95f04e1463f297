/*
 * Carries a message body as a single string that goes on the wire as UTF-8 bytes: Serialize turns
 * Value into bytes and ExtractMembers rebuilds Value from received bytes.
 */
using System;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Networking.MessageBodyTypes
{
    public class StringUtf8Body : MessageBody
    {
        public static BodyType BodyType = BodyType.StringUtf8;

        public override short GetBodyType() { return (short)BodyType; }

        public string Value { get; set; }

        internal override SerializationType GetSerializationType()
        {
            return SerializationType.StringUtf8;
        }

        internal override void ExtractMembers(byte[] serializedBody, SerializationType serializationType)
        {
            // Only the UTF-8 serialization type is accepted; any other type throws rather than
            // misreading the bytes.
            if(serializationType != GetSerializationType()) throw new Exception("Serialization type not supported");
            // A null byte array leaves Value null.
            Value = serializedBody?.GetUtf8String();
        }

        internal override int GetDeserSize()
        {
            // Counts the characters of Value, not its encoded bytes, and gives 0 when Value is
            // null.
            return Value?.Length ?? 0;
        }

        internal override byte[] Serialize()
        {
            return Value.GetUtf8Bytes();
        }
    }
}

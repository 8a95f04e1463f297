namespace DraleLio.Utils.Networking
{
    /// <summary>
    /// Base for message bodies; the defaults here mean a plain body has no members to extract, uses
    /// no extra bytes and produces no serialized payload.
    /// </summary>
    public abstract class MessageBody
    {
        /// <summary>
        /// Return the type of the message body.
        /// </summary>
        public abstract short GetBodyType();

        /// <summary>
        /// JSON in UTF-8 unless a subclass overrides it.
        /// </summary>
        internal virtual SerializationType GetSerializationType()
        {
            return SerializationType.JsonUtf8;
        }

        internal virtual void ExtractMembers(byte[] serializedBody, SerializationType serializationType)
        {
            // Do nothing.
        }

        /// <summary>
        /// How many additional bytes were needed to deserialize the body.
        /// </summary>
        internal virtual int GetDeserSize()
        {
            return 0;
        }

        /// <summary>
        /// Serialize this body.
        /// </summary>
        internal virtual byte[] Serialize()
        {
            // Null signals that this body has nothing to serialize.
            return null;
        }
    }
}

namespace DraleLio.Utils.Networking
{
    /// <summary>
    /// The header's message type for a request; the discovery request is sent as the literal 1.
    /// </summary>
    public enum MessageType
    {
        Request = 1
    }

    /// <summary>
    /// Differs from MessageType.Request, so a listener never takes another listener's answer for a
    /// request.
    /// </summary>
    public enum ServiceDiscoveryMessageType
    {
        DiscoverServiceResponse = 2
    }

    public enum BodyType
    {
        StringUtf8 = 1,
        TelneTec = 2
    }

    /// <summary>
    /// Header byte values.
    /// </summary>
    public enum SerializationType : byte
    {
        Nmf = 1,
        JsonUtf8 = 3,
        StringUtf8 = 4
    }

    /// <summary>
    /// Header byte values.
    /// </summary>
    public enum CompressionType : byte
    {
        None = 0,
        Gzip = 2
    }

    /// <summary>
    /// Header byte values.
    /// </summary>
    public enum EncryptionType : byte
    {
        None = 0,
        Aes = 2
    }

    /// <summary>
    /// Written by name into the metadata on the wire and parsed back by name, so the names are
    /// part of the format.
    /// </summary>
    public enum MetadataValueType
    {
        Unknown = 0,
        String,
        Number,
        UUID,
        Boolean,
        DateTime_Iso8601
    }
}

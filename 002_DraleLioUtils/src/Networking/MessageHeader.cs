/*
 * Builds, copies, writes and parses the binary message header that sits in front of one or more
 * message bodies. Serialize works out the header length, finds or grows a buffer sized for the
 * header plus all bodies (taking large ones from the shared pool), and writes the fields in a
 * fixed order in network byte order. That order is version, header size, key, topic size, topic,
 * message type, metadata compression type, metadata size, and metadata. Body type, the three body
 * type bytes and one 4-byte size per body come last, and only when there are bodies. Reading
 * starts from a byte array or from a stream whose version has already been read. Both paths end in
 * one parser that reads the same order, checks every length, and unzips gzip metadata. It works
 * out how many bodies there are from the bytes left at the end.
 */
namespace DraleLio.Utils.Networking
{
    using System;
    using System.Buffers;
    using System.Linq;
    using System.Threading.Tasks;
    using TypeExtensions;

    internal sealed class MessageHeader
    {
        #region Static Members
        
        /// <summary>
        /// Version given to headers made by the main constructor. Both readers accept only version
        /// 1.
        /// </summary>
        private const int CurrVersion = 1;

        private const string CurrVersionHeaderKey = "#DraleLio!";
        private static readonly byte[] CurrVersionHeaderKeyBytes = "#DraleLio!".GetUtf8Bytes();
        /// <summary>
        /// The key bytes and their count are computed once. The count, 10 bytes for this ASCII
        /// text, is part of every header-size calculation and of the minimum-length checks.
        /// </summary>
        private static readonly int NumCurrVersionHeaderKeyBytes = "#DraleLio!".GetUtf8ByteCount();

        private const string Version1HeaderKey = "#DraleLio!";
        /// <summary>
        /// The parser compares incoming key bytes against this array, one byte at a time.
        /// </summary>
        private static readonly byte[] Version1HeaderKeyBytes = "#DraleLio!".GetUtf8Bytes();
        private static readonly int NumVersion1HeaderKeyBytes = "#DraleLio!".GetUtf8ByteCount();
        
        /// <summary>
        /// Used only by Clone and the parser, which set every property themselves.
        /// </summary>
        private MessageHeader()
        {
        }
        #endregion

        #region Public Constructors

        /// <summary>
        /// TopicSize counts UTF-8 bytes, not characters, because it is written as a byte length in
        /// a 2-byte field. Body settings start as JSON UTF-8, no compression and no encryption.
        /// There are no instance sizes until SetBodyInstancesSizes is called.
        /// </summary>
        internal MessageHeader(
                string topic, 
                short messageType, 
                short bodyType, 
                MetadataCollection metadata)
        {
            HeaderVersion = CurrVersion;
            HeaderKey = CurrVersionHeaderKey;
            TopicSize = (short)topic.GetUtf8ByteCount();
            Topic = topic;
            MessageType = messageType;
            // A null metadata argument becomes an empty collection, so Serialize can read
            // Metadata.WireFormat without a null check.
            Metadata = metadata ?? new MetadataCollection();
            BodyType = bodyType;
            BodySerializationType = (byte)SerializationType.JsonUtf8;
            BodyCompressionType = (byte)CompressionType.None;
            BodyEncryptionType = (byte)EncryptionType.None;
            BodyInstancesSizes = null;
        }

        internal MessageHeader(
                string topic, 
                short messageType, 
                short bodyType) : this(topic, messageType, bodyType, null)
        {
        }

        /// <summary>
        /// Body type 0 matches what the parser reports for a header with no body section.
        /// </summary>
        internal MessageHeader(
                string topic, 
                short messageType, 
                MetadataCollection metadata) : this(topic, messageType, 0, metadata)
        {
        }

        /// <summary>
        /// Adds up the fixed fields, the key, the topic bytes, the metadata wire bytes and 4 bytes
        /// per body. Example: topic "a/b/c" (5 bytes), no metadata wire format and one body gives
        /// 16 + 10 + 5 + 0 + 4 = 35. The result must fit in a short, because Serialize writes it as
        /// the 2-byte header size field.
        /// </summary>
        private short GetHeaderSize(int numBodyInstances, MetadataBytes wireFormat)
        {
            try
            {
                return (short) (
                    GetFixedSize(numBodyInstances > 0)
                    + NumCurrVersionHeaderKeyBytes
                    + TopicSize
                    + (wireFormat?.Size ?? 0)
                    + 4 * numBodyInstances
                    );
            }
            catch (Exception e)
            {
                // Any failure while adding up is rethrown with the body count attached.
                throw new TelneTecMessageException("Problem calculating header size; num body instances = "
                    + numBodyInstances, e);
            }
        }

        /// <summary>
        /// The 11 bytes are version, header size, topic size and message type (2 each), metadata
        /// compression type (1) and metadata size (2), in the order they are written. The body
        /// fields add 5 more only when bodies exist.
        /// </summary>
        private int GetFixedSize(bool hasBody)
        {
            return 2 + 2 + 2 + 2 + 1 + 2 + (hasBody ? GetBodyRelatedBytesSize() : 0);
        }

        private int GetBodyRelatedBytesSize()
        {
            return GetBodyRelatedBytesSizeStatic();
        }

        /// <summary>
        /// Body type (2) plus one byte each for serialization, compression and encryption type. It
        /// is static so the parser can check that all 5 bytes are present before reading them.
        /// </summary>
        private static int GetBodyRelatedBytesSizeStatic()
        {
            return 2 + 1 + 1 + 1;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Keeps HeaderKey in step with the version: version 1 gets the version-1 key, and every
        /// other value gets the current key.
        /// </summary>
        public void SetHeaderVersion(short headerVersion)
        {
            HeaderVersion = headerVersion;

            HeaderKey = HeaderVersion == 1 ? Version1HeaderKey : CurrVersionHeaderKey;
        }

        public void SetBodySerializationType(byte serializationType)
        {
            BodySerializationType = serializationType;
        }

        public void SetBodyCompressionType(byte compressionType)
        {
            BodyCompressionType = compressionType;
        }

        public void SetBodyEncryptionType(byte encryptionType)
        {
            BodyEncryptionType = encryptionType;
        }

        /// <summary>
        /// Serialize writes this array as it is and sizes the buffer from its sum. Its length
        /// should therefore equal the numBodyInstances later passed to Serialize, or the header
        /// size field will not match the bytes written.
        /// </summary>
        public void SetBodyInstancesSizes(int[] bodyInstancesSizes)
        {
            BodyInstancesSizes = bodyInstancesSizes;
        }

        #endregion

        #region Public Properties

        internal short HeaderVersion { get; private set; }

        /// <summary>
        /// Zero on a header made by a constructor. It is set only by Serialize or by parsing.
        /// </summary>
        internal short HeaderSize { get; private set; }

        internal string HeaderKey { get; private set; }

        /// <summary>
        /// Length of the topic in UTF-8 bytes, which the reader uses to find where the topic ends.
        /// </summary>
        internal short TopicSize { get; private set; }

        public string Topic { get; private set; }

        public short MessageType { get; private set; }

        public MetadataCollection Metadata { get; private set; }

        public short BodyType { get; private set; }

        internal byte BodySerializationType { get; set; }

        internal byte BodyCompressionType { get; private set; }

        internal byte BodyEncryptionType { get; private set; }

        public int[] BodyInstancesSizes { get; internal set; }

        internal int TotalBodySize
        {
            get
            {
                try
                {
                    // Enumerable.Sum over ints is checked, so a total above int.MaxValue raises
                    // OverflowException, which is rethrown with every size listed. With no sizes
                    // the total is 0.
                    return BodyInstancesSizes?.Sum() ?? 0;
                }
                catch (Exception e)
                {
                    throw new TelneTecMessageException("Problem calculating total body size from body instances sizes of "
                        + (string.Join(";", BodyInstancesSizes?.Select(bis => bis.ToString()) ?? new string[0])), e);
                }
            }
        }

        #endregion

        #region Cloning and Serializing

        /// <summary>
        /// Keeps the current message type and topic case, and clones the existing metadata.
        /// </summary>
        internal MessageHeader Clone()
        {
            return Clone(MessageType);
        }

        /// <summary>
        /// Copies every field. The metadata comes from Clone() on newMetadata, or else on this
        /// header's metadata, or else is a new empty collection. The size array is copied into a
        /// new array, so changing one header's sizes leaves the other unchanged. HeaderSize is
        /// copied as it is and is worked out again on the next Serialize.
        /// </summary>
        internal MessageHeader Clone(short changedMessageType, bool topicToUpper = false, MetadataCollection newMetadata = null)
        {
            MessageHeader clone = new MessageHeader();
            clone.HeaderVersion = HeaderVersion;
            clone.HeaderSize = HeaderSize;
            clone.HeaderKey = HeaderKey;
            clone.TopicSize = TopicSize;
            clone.Topic = topicToUpper ? Topic?.ToUpper() : Topic;
            // Upper-casing can change the UTF-8 byte count ("ɐ" is 2 bytes, "Ɐ" 3), so it is
            // counted again.
            if (topicToUpper)
                clone.TopicSize = (short)clone.Topic.GetUtf8ByteCount();
            clone.MessageType = changedMessageType;
            clone.Metadata = newMetadata?.Clone() ?? Metadata?.Clone() ?? new MetadataCollection();
            clone.BodyType = BodyType;
            clone.BodySerializationType = BodySerializationType;
            clone.BodyCompressionType = BodyCompressionType;
            clone.BodyEncryptionType = BodyEncryptionType;
            clone.BodyInstancesSizes = BodyInstancesSizes?.Select(s => s).ToArray();
            return clone;
        }

        /// <summary>
        /// Writes only the header, starting at index 0, and returns its length. The buffer is sized
        /// so the caller can write the bodies right after it. buffer is replaced when it is too
        /// small, so the caller must go on using the array passed back through ref. HeaderSize is
        /// updated as a side effect.
        /// </summary>
        internal int Serialize(int numBodyInstances, ref byte[] buffer)
        {
            var metadataWireFormat = Metadata.WireFormat;
            var headerSize = (HeaderSize = GetHeaderSize(numBodyInstances, metadataWireFormat));
            var metadataCompressionType = (byte)(metadataWireFormat?.CompressionType ?? CompressionType.None);
            var metadataSize = metadataWireFormat?.Size ?? 0;
            var metadataBytes = metadataWireFormat?.Bytes;

            // Room needed for the header plus every body.
            var messageSize = headerSize + (BodyInstancesSizes?.Sum() ?? 0);
            var bufferLen = buffer?.Length ?? 0;
            // A buffer already large enough is kept. Only the header bytes at its start are
            // overwritten here.
            if (messageSize > bufferLen)
            {
                // Messages above Message.SendMaxNonPoolSize take their array from the shared pool,
                // which is created on first use. A rented array can be longer than requested, and
                // it is not given back to the pool here.
                if (messageSize > Message.SendMaxNonPoolSize)
                {
                    byte[] poolBuffer = null;
                    if (Message.ArrayPool == null)
                    {
                        Message.SetArrayPool(fromSerialize: true);
                    }

                    try
                    {
                        poolBuffer = Message.ArrayPool.Rent(messageSize);
                        buffer = poolBuffer;
                    }
                    catch (OutOfMemoryException)
                    {
                        if (poolBuffer != null)
                        {
                            try
                            {
                                Message.ArrayPool.Return(poolBuffer);
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                        // If renting fails with OutOfMemoryException, the code falls back to a
                        // plain array of exactly messageSize bytes.
                        buffer = new byte[messageSize];
                    }
                }
                else
                {

                    // Smaller messages get a new array with 30% extra room, capped at the pool
                    // threshold. Example: 1000 bytes gives 1300 when the cap is higher.
                    // messageSize does not exceed the cap on this path, so the array is never
                    // shorter than messageSize. A later message up to 30% larger fits if the
                    // caller passes the same buffer back.
                    buffer = new byte[Math.Min((int) (messageSize * 1.3), Message.SendMaxNonPoolSize)];
                }
            }

            // Current Version Header Serialization:
            int currIndex = 0;
            // The field order here must match GetFromVersion1RemainingBytes. Integers are written
            // most significant byte first.
            CopyAndAdvance(HeaderVersion, buffer, ref currIndex); // 0
            // The size is written before the fields it counts. GetHeaderSize must therefore count
            // exactly the bytes written below.
            CopyAndAdvance(headerSize, buffer, ref currIndex);
            CopyAndAdvance(HeaderKey, buffer, ref currIndex);
            CopyAndAdvance(TopicSize, buffer, ref currIndex);
            CopyAndAdvance(Topic, buffer, ref currIndex);
            CopyAndAdvance(MessageType, buffer, ref currIndex);
            // The reader unzips the metadata when this byte equals Gzip.
            CopyAndAdvance(metadataCompressionType, buffer, ref currIndex);
            CopyAndAdvance(metadataSize, buffer, ref currIndex);
            CopyAndAdvance(metadataBytes, buffer, ref currIndex);
            // Body fields are written only when GetHeaderSize made room for them, that is when
            // numBodyInstances is above zero. Otherwise the header ends after the metadata, and
            // the reader finds no body section.
            if (currIndex < headerSize)
            {
                CopyAndAdvance(BodyType, buffer, ref currIndex);
                CopyAndAdvance(BodySerializationType, buffer, ref currIndex);
                CopyAndAdvance(BodyCompressionType, buffer, ref currIndex);
                CopyAndAdvance(BodyEncryptionType, buffer, ref currIndex);
                CopyAndAdvance(BodyInstancesSizes, buffer, ref currIndex);
            }

            // The caller writes body bytes starting at this offset.
            return headerSize;
        }

        /// <summary>
        /// Writes the UTF-8 bytes with no length prefix. The size field written just before the
        /// string is what lets the reader find its end.
        /// </summary>
        private void CopyAndAdvance(string val, byte[] buffer, ref int currIndex)
        {
			// Val should never be null.
            if (val == null)
            {
                return;
            }
            CopyAndAdvance(val.GetUtf8Bytes(), buffer, ref currIndex);
        }

        private void CopyAndAdvance(byte val, byte[] buffer, ref int currIndex)
        {
            buffer[currIndex] = val;
            currIndex += 1;
        }

        /// <summary>
        /// Two bytes, most significant first.
        /// </summary>
        private void CopyAndAdvance(short val, byte[] buffer, ref int currIndex)
        {
            CopyAndAdvance(val.GetNetworkOrderBytes(), buffer, ref currIndex);
        }

        private void CopyAndAdvance(int val, byte[] buffer, ref int currIndex)
        {
            CopyAndAdvance(val.GetNetworkOrderBytes(), buffer, ref currIndex);
        }

        private void CopyAndAdvance(long val, byte[] buffer, ref int currIndex)
        {
            CopyAndAdvance(val.GetNetworkOrderBytes(), buffer, ref currIndex);
        }

        private void CopyAndAdvance(DateTime val, byte[] buffer, ref int currIndex)
        {
            CopyAndAdvance(val.ToUnixTimeInMillis().GetNetworkOrderBytes(), buffer, ref currIndex);
        }

        /// <summary>
        /// Copies the whole array at currIndex. CopyTo throws ArgumentException if the array does
        /// not fit in the rest of the buffer.
        /// </summary>
        private void CopyAndAdvance(byte[] bytes, byte[] buffer, ref int currIndex)
        {
			// Bytes should not be null.
            if (bytes == null)
            {
                return;
            }
            bytes.CopyTo(buffer, currIndex);
            currIndex += bytes.Length;
        }

        /// <summary>
        /// Each size takes 4 bytes, matching the 4 * numBodyInstances term in GetHeaderSize.
        /// </summary>
        private void CopyAndAdvance(int[] ints, byte[] buffer, ref int currIndex)
        {
			// Ints should not be null.
            if (ints == null)
            {
                return;
            }
            foreach (int n in ints)
            {
                CopyAndAdvance(n, buffer, ref currIndex);
            }
        }

        #endregion

        #region Deserializing From Wire

        /// <summary>
        /// Expects the buffer to start at the version field. Only version 1 is accepted, and any
        /// other value throws. The parser reads no further than the header size stored at offset 2.
        /// </summary>
        public static MessageHeader GetHeaderFromByteArray(byte[] bytes)
        {
            short version = bytes.GetInt16NetworkToHost(0);
            switch (version)
            {
                case 1:
                    return GetFromVersion1Header(bytes);
                    
                default:
                    throw new TelneTecMessageException(
                        "Message header version {0} not supported".Fmt(version));
            }
        }

        private static MessageHeader GetFromVersion1Header(byte[] bytes)
        {
            // start with 2 skipping version at index 0
            short headerSize;
            try
            {
                headerSize = bytes.GetInt16NetworkToHost(2);
            }
            catch (Exception e)
            {
                throw new TelneTecMessageException("Problem getting header size from bytes", e);
            }
            // Reads start at offset 4, after the version and size fields; the header ends at
            // headerSize, and any bytes after it are bodies.
            return GetFromVersion1RemainingBytes(1, headerSize, bytes, headerSize, 4);
        }

        /// <summary>
        /// The caller has already read the 2-byte version from the stream and passes it in, so the
        /// stream is now at the header size field.
        /// </summary>
        internal static async Task<MessageHeader> GetHeaderFromNetworkStreamAsync(int version, UpStream stream)
        {
            switch (version)
            {
                case 1:
                    return await GetFromVersion1HeaderAsync(stream).ConfigureAwait(false);

                default:
                    throw new TelneTecMessageException(
                        "Message header version {0} not supported".Fmt(version));
            }
        }

        private static async Task<MessageHeader> GetFromVersion1HeaderAsync(UpStream stream)
        {
            short headerSize;
            // Remember, already read version.
            try
            {
                headerSize = await stream.GetInt16Async().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (stream == null && e != null && e.Message.ToLower().Contains("object"))
                {
                    // Add note about null stream in case exception doesn't make that obvious.
                    e = new Exception("Problem reading header size: stream is null");
                }
                throw new TelneTecMessageException("Problem reading header size from network stream", e);
            }

            // subtract 2 for version header and 2 for header size already read off the stream.
            int numRemainingBytes = headerSize - 2 - 2;
            // The remaining bytes must hold at least the key (10 bytes), topic size (2), message
            // type (2), metadata compression type (1) and metadata size (2). That is 17 bytes, so
            // any headerSize below 21 is rejected before more is read. A negative size read from
            // the stream is rejected here too.
            if (numRemainingBytes < NumVersion1HeaderKeyBytes + 2 + 2 + 1 + 2)
            {
                throw new TelneTecMessageException(
                    "Message header size {0} is too small for header version 1".Fmt(headerSize));
            }

            // Now get the rest of the header from the stream.
            byte[] remainingBytesBuffer = null;
            try
            {
                // Reads exactly the rest of the header. Only arrays longer than
                // UpStream.MaxSmallBufferBytes are given back to Message.ArrayPool in this method.
                remainingBytesBuffer = await stream.GetReusedBufferBytesAsync(numRemainingBytes).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (remainingBytesBuffer != null && numRemainingBytes > UpStream.MaxSmallBufferBytes)
                {
                    try
                    {
                        Message.ArrayPool?.Return(remainingBytesBuffer);
                    }
                    catch
                    {
                        //ignored
                    }
                }
                throw new TelneTecMessageException(
                    "Problem getting remaining header bytes from network stream; header size = {0}; num remaining bytes = {1}"
                    .Fmt(headerSize, numRemainingBytes), e);
            }

            try
            {
                // Offsets in this buffer start at 0, just past the size field. The length passed
                // is the computed remainder, not the array length, so only that many bytes are
                // parsed even if the array is longer.
                return GetFromVersion1RemainingBytes(1, headerSize, remainingBytesBuffer, numRemainingBytes, 0);
            }
            finally
            {
                // Gives large buffers back to the pool whether parsing succeeds or throws. Buffers
                // at or below MaxSmallBufferBytes are left alone.
                if (remainingBytesBuffer != null && numRemainingBytes > UpStream.MaxSmallBufferBytes)
                {
                    try
                    {
                        Message.ArrayPool?.Return(remainingBytesBuffer);
                    }
                    catch
                    {
                        //ignored
                    }
                }
            }
        }

        /// <summary>
        /// Parses from currIndex up to remainingBytesLen in the order Serialize writes. Each field
        /// has its own try/catch that rethrows a TelneTecMessageException holding every field read
        /// so far and the raw bytes decoded as UTF-8, so the error shows which field failed.
        /// </summary>
        private static MessageHeader GetFromVersion1RemainingBytes(
            short version, 
            short headerSize, 
            byte[] remainingBytesBuffer,
            int remainingBytesLen,
            int currIndex)
        {
            string message;
            // Before any indexing, rejects a null buffer, a length outside the array, or fewer
            // than 17 bytes (10-byte key + 2 + 2 + 1 + 2) after currIndex.
            if (remainingBytesBuffer == null
                || remainingBytesLen < 0
                || remainingBytesLen > remainingBytesBuffer.Length
                || remainingBytesLen - currIndex < NumVersion1HeaderKeyBytes + 2 + 2 + 1 + 2)
            {
                throw new TelneTecMessageException(
                    "Message header size {0} is too small for header version {1}".Fmt(headerSize, version));
            }
            bool headersMatch = true;
            // Compares the key one byte at a time and stops at the first byte that differs. On a
            // mismatch, the bytes found are decoded as text for the error.
            for (int i = currIndex; i < currIndex + NumVersion1HeaderKeyBytes; i++)
            {
                if (remainingBytesBuffer[i] != Version1HeaderKeyBytes[i - currIndex])
                {
                    headersMatch = false;
                    break;
                }
            }
            if (!headersMatch)
            {
                var foundHeaderKey = remainingBytesBuffer.GetUtf8String(currIndex, NumVersion1HeaderKeyBytes);
                var foundHeaderKeyPos = currIndex + 2 + 2; // version number + message header size
                try
                {
                    message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                }
                catch
                {
                    message = null;
                }
                throw new TelneTecMessageException(
                    "Message header key for header version {0} is incorrect at position {1}; expected {2} but received {3}; header size = {4}; header bytes (after first four) = {5}"
                    .Fmt(version, foundHeaderKeyPos, Version1HeaderKey, foundHeaderKey, headerSize, message));
            }
            currIndex += NumVersion1HeaderKeyBytes;

            short topicSize;
            try
            {
                // A 2-byte, most-significant-first length in bytes, matching the topic size
                // Serialize writes.
                topicSize = remainingBytesBuffer.GetInt16NetworkToHost(currIndex);
            }
            catch (Exception e)
            {
                var topicSizePos = currIndex + 2 + 2; // version number + message header size
                try
                {
                    message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                }
                catch
                {
                    message = null;
                }
                throw new TelneTecMessageException(
                    "Problem getting topic size from message header at position {0}; header size = {1}; header bytes (after first four) = {2}"
                        .Fmt(topicSizePos, headerSize, message), e);
            }
            currIndex += 2;
            string topic;
            try
            {
                // The topic length must not be negative and must fit in what is left. Example:
                // with 20 bytes left after the size field, a topicSize of 25 is rejected before
                // decoding.
                if (topicSize < 0 || topicSize > remainingBytesLen - currIndex)
                {
                    throw new ArgumentOutOfRangeException(nameof(topicSize),
                        "Topic size {0} does not fit in header".Fmt(topicSize));
                }
                topic = remainingBytesBuffer.GetUtf8String(currIndex, topicSize);
            }
            catch (Exception e)
            {
                var topicPos = currIndex + 2 + 2; // version number + message header size
                try
                {
                    message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                }
                catch
                {
                    message = null;
                }
                throw new TelneTecMessageException(
                    "Problem getting topic from message header at position {0}; header size = {1}; topic size = {2}; header bytes (after first four) = {3}"
                        .Fmt(topicPos, headerSize, topicSize, message), e);
            }
            // Moves on by the byte count, not the decoded string's length, because UTF-8
            // characters can take more than one byte.
            currIndex += topicSize;

            short messageType;
            try
            {
                messageType = remainingBytesBuffer.GetInt16NetworkToHost(currIndex);
            }
            catch (Exception e)
            {
                var messageTypePos = currIndex + 2 + 2; // version number + message header size
                try
                {
                    message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                }
                catch
                {
                    message = null;
                }
                throw new TelneTecMessageException(
                    "Problem getting message type from message header at position {0}; header size = {1}; topic = {2}; header bytes (after first four) = {3}"
                        .Fmt(messageTypePos, headerSize, topic, message), e);
            }
            currIndex += 2;

            byte metadataCompressionType;
            try
            {
                // A single byte. Reading past the end of the array is caught and rethrown with the
                // fields read so far.
                metadataCompressionType = remainingBytesBuffer[currIndex];
            }
            catch (Exception e)
            {
                var metadataCompressTypePos = currIndex + 2 + 2; // version number + message header size
                try
                {
                    message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                }
                catch
                {
                    message = null;
                }
                throw new TelneTecMessageException(
                    "Problem getting metadata compression type at position {0}; header size = {1}; topic = {2}; message type = {3}; header bytes (after first four) = {4}"
                        .Fmt(metadataCompressTypePos, headerSize, topic, messageType, message), e);
            }
            currIndex += 1;

            short metadataSize;
            short origMetadataSize;
            try
            {
                metadataSize = remainingBytesBuffer.GetInt16NetworkToHost(currIndex);
                origMetadataSize = metadataSize;
                // The metadata must fit after its own 2-byte size field. origMetadataSize keeps
                // the size from the wire for error messages, because unzipping replaces
                // metadataSize.
                if (metadataSize < 0 || metadataSize > remainingBytesLen - currIndex - 2)
                {
                    throw new ArgumentOutOfRangeException(nameof(metadataSize),
                        "Metadata size {0} does not fit in header".Fmt(metadataSize));
                }
            }
            catch (Exception e)
            {
                var metadataSizePos = currIndex + 2 + 2; // version number + message header size
                try
                {
                    message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                }
                catch
                {
                    message = null;
                }
                throw new TelneTecMessageException(
                    "Problem getting metadata size at position {0}; header size = {1}; topic = {2}; message type = {3}; metadata compression type = {4}; header bytes (after first four) = {5}"
                        .Fmt(metadataSizePos, headerSize, topic, messageType, metadataCompressionType, message), e);
            }
            currIndex += 2;
            
            byte[] metadataBytes = null;
            // Start of the metadata bytes. It is kept because currIndex moves past them before the
            // collection is built.
            var metadataCurrIndex = currIndex;
            // Gzip metadata is unzipped into metadataBytes. currIndex still moves on by the
            // compressed size as it appears in the buffer, metadataSize becomes the unzipped
            // length, and the local compression type is reset to None.
            if (metadataCompressionType == (byte)CompressionType.Gzip)
            {
                try
                {
                    metadataBytes = remainingBytesBuffer.Gunzip(true, metadataSize, currIndex);
                }
                catch (Exception e)
                {
                    // From here on, every error path hands metadataBytes to ReturnToPool before
                    // throwing.
                    if (metadataBytes != null)
                    {
                        metadataBytes.ReturnToPool();
                    }
                    try
                    {
                        message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                    }
                    catch
                    {
                        message = null;
                    }
                    throw new TelneTecMessageException(
                        "Problem unzipping metadata bytes; header size = {0}; topic = {1}; message type = {2}; metadata compression type = {3}; metadata size = {4}; header bytes (after first four) = {5}"
                        .Fmt(headerSize, topic, messageType, metadataCompressionType, metadataSize, message), e);
                }
                currIndex += metadataSize;
                try
                {
                    metadataSize = (short)metadataBytes.Length;
                }
                catch (Exception e)
                {
                    if (metadataBytes != null)
                    {
                        metadataBytes.ReturnToPool();
                    }
                    try
                    {
                        message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                    }
                    catch
                    {
                        message = null;
                    }
                    throw new TelneTecMessageException(
                        "Problem resetting metadata size; header size = {0}; topic = {1}; message type = {2}; metadata compression type = {3}; metadata size = {4}; unzipped metadata size = {5}; header bytes (after first four) = {6}"
                        .Fmt(headerSize, topic, messageType, metadataCompressionType, origMetadataSize, metadataBytes.Length, message), e);
                }
                metadataCompressionType = (byte)CompressionType.None;
            }
            else
            {
                // Uncompressed metadata stays where it is and is read later through a span
                // starting at metadataCurrIndex.
                currIndex += metadataSize;
            }

            short bodyType = 0;
            byte serializationType = 0;
            byte compressionType = 0;
            byte encryptionType = 0;     
            int[] bodyInstancesSizes = null;
            // Bytes left after the metadata mean a body section follows. If none are left, the
            // header was written with no bodies: body type and the type bytes stay 0 and the sizes
            // stay null.
            if (currIndex < remainingBytesLen)
            {
                try
                {
                    // Requires all 5 body-field bytes first, so the single-byte reads that follow
                    // stay inside the header.
                    if (remainingBytesLen - currIndex < GetBodyRelatedBytesSizeStatic())
                    {
                        throw new ArgumentOutOfRangeException(nameof(remainingBytesLen),
                            "Body related fields do not fit in header");
                    }
                    bodyType = remainingBytesBuffer.GetInt16NetworkToHost(currIndex);
                }
                catch (Exception e)
                {
                    if (metadataBytes != null)
                    {
                        metadataBytes.ReturnToPool();
                    }
                    var bodyTypePos = currIndex + 2 + 2; // version number + message header size
                    try
                    {
                        message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                    }
                    catch
                    {
                        message = null;
                    }
                    throw new TelneTecMessageException(
                        "Problem getting body type at position {0}; header size = {1}; topic = {2}; message type = {3}; metadata compression type = {4}; metadata size = {5}; orig metadata size = {6}; header bytes (after first four) = {7}"
                            .Fmt(bodyTypePos, headerSize, topic, messageType, metadataCompressionType, metadataSize, origMetadataSize, message), e);
                }
                // Body type is followed by the serialization, compression and encryption type
                // bytes, one byte each.
                currIndex += 2;

                try
                {
                    serializationType = remainingBytesBuffer[currIndex];
                }
                catch (Exception e)
                {
                    if (metadataBytes != null)
                    {
                        metadataBytes.ReturnToPool();
                    }
                    var serializationTypePos = currIndex + 2 + 2; // version number + message header size
                    try
                    {
                        message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                    }
                    catch
                    {
                        message = null;
                    }
                    throw new TelneTecMessageException(
                        "Problem getting body serialization type at position {0}; header size = {1}; topic = {2}; message type = {3}; metadata compression type = {4}; metadata size = {5}; orig metadata size = {6}; body type = {7}; header bytes (after first four) = {8}"
                            .Fmt(serializationTypePos, headerSize, topic, messageType, metadataCompressionType, metadataSize, origMetadataSize, bodyType, message), e);
                }
                currIndex += 1;

                try
                {
                    compressionType = remainingBytesBuffer[currIndex];
                }
                catch (Exception e)
                {
                    if (metadataBytes != null)
                    {
                        metadataBytes.ReturnToPool();
                    }
                    var compressionTypePos = currIndex + 2 + 2; // version number + message header size
                    try
                    {
                        message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                    }
                    catch
                    {
                        message = null;
                    }
                    throw new TelneTecMessageException(
                        "Problem getting body serialization type at position {0}; header size = {1}; topic = {2}; message type = {3}; metadata compression type = {4}; metadata size = {5}; orig metadata size = {6}; body type = {7}; body serialization type = {8}; header bytes (after first four) = {9}"
                            .Fmt(compressionTypePos, headerSize, topic, messageType, metadataCompressionType, metadataSize, origMetadataSize, bodyType, serializationType, message), e);
                }
                currIndex += 1;

                try
                {
                    encryptionType = remainingBytesBuffer[currIndex];
                }
                catch (Exception e)
                {
                    if (metadataBytes != null)
                    {
                        metadataBytes.ReturnToPool();
                    }
                    var encryptionTypePos = currIndex + 2 + 2; // version number + message header size
                    try
                    {
                        message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                    }
                    catch
                    {
                        message = null;
                    }
                    throw new TelneTecMessageException(
                        "Problem getting body encryption type at position {0}; header size = {1}; topic = {2}; message type = {3}; metadata compression type = {4}; metadata size = {5}; orig metadata size = {6}; body type = {7}; body serialization type = {8}; body compression type = {9}; header bytes (after first four) = {10}"
                            .Fmt(encryptionTypePos, headerSize, topic, messageType, metadataCompressionType, metadataSize, origMetadataSize, bodyType, serializationType, compressionType, message), e);
                }
                currIndex += 1;

                // The number of bodies is not stored; it is worked out from the bytes left, 4 per
                // size, and a remainder under 4 is ignored. Example: 9 bytes left give 2 bodies
                // and 1 unused byte; 0 to 3 bytes leave the sizes null.
                var numInstances = (remainingBytesLen - currIndex) / 4;
                bodyInstancesSizes = null;
                if (numInstances > 0)
                {
                    // Added up as a long, so an int total that is too large is caught before it
                    // can wrap. Example: sizes 2,000,000,000 and 200,000,000 total 2,200,000,000,
                    // which is above int.MaxValue (2,147,483,647), so parsing fails at instance
                    // #1.
                    long totalSize = 0;
                    bodyInstancesSizes = new int[numInstances];
                    for (int i = 0; i < numInstances; i++)
                    {
                        try
                        {
                            var instanceSize = remainingBytesBuffer.GetInt32NetworkToHost(currIndex);
                            bodyInstancesSizes[i] = instanceSize;
                            // Negative sizes are rejected.
                            if (instanceSize < 0)
                            {
                                throw new Exception(("Negative body size of {0} seen in header for body "
                                    + " instance {1}; topic = {2}").Fmt(instanceSize, i, topic));
                            }
                            
                            totalSize += instanceSize;
                            if (totalSize > int.MaxValue)
                            {
                                throw new Exception(
                                    "Sum of body sizes in header exceeds max allowed size; topic = {0}; total size = {1}; last size = {2} at body instance #{3}"
                                    .Fmt(topic, totalSize, instanceSize, i));
                            }

                        }
                        catch (Exception e)
                        {
                            if (metadataBytes != null)
                            {
                                metadataBytes.ReturnToPool();
                            }
                            // Lists only the sizes already accepted, those at indices below i.
                            string prevSizesMessage = i == 0
                                ? string.Empty : string.Join(";", bodyInstancesSizes.Take(i).Select(b => b.ToString()));
                            var bodyInstancesSizesPos = currIndex + 2 + 2; // version number + message header size
                            try
                            {
                                message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                            }
                            catch
                            {
                                message = null;
                            }
                            throw new TelneTecMessageException(
                                "Problem getting size for body instance #{0} at position {1}; header size = {2}; topic = {3}; message type = {4}; metadata compression type = {5}; metadata size = {6}; orig metadata size = {7}; body type = {8}; body serialization type = {9}; body compression type = {10}; body instance sizes = {11}; header bytes (after first four) = {12}"
                                .Fmt(i, bodyInstancesSizesPos, headerSize, topic, messageType, metadataCompressionType, metadataSize, origMetadataSize, bodyType, serializationType, compressionType, prevSizesMessage, message), e);
                        }
                        // Each size takes 4 bytes, matching what Serialize writes.
                        currIndex += 4;
                    }
                }
            }

            MetadataCollection metadataCollection;
            try
            {
                // Metadata shorter than MetadataCollection.MinArrayStringSize gives an empty
                // collection. Otherwise it is parsed from the unzipped array, or from a span over
                // the header buffer when it was not compressed.
                metadataCollection = metadataSize >= MetadataCollection.MinArrayStringSize
                    ? new MetadataCollection(metadataBytes ?? new ReadOnlySpan<byte>(remainingBytesBuffer, metadataCurrIndex, metadataSize))
                    : new MetadataCollection();
            }
            catch (Exception e)
            {
                // For debugging only
                try
                {
                    message = remainingBytesBuffer.GetUtf8String(0, remainingBytesLen);
                }
                catch
                {
                    message = null;
                }

                string metadataString = null;
                
                // For the error message only: uncompressed metadata is copied out of the buffer so
                // it can be shown as text.
                if (metadataBytes == null)
                {
                    try
                    {
                        metadataBytes = new ReadOnlySpan<byte>(remainingBytesBuffer, metadataCurrIndex, metadataSize).ToArray();
                    }
                    catch
                    {
                        // ignored
                    }
                }

                try
                {
                    metadataString = metadataBytes.GetUtf8String();
                }
                catch
                {
                    // ignored
                }
                
                throw new TelneTecMessageException(
                    "Problem deserializing metadata collection; topic = {0}; metadata string = {1}; header bytes (after first four) = {2}"
                    .Fmt(topic, metadataString, message), e);
            }
            finally
            {
                // Runs whether or not the collection was built, so metadataBytes is always handed
                // to ReturnToPool once that attempt is over.
                if (metadataBytes != null)
                {
                    metadataBytes.ReturnToPool();
                }
            }

            // HeaderKey is the version-1 key because the incoming bytes were just matched against
            // it. HeaderSize keeps the value read from the wire.
            var header = new MessageHeader()
            {
                HeaderVersion = version,
                HeaderSize = headerSize,
                HeaderKey = Version1HeaderKey,
                TopicSize = topicSize,
                Topic = topic,
                MessageType = messageType,
                Metadata = metadataCollection,
                BodyType = bodyType,
                BodySerializationType = serializationType,
                BodyCompressionType = compressionType,
                BodyEncryptionType = encryptionType,
                BodyInstancesSizes = bodyInstancesSizes
            };
            
            return header;
        }

		#endregion
    }
}

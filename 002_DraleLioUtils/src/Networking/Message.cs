/*
 * Holds a message header plus its body instances in one of two forms, serialized byte arrays or
 * deserialized MessageBody objects, and converts between them lazily under a per-instance lock.
 * Factory methods build messages from bodies, from another message, from MessageProperties or from
 * received bytes; for listed message types the span overload can copy large bodies into a shared
 * ArrayPool, after which SetPoolArrayThresh, RegisterNewRef and RegisterRefRelease count
 * references and hand the rented arrays back when the count reaches zero. Deserialize undoes gzip
 * and encryption as the header flags say and tries other decode orders when that fails. Serialize
 * does the reverse, and GetAllBytesForSerialized copies the header and body bytes into one send
 * buffer.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DraleLio.Utils.TypeExtensions;
using DraleLio.Utils.Cryptography;
using DraleLio.Utils.Networking.MessageBodyTypes;
namespace DraleLio.Utils.Networking
{
    /// <summary>
    /// Represents a message used in the DraleLio environment.
    /// </summary>
    public class Message : IMessage
    {
        /// <summary>
        /// These three constants are read only by Dft, which composes its string from them.
        /// </summary>
        private const string VersionId = "pTi";
        private const string Ind = "U#";
        private const string EncVals = "chalk";

        internal const int NumHeaderVersionBytes = 2;
        /// <summary>
        /// Serialize gzips every body as soon as any single serialized body reaches this many
        /// bytes; with sizes 100 and 900, both bodies get gzipped and the header is flagged Gzip.
        /// </summary>
        private const int MinZipBytes = 800;
        /// <summary>
        /// Counts live references to pooled body arrays: SetPoolArrayThresh and RegisterNewRef
        /// increment it, RegisterRefRelease decrements it, and the rented arrays go back to the
        /// pool when it reaches exactly 0.
        /// </summary>
        private int _registeredUseCounter;
        /// <summary>
        /// Passed to ArrayPool&lt;byte&gt;.Create as the largest array length the shared pool
        /// keeps; larger requests are allocated fresh by the pool and are not retained on return.
        /// </summary>
        private const int MaxArraySize = 8388608; // (2 ^ 23)
        /// <summary>
        /// Send buffers larger than this come from the shared pool; GetAllBytesForSerialized treats
        /// any existing buffer above this size as rented and returns it before replacing it.
        /// </summary>
        public const int SendMaxNonPoolSize = 65535; // (2 ^ 16) - 1
        /// <summary>
        /// Any pool threshold below this turns pooling off for a message, so the default threshold
        /// of 0 means its body arrays are plain managed copies.
        /// </summary>
        public const int MinPoolArrayThresh = 1000;
        /// <summary>
        /// Body instances of at least this many bytes are taken to live in rented arrays; 0 when
        /// the message holds nothing from the pool.
        /// </summary>
        private int _poolArrayThresh;
        /// <summary>
        /// Set once the reference count drops to zero or below; after that, Clone produces a
        /// message without serialized bodies, and RegisterNewRef refuses new references.
        /// </summary>
        private bool _refReleased;
        /// <summary>
        /// Created on the first Serialize and reset after each one, so every measurement covers a
        /// single call.
        /// </summary>
        private Stopwatch _sw;

        /// <summary>
        /// Elapsed milliseconds of the last body serialization; Deserialize sets it back to 0.
        /// </summary>
        public long MillisToSerialize;
        /// <summary>
        /// When set, Serialize(bool, ref byte[]) copies already serialized bytes without taking the
        /// lock, provided no deserialized bodies exist.
        /// </summary>
        public static bool NonDeserApp;

        /// <summary>
        /// One encryptor is shared by every message; Deserialize and Serialize pass it the topic,
        /// or Dft when the topic is null.
        /// </summary>
        private readonly static BytesEncryptor _encryptor = new BytesEncryptor();
        /// <summary>
        /// Cached so Deserialize can compare typeof(T) against TelneTecBody on each instance.
        /// </summary>
        private readonly static Type _telnetecbodyType = typeof(TelneTecBody);
        /// <summary>
        /// CreateMessage&lt;T&gt; drops the bodies of any message created with this message type.
        /// </summary>
        private readonly static short _deleteVal = 160;
        /// <summary>
        /// Guards Filter and every switch between the serialized and deserialized forms, so two
        /// threads never convert the same message at once.
        /// </summary>
        private readonly object _serDeserLockObj = new object();

        /// <summary>
        /// Deserialize sets this to null after building the bodies, and Serialize fills it; the two
        /// forms are swapped rather than kept side by side.
        /// </summary>
        protected byte[][] SerializedMessageBodyInstances;
        protected MessageBody[] DeserializedMessageBodyInstances;

        /// <summary>
        /// Rebuilt on every access from the private constants and passed to the encryptor in place
        /// of a null Topic.
        /// </summary>
        private static string Dft => new string(Ind.ToCharArray().Reverse().ToArray()) + VersionId +
                                     EncVals[0] + EncVals[4] + "!";
        /// <summary>
        /// Serializes the first creation of the shared pool in SetArrayPool.
        /// </summary>
        private readonly static object _arrayPoolLockObj = new object();
        /// <summary>
        /// The shared pool, created lazily by SetArrayPool; received body copies and oversized send
        /// buffers are rented from it.
        /// </summary>
        public static ArrayPool<byte> ArrayPool { get; private set; }
        /// <summary>
        /// True only after a SetArrayPool call without fromSerialize; while false, RegisterNewRef
        /// always succeeds and RegisterRefRelease does nothing.
        /// </summary>
        public static bool ArrayPoolForReceivingSet { get; private set; }
        /// <summary>
        /// Only ContainsKey is used on this table, so received bodies of these message types may be
        /// pooled and the bool values play no part here.
        /// </summary>
        private readonly static Dictionary<short, bool> _arrayPoolMessageTypes = new Dictionary<short, bool>()
        {
            { 170, false },
            { 220, false },
            { 10051, false },
            { 10151, false },
            { 10021, false },
            { 10121, false },
            { 10061, false }
        };

        /// <summary>
        /// Protected, so instances come from the static CreateMessage and
        /// ReconstructSerializedMessage factories or from subclasses.
        /// </summary>
        protected Message()
        {
        }

        /// <summary>
        /// The array is stored as given, not copied, so Filter and the caller see each other's
        /// changes to its slots.
        /// </summary>
        public static IMessage CreateMessage<T>(
            string topic, short messageType, T[] bodyInstances,
            MetadataCollection metadata = null) where T : MessageBody, new()
        {
            // The body type comes from the first instance; when the array is null, empty or starts
            // with a null entry, a fresh T supplies it instead.
            var bodyType = bodyInstances?.FirstOrDefault()?.GetBodyType() ?? new T().GetBodyType();
            return new Message
            {
                Header = new MessageHeader(topic, messageType, bodyType, metadata),
                DeserializedMessageBodyInstances = messageType == _deleteVal ? null : bodyInstances
            };
        }
        /// <summary>
        /// Wraps the single body in a one-element array, so NumBodyInstances reports 1.
        /// </summary>
        public static IMessage CreateMessage<T>(
            string topic, short messageType, T body, MetadataCollection metadata = null) where T : MessageBody, new() =>
            CreateMessage(topic, messageType, new[] {body}, metadata);
        /// <summary>
        /// A header-only message: no body arrays are set, so NumBodyInstances returns 0 and
        /// BodySize returns 0.
        /// </summary>
        public static IMessage CreateMessage(string topic, short messageType, MetadataCollection metadata = null) =>
            new Message {Header = new MessageHeader(topic, messageType, metadata)};

        /// <summary>
        /// Calls GetBody&lt;T&gt; on the source for each slot, which makes the source deserialize
        /// itself and may release its pooled arrays; slots that are not a T end up null.
        /// </summary>
        public static IMessage CreateMessage<T>(IMessage message) where T : MessageBody, new() =>
            new Message
            {
                Header = new MessageHeader(message.Topic, message.MessageType, message.BodyType, message.Metadata),
                DeserializedMessageBodyInstances = GetDeserializedBodyInstances<T>(message)
            };

        public static IMessage CreateMessage(MessageProperties messageProperties)
        {
            // The metadata travels as a string; its UTF-8 bytes are parsed back into entries.
            var metadataCollection = new MetadataCollection();
            metadataCollection.SetEntriesFromArraysString(
                messageProperties.Metadata.GetUtf8Bytes());
            var header = new MessageHeader(messageProperties.Topic, messageProperties.MessageType,
                messageProperties.BodyType, metadataCollection);
            // The wire flags are copied onto the header so a later Deserialize knows which
            // decryption and decompression steps to undo.
            header.SetHeaderVersion(messageProperties.HeaderVersion);
            header.SetBodySerializationType(messageProperties.BodySerializationType);
            header.SetBodyCompressionType(messageProperties.BodyCompressionType);
            header.SetBodyEncryptionType(messageProperties.BodyEncryptionType);
            // When the sizes are absent, ReconstructSerializedMessage derives them from the array
            // lengths instead.
            if (messageProperties.BodyInstanceSizes != null)
                header.SetBodyInstancesSizes(messageProperties.BodyInstanceSizes);
            return ReconstructSerializedMessage(header, messageProperties.BodyInstancesBytes);
        }

        /// <summary>
        /// The first GetBody&lt;T&gt; call deserializes the whole source message, and later calls
        /// just read the slots it already built.
        /// </summary>
        private static MessageBody[] GetDeserializedBodyInstances<T>(IMessage message) where T : MessageBody, new()
        {
            var numInstances = message.NumBodyInstances();
            var deserializedMessageBodyInstances = new MessageBody[numInstances];
            for (var i = 0; i < numInstances; i++)
                deserializedMessageBodyInstances[i] = message.GetBody<T>(i);

            return deserializedMessageBodyInstances;
        }

        /// <summary>
        /// Keeps the given arrays as they are; missing sizes become each array's length, with null
        /// arrays counting as 0 and a null array set giving null sizes.
        /// </summary>
        internal static IMessage ReconstructSerializedMessage(MessageHeader header,
            byte[][] bodyInstancesBytes)
        {
            if (header.BodyInstancesSizes == null)
                header.SetBodyInstancesSizes(bodyInstancesBytes?
                    .Select(bib => bib?.Length ?? 0).ToArray());
            return new Message {Header = header, SerializedMessageBodyInstances = bodyInstancesBytes};
        }

        /// <summary>
        /// Splits one contiguous body buffer into per-instance arrays, using the header sizes in
        /// order: sizes [3,5] over 10 bytes yield slices [0,3) and [3,8), and the trailing 2 bytes
        /// are ignored.
        /// </summary>
        internal static IMessage ReconstructSerializedMessage(MessageHeader header, ReadOnlySpan<byte> totalBodyBytes,
            int poolArrayThresh = 0)
        {
            var bodyInstancesSizes = header?.BodyInstancesSizes;
            var bodyInstancesSizesLength = bodyInstancesSizes?.Length ?? 0;
            // Without sizes there is no way to split the buffer, so the message carries only the
            // header.
            if (bodyInstancesSizesLength == 0 || totalBodyBytes == null)
                return new Message {Header = header};

            // Summed as long so that very large sizes cannot wrap around before the comparison
            // below; two sizes of int.MaxValue still exceed any real buffer length.
            long totalBodyInstancesSize = 0;
            for (int i = 0; i < bodyInstancesSizesLength; i++)
            {
                if (bodyInstancesSizes[i] < 0)
                    throw new ArgumentOutOfRangeException(nameof(header),
                        "Body instance size #" + i + " is negative.");
                totalBodyInstancesSize += bodyInstancesSizes[i];
            }

            if (totalBodyInstancesSize > totalBodyBytes.Length)
                throw new ArgumentOutOfRangeException(nameof(header),
                    "Body instance sizes exceed the received body length.");

            // Set true on each successful rent and false on an out-of-memory fallback, so its
            // final value follows the last instance that took the pool path.
            var usedArrayPool = false;

            var bodyInstancesBytes = new byte[bodyInstancesSizesLength][];
            int startByteIndex = 0;
            for (int i = 0; i < bodyInstancesSizesLength; i++)
            {
                var bodyInstancesSize = bodyInstancesSizes[i];
                // A plain copy is made when pooling is off (threshold under 1000, including 0),
                // when the instance is smaller than the threshold, or when the header is missing
                // or its type is not listed; with a threshold of 4096, a 5000-byte body of type
                // 170 is pooled and a 3000-byte one is copied.
                if (poolArrayThresh < MinPoolArrayThresh || bodyInstancesSize < poolArrayThresh
                    || header == null || !_arrayPoolMessageTypes.ContainsKey(header.MessageType))
                {
                    bodyInstancesBytes[i] = totalBodyBytes.Slice(startByteIndex, bodyInstancesSize).ToArray();
                }
                else
                {
                    // here we are using the body bytes as a non-managed (or stale) reference instead
                    // of resource (such as the tcp stream), which means that we have to manually release it from the pool
                    // This is why we track reference count for pooled messages to sync with timely reference releases
                    if (!ArrayPoolForReceivingSet)
                        SetArrayPool();

                    byte[] poolBodyInstancesBytes = null;
                    try
                    {
                        // Rent can hand back an array longer than requested, which is why later
                        // code copies using the header sizes rather than array lengths.
                        poolBodyInstancesBytes = ArrayPool.Rent(bodyInstancesSize);
                        usedArrayPool = true;
                        totalBodyBytes.Slice(startByteIndex, bodyInstancesSize).CopyTo(poolBodyInstancesBytes);
                        bodyInstancesBytes[i] = poolBodyInstancesBytes;
                    }
                    catch (OutOfMemoryException)
                    {
                        // On out of memory, any rented array goes back to the pool, and the
                        // instance falls back to an ordinary managed copy.
                        if (poolBodyInstancesBytes != null)
                            try
                            {
                                ArrayPool.Return(poolBodyInstancesBytes);
                            }
                            catch
                            {
                                // ignored
                            }

                        usedArrayPool = false;
                        bodyInstancesBytes[i] = totalBodyBytes.Slice(startByteIndex, bodyInstancesSize).ToArray();
                    }
                }

                // Moves to the next instance's start, so slices follow each other without gaps.
                startByteIndex += bodyInstancesSize;
            }

            var message = new Message {Header = header, SerializedMessageBodyInstances = bodyInstancesBytes};
            // Records the threshold and raises the reference count from 0 to 1; this is the
            // message's first reference.
            if (usedArrayPool) message.SetPoolArrayThresh(poolArrayThresh);

            return message;
        }

        internal MessageHeader Header { get; set; }
        public string Topic => Header.Topic;
        public short MessageType => Header.MessageType;
        public short BodyType => Header.BodyType;
        /// <summary>
        /// Sums the serialized array lengths when that form exists, null entries counting 0;
        /// otherwise it sums each body's GetDeserSize, and with neither form it returns 0.
        /// </summary>
        public int BodySize
        {
            get
            {
                var serializedBodySize = SerializedMessageBodyInstances?.Select(b => b?.Length ?? 0).Sum();
                return serializedBodySize ??
                       DeserializedMessageBodyInstances?.Select(b => b?.GetDeserSize() ?? 0).Sum() ?? 0;
            }
        }

        public MetadataCollection Metadata => Header.Metadata;
        // returns 0 for no messages, 1 for non-bulk message
        // >= 1 if bulk message value will be the bulk count
        public int NumBodyInstances() =>
            SerializedMessageBodyInstances?.Length ?? DeserializedMessageBodyInstances?.Length ?? 0;

        /// <summary>
        /// Keeps the current message type and passes the flag through.
        /// </summary>
        public IMessage Clone(bool returnNullIfRefReleased = false) =>
            Clone(MessageType, returnNullIfRefReleased: returnNullIfRefReleased);

        /// <summary>
        /// A released message returns null only when returnNullIfRefReleased is set; otherwise it
        /// clones into a message with no serialized bodies, a count of 0 and MillisToSerialize 0.
        /// </summary>
        public IMessage Clone(short newMessageType, bool topicToUpper = false,
                              MetadataCollection newMetadata = null,
                              bool returnNullIfRefReleased = false)
        {
            if (_refReleased && returnNullIfRefReleased)
                return null;

            // The outer arrays are copied, so Filter on the clone does not touch this message's
            // array. The body objects and the byte arrays inside are shared, except arrays from
            // the pool: the clone gets its own copies of those, so it holds no pooled array and
            // releasing it returns nothing to the pool.
            var pooled = _poolArrayThresh >= MinPoolArrayThresh && ArrayPoolForReceivingSet;
            // With a threshold of 4096, a 5000-byte array is copied, while a 100-byte array is
            // shared with this message.
            var serializedMessageBodyInstances = _refReleased
                ? null
                : SerializedMessageBodyInstances?.Select(m =>
                    pooled && (m?.Length ?? 0) >= _poolArrayThresh ? (byte[]) m.Clone() : m).ToArray();

            // An unreleased clone starts with the source's current reference count.
            var refCounter = _refReleased ? 0 : _registeredUseCounter;
            // A pooled source gives the clone a threshold of 0, so the clone's RegisterNewRef and
            // RegisterRefRelease become no-ops; a non-pooled source passes its threshold along
            // unchanged.
            IMessage message = new Message
            {
                _poolArrayThresh = pooled ? 0 : _poolArrayThresh,
                Header = Header.Clone(newMessageType, topicToUpper, newMetadata),
                DeserializedMessageBodyInstances = DeserializedMessageBodyInstances?.Select(m => m).ToArray(),
                SerializedMessageBodyInstances = _refReleased ? null : serializedMessageBodyInstances,
                MillisToSerialize = _refReleased ? 0L : MillisToSerialize,
                _registeredUseCounter = _refReleased ? 0 : refCounter
            };
            // Repeats the opening check on the field as it is read now.
            return _refReleased && returnNullIfRefReleased ? null : message;
        }

        /// <summary>
        /// Keeps only the listed instance indexes. Without reset, unlisted slots are nulled in
        /// place and their sizes set to 0, so the count stays the same; with reset and more than
        /// one instance, the arrays are rebuilt holding only the kept slots. Listing int.MaxValue
        /// asks that at least one non-null body survive: when no listed slot holds one, the first
        /// non-null slot is kept as well.
        /// </summary>
        public void Filter(int[] bodyInstanceIndexes, bool resetBodyIndexes)
        {
            if (bodyInstanceIndexes == null || bodyInstanceIndexes.Length == 0)
                return;

            lock (_serDeserLockObj)
            {
                var bodyInstanceSizes = Header.BodyInstancesSizes;
                var hasSizes = bodyInstanceSizes != null;
                // The header sizes decide the slot count first, then the serialized array, then
                // the deserialized array.
                var numBodyInstances = bodyInstanceSizes?.Length ??
                                       SerializedMessageBodyInstances?.Length ??
                                       DeserializedMessageBodyInstances?.Length ?? 0;
                if (numBodyInstances == 0)
                    return;
                // A single instance is never compacted; it goes through the in-place path instead.
                resetBodyIndexes = resetBodyIndexes && numBodyInstances > 1;
                var resetBodyIndexArray = resetBodyIndexes ? new List<int>(numBodyInstances) : null;

                int lastNonNullBodyIndex = -1;
                byte[] lastNonNullSerBody = null;
                MessageBody lastNonNullBody = null;
                int lastNonNullSize = 0;
                // User (workbook) requests entire records, no filter, only need the index of the non-null body
                if (bodyInstanceIndexes.Contains(int.MaxValue))
                {
                    // Finds the first slot holding a body, checking the serialized form when
                    // present and otherwise the deserialized one, and saves its contents and size
                    // before the main loop can null them.
                    for (var i = 0; i < numBodyInstances; i++)
                    {
                        if (SerializedMessageBodyInstances != null)
                            lastNonNullSerBody = SerializedMessageBodyInstances[i];
                        else if (DeserializedMessageBodyInstances != null)
                            lastNonNullBody = DeserializedMessageBodyInstances[i];

                        if (lastNonNullSerBody != null || lastNonNullBody != null)
                        {
                            lastNonNullBodyIndex = i;
                            // Without header sizes, the saved size stays 0.
                            if (!hasSizes) break;

                            lastNonNullSize = bodyInstanceSizes[i];
                            break;
                        }
                    }
                }

                // Contains scans the index list once for every slot, so the cost grows with both
                // counts.
                for (var i = 0; i < numBodyInstances; i++)
                {
                    if (bodyInstanceIndexes.Contains(i))
                    {
                        if (resetBodyIndexes)
                            resetBodyIndexArray.Add(i);
                        // A listed slot that already holds a body meets the int.MaxValue request,
                        // so the saved fallback is dropped.
                        if (lastNonNullBodyIndex >= 0 &&
                            ((SerializedMessageBodyInstances?[i] != null) ||
                              (DeserializedMessageBodyInstances?[i] != null)))
                        {
                            lastNonNullBodyIndex = -1;
                        }
                    }
                    else if (!resetBodyIndexes)
                    {
                        // In the in-place mode an unlisted slot is emptied and given size 0;
                        // GetAllBytesForSerialized skips null entries, so such a slot adds no
                        // bytes.
                        if (SerializedMessageBodyInstances != null)
                            SerializedMessageBodyInstances[i] = null;
                        if (DeserializedMessageBodyInstances != null)
                            DeserializedMessageBodyInstances[i] = null;
                        if (hasSizes)
                            bodyInstanceSizes[i] = 0;
                    }
                }

                // Puts the saved first non-null body back, in case the loop above nulled it.
                if (lastNonNullBodyIndex >= 0)
                {
                    if (SerializedMessageBodyInstances != null)
                        SerializedMessageBodyInstances[lastNonNullBodyIndex] = lastNonNullSerBody;
                    if (DeserializedMessageBodyInstances != null)
                        DeserializedMessageBodyInstances[lastNonNullBodyIndex] = lastNonNullBody;
                    if (hasSizes)
                        bodyInstanceSizes[lastNonNullBodyIndex] = lastNonNullSize;
                    // Appended after the listed indexes, so the fallback can land out of order:
                    // with slot 0 null, slot 1 filled and indexes [0, int.MaxValue], the kept
                    // order is [0, 1], and the new arrays hold [null, body 1].
                    if (resetBodyIndexes && !resetBodyIndexArray.Contains(lastNonNullBodyIndex))
                        resetBodyIndexArray.Add(lastNonNullBodyIndex);
                }

                if (!resetBodyIndexes) return;

                var resetArrayCount = resetBodyIndexArray.Count();
                // Every slot is kept, so the existing arrays stay as they are.
                if (resetArrayCount == numBodyInstances) return;

                var newProtoHasElements = resetArrayCount > 0;
                // With four instances and indexes [1,3], the new arrays have length 2 and hold
                // slots 1 and 3; when nothing is kept, all three arrays are null and the message
                // ends up with zero instances.
                var newSizes = resetArrayCount > 0 & hasSizes ? new int[resetArrayCount] : null;
                var newSerializedBodyBytes = newProtoHasElements ? new byte[resetArrayCount][] : null;
                var newBodyArray = newProtoHasElements ? new MessageBody[resetArrayCount] : null;
                var newBodiesCounter = 0;
                foreach (var resetBodyIndex in resetBodyIndexArray)
                {
                    if (hasSizes)
                        newSizes[newBodiesCounter] = bodyInstanceSizes[resetBodyIndex];

                    if (SerializedMessageBodyInstances != null)
                        newSerializedBodyBytes[newBodiesCounter] = SerializedMessageBodyInstances[resetBodyIndex];

                    if (DeserializedMessageBodyInstances != null)
                        newBodyArray[newBodiesCounter] = DeserializedMessageBodyInstances[resetBodyIndex];

                    ++newBodiesCounter;
                }

                // The sizes are null when the header had none or when nothing was kept.
                Header.SetBodyInstancesSizes(newSizes);
                SerializedMessageBodyInstances = newSerializedBodyBytes;
                DeserializedMessageBodyInstances = newBodyArray;
            }
        }

        /// <summary>
        /// Deserializes the whole message as T first; it returns null when the index is past the
        /// end or when that slot is not a T.
        /// </summary>
        public T GetBody<T>(int instanceIndex = 0, bool doNotReleaseRefs = false) where T : MessageBody, new()
        {
            Deserialize<T>(doNotReleaseRefs);
            if ((DeserializedMessageBodyInstances?.Length ?? 0) > instanceIndex)
            {
                if (DeserializedMessageBodyInstances[instanceIndex] is T t)
                    return t;
            }

            return null;
        }

        /// <summary>
        /// Returns null when there are no instances; entries that are not a T become null in the
        /// returned array.
        /// </summary>
        public T[] GetBodyInstances<T>(bool doNotReleaseRefs = false) where T : MessageBody, new()
        {
            Deserialize<T>(doNotReleaseRefs);
            return (DeserializedMessageBodyInstances?.Length ?? 0) > 0
                ? DeserializedMessageBodyInstances.Select(
                    dbi => dbi as T).ToArray()
                : null;
        }

        /// <summary>
        /// Uses a double-checked lock. Once it succeeds, the serialized bytes are dropped, so later
        /// calls return immediately and the first T used decides how every body was built.
        /// </summary>
        private void Deserialize<T>(bool doNotReleaseRefs = false) where T : MessageBody, new()
        {
            if (DeserializedMessageBodyInstances != null || SerializedMessageBodyInstances == null) return;

            lock (_serDeserLockObj)
            {
                if (DeserializedMessageBodyInstances != null || SerializedMessageBodyInstances == null) return;

                var bodyInstancesLength = SerializedMessageBodyInstances.Length;
                var deserializedBodyInstances = new MessageBody[bodyInstancesLength];
                // These start from the header flags; the fallbacks below may set them locally once
                // a different decode order works.
                var encryptionApplied = Header.BodyEncryptionType == (byte)EncryptionType.Aes;
                var compressionApplied = Header.BodyCompressionType == (byte)CompressionType.Gzip;
                for (var i = 0; i < bodyInstancesLength; i++)
                {
                    var serializedBodyBytes = SerializedMessageBodyInstances[i];
                    // A null or empty serialized entry leaves its slot null.
                    if ((serializedBodyBytes?.Length ?? 0) > 0)
                    {
                        // The header size is preferred because a rented array can be longer than
                        // the body it holds.
                        var bodyInstanceLength = (Header.BodyInstancesSizes?.Length ?? 0) > i
                            ? Header.BodyInstancesSizes[i]
                            : serializedBodyBytes.Length;
                        var bodyBytes = serializedBodyBytes;
                        Exception exc = null;
                        // A decryption failure is stored rather than thrown, so the steps below
                        // can still run; the stored error is thrown if they fail too.
                        if (encryptionApplied && bodyInstanceLength > 0)
                        {
                            try
                            {
                                bodyBytes = _encryptor.Decrypt(serializedBodyBytes, Topic ?? Dft,
                                    bodyInstanceLength, ByteArrayExtensions.Pool);
                                bodyInstanceLength = bodyBytes?.Length ?? 0;
                                // After a successful decryption the entry is set to an empty
                                // string; Serialize removes it when encrypting, and
                                // ToMessageProperties adds it with null when it is missing.
                                Metadata.AddOrUpdateMetadataEntry("DRALELIO.ENCRYPT_REPORT", string.Empty);
                            }
                            catch (Exception e)
                            {
                                exc = new TelneTecMessageException(
                                    ("Body deser error: problem decrypting message body instance #{0}; " +
                                    "topic = {1}").Fmt(i, Header?.Topic), e);
                            }
                        }

                        var isJson = Header.BodySerializationType == (byte)SerializationType.JsonUtf8;
                        // A JSON body is decoded through the JSON paths below only when T is not
                        // TelneTecBody; a TelneTecBody body goes through ExtractMembers
                        // instead.
                        var telnetecSuspectedJson = isJson && typeof(T) == _telnetecbodyType;
                        // Stays the decrypted, or raw, bytes unless a decompression below
                        // succeeds.
                        var bodyUncompressedBytes = bodyBytes;
                        // Fast path for gzip-flagged JSON into a T other than TelneTecBody. It
                        // first gunzips and parses; on failure it parses without decompression; if
                        // encryption was not flagged it then decrypts and tries gunzip-then-parse
                        // and plain parse; the first stored error is thrown when all of these
                        // fail.
                        if (!telnetecSuspectedJson & compressionApplied & isJson)
                        {
                            try
                            {
                                deserializedBodyInstances[i] =
                                    bodyBytes.GunzipFromJsonBytes<T>(bodyInstanceLength);
                                // Skips the pool return at the end of the loop and moves to the
                                // next instance.
                                continue;
                            }
                            catch (Exception e)
                            {
                                // maybe not a gz stream
                                try
                                {
                                    deserializedBodyInstances[i] = bodyBytes.ToObjectFromJson<T>(true);
                                    // A null result counts as failure: the rethrow sends the
                                    // gunzip exception to the catch below.
                                    if (deserializedBodyInstances[i] == null)
                                        throw;
                                }
                                catch
                                {
                                    // Only the first error is kept, so the message reports the
                                    // earliest failing step.
                                    if (exc == null)
                                        exc = new TelneTecMessageException(
                                            ("Body deser error: problem getting object from json stream for " +
                                            "message body instance #{0}; topic = {1}; uncompressed size = {2}").Fmt(i,
                                                Header?.Topic, bodyInstanceLength), e);
                                    // The header already flagged encryption and decryption has
                                    // run, so no other order is left to try.
                                    if (encryptionApplied)
                                        throw exc;

                                    // may be encrypted and maybe no decompression was necessary; try decrypting
                                    try
                                    {
                                        // Decrypts the raw serialized bytes, because the header
                                        // did not say they were encrypted.
                                        bodyBytes = _encryptor.Decrypt(serializedBodyBytes,
                                            Topic ?? Dft, bodyInstanceLength, ByteArrayExtensions.Pool);
                                        bodyInstanceLength = bodyBytes?.Length ?? 0;

                                        // might be gz after all w/o compression indication inside
                                        try
                                        {
                                            deserializedBodyInstances[i] =
                                                bodyBytes.GunzipFromJsonBytes<T>(bodyInstanceLength);
                                            if (deserializedBodyInstances[i] == null)
                                                throw;
                                        }
                                        catch
                                        {
                                            // not a gz stream; most likely encryption over without any compression
                                            deserializedBodyInstances[i] = bodyBytes.ToObjectFromJson<T>(true);
                                            if (deserializedBodyInstances[i] == null)
                                                throw;
                                        }
                                    }
                                    catch
                                    {
                                        // may be encrypted and gzipped
                                        throw exc;
                                    }
                                }

                                // Reached only after one of the alternative decodes filled the
                                // slot.
                                continue;
                            }
                        }

                        // Reached for non-JSON bodies and for JSON read into TelneTecBody; the
                        // body type is unknown here, so gunzip is attempted on the header's word
                        // alone.
                        if (compressionApplied)
                        {
                            // attempt decompression first, but we don't know the type -> may not be decompressed
                            try
                            {
                                bodyUncompressedBytes = bodyBytes?.Gunzip(true, bodyInstanceLength, 0);
                            }
                            catch (Exception e)
                            {
                                // When decompression fails, the bytes are kept as they were; if
                                // encryption was not flagged, decrypt-then-gunzip is tried next,
                                // and only a non-empty result clears the stored error and marks
                                // the body as encrypted.
                                bodyUncompressedBytes = bodyBytes;
                                if (exc == null)
                                    exc = new TelneTecMessageException(
                                        ("Body deser error: problem uncompressing message body instance #{0}; " +
                                        "topic = {1}; uncompressed size = {2}").Fmt(i, Header?.Topic,
                                            bodyInstanceLength), e);
                                //? we are relying on the header here for the decompression
                                //? so there isn't much that we can do about uncompressable gunk here
                                //? we will got a deser error if crucial bytes are removed without reason
                                //? this is just to cover the others cases but not error out

                                if (!encryptionApplied)
                                {
                                    try
                                    {
                                        bodyBytes = _encryptor.Decrypt(serializedBodyBytes,
                                            Topic ?? Dft, bodyInstanceLength, ByteArrayExtensions.Pool);
                                        bodyInstanceLength = bodyBytes?.Length ?? 0;
                                        bodyUncompressedBytes = bodyBytes?.Gunzip(true, bodyInstanceLength, 0);
                                        // Later steps use the decompressed length.
                                        bodyInstanceLength = bodyUncompressedBytes?.Length ?? 0;

                                        if (bodyInstanceLength > 0)
                                        {
                                            exc = null;
                                            encryptionApplied = true;
                                        }
                                    }
                                    catch
                                    {
                                        // ignored
                                    }
                                }
                            }
                        }

                        // The JSON path for types other than TelneTecBody; gzip-flagged JSON never
                        // gets here because the fast path above always continues or throws.
                        if (!telnetecSuspectedJson & isJson)
                        {
                            try
                            {
                                // A null result is accepted unless an earlier step stored an
                                // error, in which case that error is thrown.
                                deserializedBodyInstances[i] = bodyUncompressedBytes.ToObjectFromJson<T>();
                                if (exc != null && deserializedBodyInstances[i] == null) throw exc;
                            }
                            catch (Exception e)
                            {
                                // An error stored earlier takes priority over this parse failure.
                                if (exc != null) throw exc;
                                // gzipped message may have other legit exceptions as the original exc
                                if (compressionApplied)
                                    bodyUncompressedBytes.ReturnToPool();

                                // at this point JSON couldn't be deserialized -> is the message really JSON?
                                // there may have been encryption which got unnoticed because decompression error
                                //? like before, we take a chance here, is decompression went error free
                                //? but the body was encrypted still but okay serialization (wrongful compression)
                                //? then we have a problem -> decryption is somewhat idempotent, the odds of decrypt
                                //? error is way low even with corrupt date -> just too much randomness
                                bool decodedSuccessfully = false;
                                // Tried only while neither decryption nor decompression has
                                // succeeded so far: decrypt the whole raw array and parse, else
                                // gunzip the decrypted bytes and parse, else gunzip the raw bytes
                                // and parse. A body that was encrypted without the header flag is
                                // recovered by the first branch.
                                if (!((encryptionApplied || compressionApplied)))
                                {
                                    try
                                    {
                                        // The full raw array length is used here instead of the
                                        // header size.
                                        bodyBytes = _encryptor.Decrypt(serializedBodyBytes,
                                            Topic ?? Dft, serializedBodyBytes?.Length ?? 0,
                                            ByteArrayExtensions.Pool);
                                        bodyInstanceLength = bodyBytes?.Length ?? 0;
                                        try
                                        {
                                            deserializedBodyInstances[i] = bodyBytes?.ToObjectFromJson<T>();
                                            if (deserializedBodyInstances[i] == null)
                                                throw;
                                            encryptionApplied = true;
                                        }
                                        catch
                                        {
                                            bodyUncompressedBytes = bodyBytes != null
                                                ? bodyBytes.Gunzip(true, bodyInstanceLength, 0)
                                                : null;
                                            bodyInstanceLength = bodyUncompressedBytes != null
                                                ? bodyUncompressedBytes.Length
                                                : 0;
                                            deserializedBodyInstances[i] =
                                                bodyUncompressedBytes?.ToObjectFromJson<T>();
                                            if (deserializedBodyInstances[i] == null)
                                                throw;

                                            // Both steps were needed, so both flags are set.
                                            encryptionApplied = compressionApplied = true;
                                        }
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            bodyUncompressedBytes =
                                                serializedBodyBytes != null
                                                    ? serializedBodyBytes.Gunzip(true,
                                                        serializedBodyBytes?.Length ?? 0, 0)
                                                    : null;
                                            bodyInstanceLength = bodyUncompressedBytes != null
                                                ? bodyUncompressedBytes.Length
                                                : 0;
                                            deserializedBodyInstances[i] =
                                                bodyUncompressedBytes?.ToObjectFromJson<T>();
                                            if (deserializedBodyInstances[i] == null)
                                                throw;

                                            compressionApplied = true;
                                        }
                                        catch
                                        {
                                            // this is as far as it got
                                        }
                                    }
                                    // Both flags were false on entry, so true here means one of
                                    // the fallbacks above produced the body.
                                    decodedSuccessfully = encryptionApplied || compressionApplied;
                                }

                                if (!decodedSuccessfully)
                                    throw new TelneTecMessageException(
                                        ("[local_only]Body deser error: problem deserializing message body #{0} from json; " +
                                        "topic = {1}").Fmt(i, Header?.Topic), e);
                            }
                        }
                        else
                        {
                            // Covers non-JSON serialization types and JSON read into TelneTecBody;
                            // a fresh T is filled by ExtractMembers using the header's
                            // serialization type, and an empty body is stored as a default
                            // instance.
                            var body = System.Activator.CreateInstance<T>();
                            if (bodyInstanceLength > 0)
                            {
                                try
                                {
                                    body.ExtractMembers(bodyUncompressedBytes,
                                        (SerializationType) Header.BodySerializationType);
                                }
                                catch (Exception e)
                                {
                                    // An error stored earlier takes priority over this extraction
                                    // failure.
                                    if (exc != null) throw exc;

                                    // The decompressed bytes are handed back before the raw bytes
                                    // are retried.
                                    if (compressionApplied)
                                        bodyUncompressedBytes.ReturnToPool();

                                    // at this point body bytes couldn't be deserialized -> is encryption or compression in play?
                                    // there may have been encryption which got unnoticed because decompression error
                                    //? like before, we take a chance here, is decompression went error free
                                    //? but the body was encrypted still but okay serialization (wrongful compression)
                                    //? then we have a problem -> decryption is somewhat idempotent, the odds of decrypt
                                    //? error is way low even with corrupt date -> just too much randomness
                                    bool decodedSuccessfully = false;
                                    // Mirrors the JSON fallbacks: decrypt and extract, else
                                    // decrypt, gunzip and extract, else gunzip the raw bytes and
                                    // extract, setting a flag for each step that worked.
                                    if (!((encryptionApplied || compressionApplied)))
                                    {
                                        try
                                        {
                                            // ignore this that it may be null, will error out
                                            bodyBytes = _encryptor.Decrypt(serializedBodyBytes,
                                                Topic ?? Dft, serializedBodyBytes?.Length ?? 0,
                                                ByteArrayExtensions.Pool);
                                            bodyInstanceLength = bodyBytes?.Length ?? 0;
                                            try
                                            {
                                                body.ExtractMembers(bodyBytes,
                                                    (SerializationType) Header.BodySerializationType);
                                                encryptionApplied = true;
                                            }
                                            catch
                                            {
                                                bodyUncompressedBytes = bodyBytes != null
                                                    ? bodyBytes.Gunzip(true, bodyInstanceLength, 0)
                                                    : null;
                                                bodyInstanceLength = bodyUncompressedBytes?.Length ?? 0;
                                                body.ExtractMembers(bodyUncompressedBytes,
                                                    (SerializationType) Header.BodySerializationType);
                                                encryptionApplied = compressionApplied = true;
                                            }
                                        }
                                        catch
                                        {
                                            // ignore this that it may be null, will error out
                                            try
                                            {
                                                bodyUncompressedBytes = serializedBodyBytes != null
                                                    ? serializedBodyBytes.Gunzip(true,
                                                        serializedBodyBytes?.Length ?? 0, 0)
                                                    : null;
                                                bodyInstanceLength = bodyUncompressedBytes?.Length ?? 0;
                                                body.ExtractMembers(bodyUncompressedBytes,
                                                    (SerializationType) Header.BodySerializationType);
                                                compressionApplied = true;
                                            }
                                            catch
                                            {
                                                // this is as far as it got
                                            }
                                        }
                                        decodedSuccessfully = encryptionApplied || compressionApplied;
                                    }

                                    // When no fallback worked, the failure is reported with the
                                    // body serialization type and topic.
                                    if (!decodedSuccessfully)
                                        throw new TelneTecMessageException(
                                            ("Body deser error: problem deserializing message body #{0} with body serialization type {1}; " +
                                            "topic = {2}").Fmt(i, Header?.BodySerializationType, Header?.Topic), e);
                                }
                            }

                            // A body is stored only after extraction succeeded, or when there were
                            // no bytes to extract.
                            deserializedBodyInstances[i] = body;
                        }

                        // Decompressed bytes are passed to ReturnToPool once the body has been
                        // built from them.
                        if (compressionApplied)
                            bodyUncompressedBytes.ReturnToPool();
                    }
                }

                // The bodies are now plain objects, so the header flags are cleared; a later
                // Serialize sets them again.
                Header.SetBodyEncryptionType((byte)EncryptionType.None);
                Header.SetBodyCompressionType((byte)CompressionType.None);

                DeserializedMessageBodyInstances = deserializedBodyInstances;

                // This runs before the serialized arrays are dropped at the end, because
                // RegisterRefRelease walks those arrays to return the rented ones.
                if (!doNotReleaseRefs)
                    // if there are any body instances, there should be one release after this method returns
                    // the release will dereference the original gzipped bytes 
                    // in case the tcp process wants it back
                    RegisterRefRelease();

                // don't need the sizes anymore, clearing it for clone ops as a clean state
                Header.BodyInstancesSizes = null;
                // Cleared along with the sizes, so a clone taken after deserializing starts with
                // no timing.
                MillisToSerialize = 0;

                // Dropping the bytes switches the message to the deserialized form, and later
                // Deserialize calls return immediately.
                SerializedMessageBodyInstances = null;
            }
        }

        /// <summary>
        /// Returns the number of bytes written to the buffer. Already serialized bytes, or an empty
        /// message, are copied as they are, and encryptBody is ignored; only deserialized bodies
        /// are serialized first, under the lock.
        /// </summary>
        internal int Serialize(bool encryptBody, ref byte[] buffer)
        {
            if (NonDeserApp && DeserializedMessageBodyInstances == null)
                return GetAllBytesForSerialized(SerializedMessageBodyInstances, ref buffer);

            lock (_serDeserLockObj)
            {
                if (DeserializedMessageBodyInstances == null || SerializedMessageBodyInstances != null)
                    return GetAllBytesForSerialized(SerializedMessageBodyInstances, ref buffer);

                Serialize(encryptBody);
                return GetAllBytesForSerialized(SerializedMessageBodyInstances, ref buffer);
            }
        }

        /// <summary>
        /// Serializes each non-null body (a null body leaves a null entry), gzips all of them when
        /// any reaches MinZipBytes, then encrypts when asked. It records sizes and flags on the
        /// header and switches the message to the serialized form; with JSON bodies of 500 and 1000
        /// bytes, both are gzipped and the header is flagged Gzip.
        /// </summary>
        private void Serialize(bool encryptBody)
        {
            int bodyInstancesLength = DeserializedMessageBodyInstances.Length;
            byte[][] serializedBodies = null;

            if (bodyInstancesLength > 0)
            {
                if (_sw == null) _sw = new Stopwatch();
                _sw.Start();
                // The header records the serialization type of the last non-null body; with no
                // bodies at all it stays Nmf.
                SerializationType serializationType = SerializationType.Nmf;

                try
                {
                    serializedBodies = new byte[bodyInstancesLength][];
                    for (var i = 0; i < bodyInstancesLength; i++)
                    {
                        MessageBody deserializedBodyInstance = DeserializedMessageBodyInstances[i];

                        if (deserializedBodyInstance != null)
                        {
                            bool isTelneTecBody = deserializedBodyInstance is TelneTecBody;
                            serializationType = deserializedBodyInstance.GetSerializationType();
                            // Bodies that are TelneTecBody, or whose type is not JsonUtf8, use
                            // their own Serialize. Only other JSON bodies go through ToJson.
                            serializedBodies[i] = isTelneTecBody || serializationType != SerializationType.JsonUtf8
                                ? deserializedBodyInstance.Serialize()
                                : deserializedBodyInstance.ToJson().GetUtf8Bytes();
                        }
                    }

                    // Sizes are taken again after each step because gzip and encryption change the
                    // lengths.
                    int[] bodyInstancesSizes = serializedBodies.Select(b => b?.Length ?? 0).ToArray();
                    bool anyBodyAtMinZipBytes =
                        bodyInstancesSizes.Any(bis => bis >= MinZipBytes);
                    if (anyBodyAtMinZipBytes)
                    {
                        for (var i = 0; i < bodyInstancesLength; i++)
                            serializedBodies[i] = serializedBodies[i].Gzip();

                        bodyInstancesSizes = serializedBodies.Select(b => b?.Length ?? 0).ToArray();
                        Header.SetBodyCompressionType((byte)CompressionType.Gzip);
                    }

                    // Encryption runs after compression, so the receiver must decrypt first and
                    // then gunzip, the order Deserialize follows.
                    if (encryptBody)
                    {
                        for (var i = 0; i < bodyInstancesLength; i++)
                            serializedBodies[i] = _encryptor.Encrypt(serializedBodies[i], Topic ?? Dft);
                        bodyInstancesSizes = serializedBodies.Select(b => b?.Length ?? 0).ToArray();
                        Header.SetBodyEncryptionType((byte)EncryptionType.Aes);
                        // Clears the entry that Deserialize adds after decrypting, so a
                        // re-encrypted message does not carry it.
                        Metadata?.RemoveMetadataValue("DRALELIO.ENCRYPT_REPORT");
                    }

                    // The sizes and serialization type are stored only after every step succeeded,
                    // and the deserialized bodies are dropped so the message is in one form.
                    SerializedMessageBodyInstances = serializedBodies;
                    Header.BodyInstancesSizes = bodyInstancesSizes;
                    Header.BodySerializationType = (byte)serializationType;
                    DeserializedMessageBodyInstances = null;
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // Runs on success and on failure alike, recording the time and resetting the
                    // stopwatch for the next call.
                    MillisToSerialize = _sw?.ElapsedMilliseconds ?? -1;
                    _sw?.Reset();
                }
            }
        }

        /// <summary>
        /// Header.Serialize runs first, and its return value is the offset where body bytes start.
        /// Only when that offset is 0 and there are bodies is the buffer sized for the bodies here:
        /// a total of 40000 gives a new array of min(52000, 65535) = 52000, 60000 gives 65535, and
        /// 100000 is rented from the pool.
        /// </summary>
        private int GetAllBytesForSerialized(byte[][] serializedBodyInstances, ref byte[] buffer)
        {
            int instanceCount = serializedBodyInstances?.Length ?? 0;
            int bodyLengthStart = Header?.Serialize(instanceCount, ref buffer) ?? 0;
            if (bodyLengthStart == 0 && instanceCount > 0)
            {
                int bodyInstancesTotalSize = serializedBodyInstances.Select(b => b?.Length ?? 0).Sum();
                int currBufferSize = buffer?.Length ?? 0;

                if (bodyInstancesTotalSize > currBufferSize)
                {
                    // A buffer larger than SendMaxNonPoolSize is assumed to be rented, so it is
                    // returned before being replaced.
                    if (currBufferSize > SendMaxNonPoolSize)
                        try
                        {
                            ArrayPool?.Return(buffer);
                        }
                        catch
                        {
                            // ignored
                        }

                    if (bodyInstancesTotalSize > SendMaxNonPoolSize)
                    {
                        byte[] poolBuffer = null;
                        // Creates the pool for sending without marking the receive side, so
                        // reference counting stays off for received messages.
                        if (ArrayPool == null)
                            SetArrayPool(true);
                        try
                        {
                            poolBuffer = ArrayPool.Rent(bodyInstancesTotalSize);
                            buffer = poolBuffer;
                        }
                        catch (OutOfMemoryException)
                        {
                            if (poolBuffer != null)
                                try
                                {
                                    ArrayPool?.Return(poolBuffer);
                                }
                                catch
                                {
                                    // ignored
                                }

                            // On out of memory, a plain array of exactly the needed size is used.
                            buffer = new byte[bodyInstancesTotalSize];
                        }
                    }
                    else
                    {
                        buffer = new byte[Math.Min((int) (bodyInstancesTotalSize * 1.3), SendMaxNonPoolSize)];
                    }
                }
            }

            for (int i = 0; i < instanceCount; i++)
            {
                var serializedBodyInstance = serializedBodyInstances[i];
                if (serializedBodyInstance != null)
                {
                    // The header size is copied rather than the array length, since a rented array
                    // can be longer than its body.
                    int serializedBodyInstanceLenth = Header?.BodyInstancesSizes[i] ?? serializedBodyInstance.Length;
                    Array.Copy(serializedBodyInstance, 0, buffer, bodyLengthStart, serializedBodyInstanceLenth);
                    bodyLengthStart = bodyLengthStart + serializedBodyInstanceLenth;
                }
            }

            // The final offset is the total number of bytes written to the buffer.
            return bodyLengthStart;
        }

        /// <summary>
        /// Serializes any deserialized bodies without encryption, then fills a MessageProperties
        /// from the header and byte arrays. With freshBodyArrays, pooled-size bodies are copied
        /// into exact-size arrays that outlive the pool.
        /// </summary>
        public MessageProperties ToMessageProperties(bool freshBodyArrays)
        {
            if (DeserializedMessageBodyInstances != null)
            {
                lock (_serDeserLockObj)
                {
                    // Checked again under the lock: a send may have serialized the bodies since.
                    if (DeserializedMessageBodyInstances != null)
                        Serialize(false);
                }
            }

            // Read after the serialization above, so these reflect the just-produced arrays and
            // sizes.
            var bodyInstancesBytes = SerializedMessageBodyInstances;
            var bodyInstancesSizes = Header.BodyInstancesSizes;
            // The message reader thread will clear the pooled byte array eventually so we need to copy
            if (freshBodyArrays && _poolArrayThresh > 0 && ArrayPoolForReceivingSet && bodyInstancesBytes != null)
            {
                var numBodies = bodyInstancesBytes.Length;
                var freshBodyInstancesBytes = new byte[numBodies][];
                for (var i = 0; i < numBodies; i++)
                {
                    // With a threshold of 4096, a 5000-byte body is copied into a new 5000-byte
                    // array, while a 100-byte body keeps its original array.
                    var bodySize = bodyInstancesSizes[i];
                    var byteArray = bodyInstancesBytes[i];
                    if (byteArray != null)
                    {
                        if (bodySize < _poolArrayThresh) freshBodyInstancesBytes[i] = byteArray;
                        else
                        {
                            var freshBodyBytes = new byte[bodySize];
                            Array.Copy(byteArray, 0, freshBodyBytes, 0, bodySize);
                            freshBodyInstancesBytes[i] = freshBodyBytes;
                        }
                    }
                }

                bodyInstancesBytes = freshBodyInstancesBytes;
            }

            var bodyEncryptionType = Header.BodyEncryptionType;
            // AES is reported as None in the properties, and the metadata gains an ENCRYPT_REPORT
            // entry when none exists.
            if (bodyEncryptionType == (byte)EncryptionType.Aes)
            {
                bodyEncryptionType = (byte)EncryptionType.None;
                if (Metadata?.GetMetadataEntry("DRALELIO.ENCRYPT_REPORT") == null)
                    Metadata?.AddOrUpdateMetadataEntry("DRALELIO.ENCRYPT_REPORT", null);
            }

            // Built after the metadata update above, so the wire metadata string already includes
            // the entry.
            var messageProperties = new MessageProperties
            {
                HeaderVersion = Header.HeaderVersion,
                Topic = Topic,
                MessageType = MessageType,
                Metadata = Metadata?.WireFormat?.AsString,
                BodyType = BodyType,
                BodySerializationType = Header.BodySerializationType,
                BodyCompressionType = Header.BodyCompressionType,
                BodyEncryptionType = bodyEncryptionType,
                BodyInstancesBytes = bodyInstancesBytes,
                BodyInstanceSizes = Header.BodyInstancesSizes
            };

            return messageProperties;
        }

        /// <summary>
        /// Thresholds below MinPoolArrayThresh are ignored. Otherwise it makes sure the receive
        /// pool exists, stores the threshold and adds one reference; each call adds another.
        /// </summary>
        public void SetPoolArrayThresh(int poolArrayThresh)
        {
            if (poolArrayThresh < MinPoolArrayThresh)
                return;

            SetArrayPool();
            _poolArrayThresh = poolArrayThresh;
            Interlocked.Increment(ref _registeredUseCounter);
        }

        /// <summary>
        /// Uses a double-checked lock on the static pool. Calls from the send path only create the
        /// pool, while any other call also marks the receive side, which turns on reference
        /// counting.
        /// </summary>
        internal static void SetArrayPool(bool fromSerialize = false)
        {
            // Fast exit once the receive side is set, or when the send path finds a pool already
            // created.
            if (ArrayPoolForReceivingSet || (fromSerialize && ArrayPool != null))
                return;
            
            lock (_arrayPoolLockObj)
            {
                // Each pool bucket keeps up to 50 arrays.
                if (ArrayPool == null)
                    ArrayPool = ArrayPool<byte>.Create(MaxArraySize, 50);

                if (!fromSerialize)
                    ArrayPoolForReceivingSet = true;
            }
        }

        /// <summary>
        /// Returns whether the caller may use the pooled arrays. For non-pooled messages it is
        /// always true; once released, or with no references left, it is false; otherwise it adds a
        /// reference, so a count of 1 becomes 2 and the call returns true.
        /// </summary>
        public bool RegisterNewRef()
        {
            if (_poolArrayThresh < MinPoolArrayThresh || !ArrayPoolForReceivingSet)
                return true; // release refs are being ignored -> return true
            if (_refReleased || _registeredUseCounter <= 0) return false;
            // A result of 1 means the count fell to 0 after the check above, so the increment is
            // undone and the reference refused.
            if (Interlocked.Increment(ref _registeredUseCounter) > 1)
                return true;
            Interlocked.Decrement(ref _registeredUseCounter);
            return false;
        }

        /// <summary>
        /// Drops one reference while serialized bytes exist. At zero or below, the message is
        /// marked released; only at exactly zero are arrays at or above the threshold returned, so
        /// they go back once. For example, SetPoolArrayThresh gives 1, RegisterNewRef gives 2, and
        /// two releases reach 0.
        /// </summary>
        public void RegisterRefRelease()
        {
            if (_poolArrayThresh < MinPoolArrayThresh || !ArrayPoolForReceivingSet)
                return;

            if (SerializedMessageBodyInstances != null)
            {
                var regCount = Interlocked.Decrement(ref _registeredUseCounter);
                if (regCount <= 0)
                {
                    _refReleased = true;
                    if (regCount == 0)
                        try
                        {
                            for (int i = 0; i < SerializedMessageBodyInstances.Length; i++)
                            {
                                var byteBodyInstance = SerializedMessageBodyInstances[i];
                                // Only arrays at least as long as the threshold are taken to be
                                // rented; smaller ones were plain copies and stay out of the pool.
                                if ((byteBodyInstance?.Length ?? 0) >= _poolArrayThresh)
                                {
                                    try
                                    {
                                        ArrayPool.Return(byteBodyInstance);
                                    }
                                    catch
                                    {
                                        // ignored
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                }
            }
        }
    }
}

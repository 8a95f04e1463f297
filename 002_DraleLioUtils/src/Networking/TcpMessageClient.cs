/*
 * Sends and receives framed messages over one TCP connection, either dialed out by the public
 * constructor and ConnectAsync or handed in by a TcpMessageServer through the internal
 * constructor, with optional TLS. Receiving is a chain of ListenAsync runs. Each run reads a
 * two-byte version, a header and the header's body instances from an UpStream, rebuilds a Message,
 * and schedules the next run. The message then goes to a waiting GetResponse call, to a timed
 * queue drained by ProcessQueue, or straight to the message callback. Sends share one semaphore
 * plus a ticket counter, so writes go out one at a time. Close and fatal errors set a shared
 * closed flag under a lock and then tear down the socket, stream, semaphore and parked responses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Networking
{
    /// <summary>
    /// An instance is either client-side (_tcpServer null, stream built in ConnectAsync, TLS as
    /// client when useTLS) or server-side (_tcpServer set, stream built in the constructor, TLS as
    /// server when a certificate provider is given).
    /// </summary>
    public class TcpMessageClient : IMessageClient, IDisposable
    {
        /// <summary>
        /// Static, so the check-and-set of _connectCalled in ConnectAsync is serialized across
        /// every instance of the class, not just this one.
        /// </summary>
        static readonly object _connectLock = new object();

        /// <summary>
        /// Assigned to ReadTimeout after stream setup; -1 makes stream reads wait without a time
        /// limit.
        /// </summary>
        const int InfiniteReadTimeout = -1;
        const int InitializeWaitInMilliseconds = 25;
        /// <summary>
        /// 25 * 600 = 15000 ms, the total time BlockIfInitializing waits for the stream before
        /// throwing.
        /// </summary>
        const int MaxTotalInitializeWaitInMilliseconds = InitializeWaitInMilliseconds * 600;
        /// <summary>
        /// Used both as the floor for the socket buffer sizes and as the minimum chunk size handed
        /// to UpStream.
        /// </summary>
        const int MinReceiveBufferSize = 8192;
        /// <summary>
        /// Serialize buffers longer than this are returned to Message.ArrayPool after a send
        /// instead of being kept as _sendBuffer.
        /// </summary>
        const int MaxRetainedSendBufferSize = 65535;
        /// <summary>
        /// Offered together with Tls12 on the first handshake attempt in GetSecureStream.
        /// </summary>
        const SslProtocols Tls13Protocol = (SslProtocols)12288;

        readonly bool _useTLS;
        /// <summary>
        /// Received body instances of at least this many bytes may be rented from
        /// Message.ArrayPool; negative arguments are clamped to 0.
        /// </summary>
        readonly int _poolArrayThresh;
        /// <summary>
        /// Pooling is on only when the threshold exceeds Message.MinPoolArrayThresh, so the default
        /// of 0 leaves it off unless that minimum is negative.
        /// </summary>
        readonly bool _usePoolArrays;

        /// <summary>
        /// Set only for server-side clients; ConfirmClosed closes this client when the server
        /// reports closed, and GetSecureStream uses it to choose the server handshake. Cleanup sets
        /// it null.
        /// </summary>
        TcpMessageServer _tcpServer;

        string _localHost;
        int _localPort;

        string _remoteHostname;
        string _remoteHostIP;
        readonly int _remotePort;
        /// <summary>
        /// "host:port" built once in the constructors from the resolved name, or the IP when the
        /// name is null; used only in log text.
        /// </summary>
        readonly string _remoteEndpoint;

        TcpClient _tcpClient;
        /// <summary>
        /// Stays null until stream setup (constructor task or SetNetworkStreamAsync) finishes;
        /// BlockIfInitializing polls for it and Cleanup nulls it.
        /// </summary>
        UpStream _stream;

        Action<TcpMessageClient, IMessage> _messageCallback;
        Action<TcpMessageClient, Exception> _exceptionCallback;
        Func<string, X509Certificate2> _certificateProvider;

        /// <summary>
        /// Guards ConnectAsync so the connect and the first ListenAsync run happen only once per
        /// instance.
        /// </summary>
        bool _connectCalled = false;
        /// <summary>
        /// Written only inside ClosedLock (Close and ProcessCallbackException) but read without the
        /// lock elsewhere as a quick check.
        /// </summary>
        bool _closed = false;

        /// <summary>
        /// Single permit that serializes stream writes and the TLS handshake. Cleanup releases it,
        /// disposes it and sets the field null; after that the null-conditional waits fall through
        /// to Task.FromResult(true).
        /// </summary>
        SemaphoreSlim _streamWriteMutexSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Poll interval of the GetResponse loops; a 30000 ms timeout gives up to 1200 checks.
        /// </summary>
        readonly int _syncIncrementCheckInMillis = 25;
        /// <summary>
        /// Request ids with a GetResponse call still waiting. A non-zero count makes ListenAsync
        /// rebuild messages even without a message callback and check them for a matching id.
        /// </summary>
        readonly ConcurrentDictionary<string, bool> _syncRequestIds = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Responses parked by ListenAsync until the matching GetResponse loop removes them;
        /// Cleanup releases any that are left.
        /// </summary>
        readonly ConcurrentDictionary<string, IMessage> _syncResponses = new ConcurrentDictionary<string, IMessage>();
        readonly object ClosedLock = new object();

        /// <summary>
        /// 0 means messages are passed to the callback on the listening task; a positive value is
        /// the sleep between drains of _newMessages by ProcessQueue. Set in the constructor (capped
        /// at 10000) or by the flip in ListenAsync.
        /// </summary>
        int _queueMillis = 0;
        /// <summary>
        /// Created together with the ProcessQueue thread; ProcessQueue sets it null once the client
        /// is closed and the queue is empty.
        /// </summary>
        ConcurrentQueue<IMessage> _newMessages = null;
        /// <summary>
        /// True while the client may still switch to queued delivery; it becomes false when a queue
        /// was chosen in the constructor or when ListenAsync flips, after which SetFlipToQueue does
        /// nothing.
        /// </summary>
        bool _notFlipped = true;

        /// <summary>
        /// Body size that triggers the flip to queued delivery; 0 leaves flipping off.
        /// </summary>
        int _flipMessageSize = 0;
        int _flipQueueMillis = 0;

        /// <summary>
        /// Reusable serialize buffer passed by ref to Message.Serialize; after a send it is
        /// replaced by the buffer Serialize used if that one is at most MaxRetainedSendBufferSize
        /// long.
        /// </summary>
        byte[] _sendBuffer = new byte[100];

        /// <summary>
        /// Wrapper over the caller's logger that prefixes every line with a per-instance id.
        /// </summary>
        readonly Action<IMessageClient, string, IMessage> _logger;

        /// <summary>
        /// Set when the server-side stream setup task fails; BlockIfInitializing rethrows it once
        /// and clears it.
        /// </summary>
        Exception _serverInitException = null;

        /// <summary>
        /// Cached by the first call, so later calls return that string whatever useHostIfAvailable
        /// they pass.
        /// </summary>
        string _remoteEndpointStr = null;

        /// <summary>
        /// Ticket counter for senders: it starts at -1 so the first Interlocked.Increment yields 0,
        /// which matches the initial _currAccessNum.
        /// </summary>
        int _newAccessNum = -1;
        /// <summary>
        /// Ticket currently allowed to write; each sender waits until its ticket equals this value
        /// and then advances it.
        /// </summary>
        int _currAccessNum = 0;
        /// <summary>
        /// Message types whose large body instances may go into pooled arrays; only the keys are
        /// consulted, the bool values are never read.
        /// </summary>
        static readonly Dictionary<short, bool> _arrayPoolMessageTypes = new Dictionary<short, bool> {
            { 170, false },
            { 220, false },
            { 10051, false },
            { 10151, false },
            { 10021, false },
            { 10121, false },
            { 10061, false }
        };

        private TcpMessageClient(TcpMessageServer tcpServer, Action<TcpMessageClient, IMessage> messageCallback, Action<TcpMessageClient, Exception> exceptionCallback,
            bool useTLS = false, int poolArrayThresh = 0, int queueMillis = 0, Action<IMessageClient, string, IMessage> logger = null)
        {
            // Logging is set up first so the rest of construction can already log.
            if (logger != null) {
                // Hash of a fresh Guid gives a short id that tells instances apart in the log
                // prefix.
                var instanceId = Guid.NewGuid().GetHashCode();
                _logger = (c, m, msg) => logger(c, $"TcpClient[{instanceId}]: " + m, msg);
                // The constructor log is issued on a pool thread, so construction does not wait on
                // the logger.
                var _ = Task.Run(() => {
                    _logger(this, "Constructor called (logged on pool thread)", null);
                }).ConfigureAwait(false);
            }
            _tcpServer = tcpServer;
            _messageCallback = messageCallback;
            _exceptionCallback = exceptionCallback;
            _useTLS = useTLS;
            _poolArrayThresh = Math.Max(0, poolArrayThresh);
            _usePoolArrays = _poolArrayThresh > Message.MinPoolArrayThresh;
            // A positive queueMillis chooses queued delivery up front: the flip is disabled, the
            // interval is capped at 10000 ms, and a background thread starts draining so it does
            // not keep the process alive.
            if (queueMillis > 0) {
                _notFlipped = false;
                _queueMillis = Math.Min(queueMillis, 10000);
                _newMessages = new ConcurrentQueue<IMessage>();
                var thread = new Thread(ProcessQueue) { IsBackground = true };
                thread.Start();
            }
        }

        /// <summary>
        /// Client-side constructor: it only resolves the remote host and creates an unconnected
        /// TcpClient; the connect, TLS and first read happen in ConnectAsync.
        /// </summary>
        public TcpMessageClient(string remoteHost, int remotePort, Action<TcpMessageClient, IMessage> messageCallback = null, Action<TcpMessageClient, Exception> exceptionCallback = null,
                bool useTLS = false, int poolArrayThresh = 0, int queueMillis = 0, Action<IMessageClient, string, IMessage> logger = null) :
            this(null, messageCallback, exceptionCallback, useTLS, poolArrayThresh, queueMillis, logger)
        {
            // May block on DNS lookups; see SetRemoteHostAndIP(string) for the fallbacks.
            SetRemoteHostAndIP(remoteHost);
            _remotePort = remotePort;
            _remoteEndpoint = (RemoteHostName ?? RemoteHostIP) + ":" + _remotePort;

            // Before the socket is bound LocalEndPoint is null, so _localHost is null and
            // _localPort is -1 here; SetNetworkStreamAsync reads them again after connecting.
            _tcpClient = new TcpClient();
            try {
                _localHost = ((IPEndPoint)_tcpClient.Client?.LocalEndPoint)?.Address?.ToString();
            } catch {
            }
            try {
                _localPort = ((IPEndPoint)_tcpClient.Client?.LocalEndPoint)?.Port ?? -1;
            } catch {
            }
        }

        /// <summary>
        /// Server-side constructor for an accepted TcpClient; TLS is on exactly when a certificate
        /// provider is passed.
        /// </summary>
        internal TcpMessageClient(TcpClient tcpClient, TcpMessageServer tcpServer, Action<TcpMessageClient, IMessage> messageCallback,
                Action<TcpMessageClient, Exception> exceptionCallback, Func<string, X509Certificate2> certificateProvider, int poolArrayThresh = 0, int queueMillis = 0,
                Action<IMessageClient, string, IMessage> logger = null) :
            this(tcpServer, messageCallback, exceptionCallback, (certificateProvider != null), poolArrayThresh, queueMillis, logger)
        {
            SetRemoteHostAndIP(tcpClient);
            try {
                // Missing endpoint gives -1; an exception leaves the field at 0.
                _remotePort = ((IPEndPoint)tcpClient.Client.RemoteEndPoint)?.Port ?? -1;
            } catch {
            }
            _remoteEndpoint = (RemoteHostName ?? RemoteHostIP) + ":" + _remotePort;

            _tcpClient = tcpClient;
            _certificateProvider = certificateProvider;
            try {
                _localHost = ((IPEndPoint)_tcpClient.Client.LocalEndPoint)?.Address?.ToString();
            } catch {
            }
            try {
                _localPort = ((IPEndPoint)_tcpClient.Client.LocalEndPoint)?.Port ?? -1;
            } catch {
            }

            // Stream setup, including the server-side TLS handshake, runs on a pool thread while
            // the constructor blocks in ValidateConnection until _stream is set, setup fails, or
            // 15 s pass.
            var _ = Task.Run(async () => {
                Stream networkStream = null;
                try {
                    networkStream = tcpClient?.GetStream();
                    if (networkStream == null) {
                        throw new Exception("TCPClient returned null stream");
                    }
                    if (_certificateProvider != null) {
                        networkStream = await GetSecureStream(networkStream as NetworkStream).ConfigureAwait(false);
                    }
                    // Set before UpStream wraps the stream, so reads wait for data indefinitely.
                    networkStream.ReadTimeout = InfiniteReadTimeout;
                    // If receive buffer is too small, adjust it larger
                    if (tcpClient.ReceiveBufferSize < MinReceiveBufferSize) {
                        // In case remote endpoint implemented small buffer, adjust remote send buffer also
                        try { tcpClient.ReceiveBufferSize = MinReceiveBufferSize; } catch { }
                        // Each resize is attempted on its own, so a refused send size does not
                        // undo the receive size.
                        try { tcpClient.SendBufferSize = MinReceiveBufferSize; } catch { }
                    }
                    // Built last, so BlockIfInitializing only sees a non-null _stream once TLS and
                    // buffer sizing are done.
                    _stream = new UpStream(networkStream, tcpClient.ReceiveBufferSize, MinReceiveBufferSize, 6144);
                } catch (Exception e) {
                    // On failure the stream is disposed and the exception is stored for
                    // BlockIfInitializing; Close then sets _closed, which also ends that wait
                    // loop.
                    try {
                        networkStream?.Dispose();
                    } catch {
                    }
                    _serverInitException = e;
                    Close();
                }
            }).ConfigureAwait(false);
            // Blocks the caller until the background setup finishes, then throws the stored setup
            // error or a closed-client error.
            ValidateConnection();
        }

        /// <summary>
        /// Arms a one-time switch to queued delivery for the first received message whose total
        /// body size reaches the threshold. Example: (100, 20000) becomes size 500 and 10000 ms;
        /// (1000, 5) becomes 1000 and 10 ms.
        /// </summary>
        public void SetFlipToQueue(int flipMessageSize, int queueMillis)
        {
            // Once queued delivery is active (or a flip already happened) new settings are
            // ignored.
            if (!_notFlipped) {
                return;
            }
            _flipMessageSize = Math.Max(500, flipMessageSize);
            _flipQueueMillis = Math.Max(10, Math.Min(10000, queueMillis));
        }

        /// <summary>
        /// Body of the background queue thread: it sleeps _queueMillis, passes every queued message
        /// to the callback, and repeats until the client is closed and the queue is empty.
        /// </summary>
        void ProcessQueue()
        {
            bool queueClosed = false;
            int numConsecDeserErrors = 0;
            while (true) {
                Thread.Sleep(_queueMillis);
                // The exit check happens only after a sleep, so messages queued before Close still
                // get their callbacks.
                if (_closed) {
                    if ((_newMessages?.Count ?? 0) == 0) {
                        _newMessages = null;
                        // Earlier, when setting up closed state, would set these null, but need these functions until here, to clean up references in queue
                        _messageCallback = null;
                        _exceptionCallback = null;
                        return;
                    }
                }
                IMessage msg = null;
                var numProcessed = 0;
                // Drains the queue in batches; a message enqueued during the drain is picked up in
                // the same pass.
                while (_newMessages?.TryDequeue(out msg) ?? false) {
                    try {
                        _messageCallback(this, msg);
                        numProcessed++;
                        numConsecDeserErrors = 0;
                        // On the 1001st message in one pass the loop breaks back to the sleep.
                        // While closed, the first such batch marks queueClosed, and a second one
                        // releases the rest of the queue without callbacks.
                        if (numProcessed > 1000) {
                            if (_closed) {
                                if (queueClosed) {
                                    while (_newMessages?.TryDequeue(out msg) ?? false) {
                                        try {
                                            msg?.RegisterRefRelease();
                                        } catch {
                                        }
                                    }
                                } else {
                                    queueClosed = true;
                                }
                            }
                            _logger?.Invoke(this, $"Breaking from processing message queue since too many messages in a row processed; client = {_remoteEndpoint}; local port = {_localPort}", null);
                            break;
                        }
                        _logger?.Invoke(this, $"Message callback from queue completed for {msg.Topic}; client = {_remoteEndpoint}; local port = {_localPort}", null);
                    } catch (Exception deserEx) {
                        msg?.RegisterRefRelease();
                        ProcessCallbackException(deserEx);
                        // Body deserialization errors are skipped while fewer than 10 occur in a
                        // row; a successful callback resets the count, so 9 failures, one success
                        // and 9 more failures keep the client open.
                        if (deserEx.Message?.Contains("Body deser error:") == true) {
                            numConsecDeserErrors++;
                            if (numConsecDeserErrors < 10) {
                                continue;
                            }
                        }
                        // Ten body errors in a row close the client, as any other error has already done
                        Close();
                        // Clean up messages in queue - no callbacks though since client is closed
                        while (_newMessages?.TryDequeue(out msg) ?? false) {
                            try {
                                msg?.RegisterRefRelease();
                            } catch {
                            }
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Connects a client-side instance and starts the receive chain; a second call returns at
        /// once, and a server-side instance only starts listening because its stream already
        /// exists.
        /// </summary>
        public async Task ConnectAsync()
        {
            // Quick check without the lock; the lock below repeats it so only one caller sets the
            // flag.
            if (_connectCalled) {
                return;
            }
            lock (_connectLock) {
                if (_connectCalled) {
                    return;
                }
                _connectCalled = true;
            }

            if (ConfirmClosed()) {
                return;
            }

            // Failures in connecting or the handshake are reported through
            // ProcessCallbackException, which marks the client closed and cleans up instead of
            // throwing to the caller.
            if (_stream == null) {
                try {
                    await SetNetworkStreamAsync().ConfigureAwait(false);
                } catch (Exception e) {
                    ProcessCallbackException(e);
                    return;
                }
            }

            // ConnectAsync returns without waiting for any message; each ListenAsync run schedules
            // the next.
            var _ = Task.Run(() => ListenAsync().ConfigureAwait(false)).ConfigureAwait(false);
        }

        void SetRemoteHostAndIP(string host)
        {
            _remoteHostname = host;
            // See whether host is an IP
            if (IPAddress.TryParse(host, out var ip)) {
                _remoteHostIP = ip.ToString();
                // See if hostname can be derived
                try {
                    _remoteHostname = Dns.GetHostEntry(ip).HostName;
                } catch {
                }
            } else {
                // Try to get IP from hostname
                try {
                    _remoteHostIP = Dns.GetHostEntry(host).AddressList[0].ToString();
                } catch {
                    _remoteHostIP = host;
                }
            }
        }

        /// <summary>
        /// Takes the IP from the accepted socket's remote endpoint and tries a reverse lookup for
        /// the name. With no address the lookup throws, is swallowed, and the name stays null.
        /// </summary>
        void SetRemoteHostAndIP(TcpClient remoteTcpClient)
        {
            IPAddress ipAddress = null;
            try {
                ipAddress = ((IPEndPoint)remoteTcpClient.Client.RemoteEndPoint)?.Address;
            } catch {
            }
            if (ipAddress != null) {
                try {
                    _remoteHostIP = ipAddress.ToString();
                } catch {
                }
            }
            try {
                _remoteHostname = Dns.GetHostEntry(ipAddress)?.HostName ?? _remoteHostname ?? _remoteHostIP;
            } catch {
            }
        }

        public string GetRemoteEndpointString(bool useHostIfAvailable = true)
        {
            if (_remoteEndpointStr == null) {
                var hostOrIP = (useHostIfAvailable && !_remoteHostname.IsNullOrWhitespace()) ? _remoteHostname : _remoteHostIP;
                _remoteEndpointStr = hostOrIP + ":" + _remotePort;
            }
            return _remoteEndpointStr;
        }

        /// <summary>
        /// Reads exactly one message. Every path that keeps the connection alive schedules a new
        /// ListenAsync on the pool, so receiving continues as a chain of tasks; any exception ends
        /// the chain in ProcessCallbackException.
        /// </summary>
        async Task ListenAsync()
        {
            if (ConfirmClosed()) {
                return;
            }

            try {

                // Reads go through this local copy; the _stream null checks below stop the read
                // once Cleanup has cleared the field.
                var stream = _stream;

                int version;
                // First need to get version (first two bytes of message)
                try {
                    try {
                        _logger?.Invoke(this, $"About to listen for version; client = {_remoteEndpoint}; local port = {_localPort}", null);
                    } catch {
                    }
                    if (_stream == null) {
                        throw new Exception("Stream is null");
                    }
                    // The two-byte value is passed to the header parser, which decides how to read
                    // the rest of the header.
                    version = await stream.GetInt16Async().ConfigureAwait(false);
                } catch (Exception e) {
                    throw new Exception($"Problem getting header version from bytes; msg = {e?.Message}", e);
                }
                MessageHeader header = null;
                try {
                    _logger?.Invoke(this, $"About to listen for header; client = {_remoteEndpoint}; local port = {_localPort}", null);
                    if (_stream == null) {
                        throw new Exception("Stream is null");
                    }
                    header = await MessageHeader.GetHeaderFromNetworkStreamAsync(version, stream).ConfigureAwait(false);
                } catch (Exception e) {
                    // Fallback when the parser rejects the version: if the high byte of the value
                    // read is 3, one more byte is read and a new version is built from the low
                    // byte plus that byte. Example: read 0x0305, next byte 0x02, new version
                    // 0x0502 on either byte order; then the header is parsed again.
                    bool throwEx = false;
                    if (e?.Message?.Contains("header version") == true && !e.Message.ToLower().Contains("stream is null")) {
                        if ((version >> 8) != 3) {
                            throwEx = true;
                        } else {
                            try {
                                if (_stream == null) {
                                    throw new Exception("Stream is null");
                                }
                                var versionLow = await stream.GetByteAsync().ConfigureAwait(false);
                                // Since using both byte 1 and 2, need to handle bit order between Little/Big Endian enviroments
                                //   - IPAddress.NetworkToHostOrder swaps Big/Little since network is Big but host is usually Little
                                //   - BitConverter.ToInt16 in different architectures returns either Big or Little Endian Int16 from bytes
                                version = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(new byte[] { (byte)version, versionLow }, 0));
                                header = await MessageHeader.GetHeaderFromNetworkStreamAsync(version, stream).ConfigureAwait(false);
                            } catch {
                                throwEx = true;
                            }
                        }
                    } else {
                        throwEx = true;
                    }
                    if (throwEx) {
                        throw new Exception($"Problem getting header from network stream; msg = {e?.Message}", e);
                    }
                }
                if (header == null) {
                    throw new Exception("Header is null");
                }

                int numBodyInstances = 0;
                int totalBodySize = 0;
                byte[][] bodyBytes = null;
                bool hasPoolArrays = false;
                // It's possible to have a body of zero size
                try {
                    // A header whose sizes cannot be read is treated as having no body.
                    numBodyInstances = header.BodyInstancesSizes?.Length ?? 0;
                    totalBodySize = header.TotalBodySize;
                } catch {
                }
                // A body of zero total size leaves bodyBytes null; instances of size 0 keep a null
                // entry.
                if (totalBodySize > 0 && numBodyInstances > 0) {
                    bodyBytes = new byte[numBodyInstances][];
                    for (int i = 0; i < numBodyInstances; ++i) {
                        try {
                            var bodyInstanceSize = header.BodyInstancesSizes[i];
                            _logger?.Invoke(this, $"About to get body instance {i} for {header.Topic}; size = {totalBodySize}; client = {_remoteEndpoint}; local port = {_localPort}", null);
                            if (bodyInstanceSize > 0) {
                                byte[] bodyInstanceBytes = null;
                                // A pooled array is used only when pooling is on, the instance
                                // reaches the threshold and the message type is in
                                // _arrayPoolMessageTypes; everything else gets a new array.
                                if (_usePoolArrays && bodyInstanceSize >= _poolArrayThresh && header != null && _arrayPoolMessageTypes.ContainsKey(header.MessageType)) {
                                    // The receiving pool is set up lazily on the first instance
                                    // that qualifies.
                                    if (!Message.ArrayPoolForReceivingSet) {
                                        Message.SetArrayPool(false);
                                    }
                                    try {
                                        bodyInstanceBytes = Message.ArrayPool?.Rent(bodyInstanceSize);
                                        if (bodyInstanceBytes != null) {
                                            hasPoolArrays = true;
                                        }
                                    } catch (OutOfMemoryException) {
                                        if (bodyInstanceBytes != null) {
                                            try {
                                                Message.ArrayPool.Return(bodyInstanceBytes, false);
                                            } catch {
                                            }
                                        }
                                        bodyInstanceBytes = new byte[bodyInstanceSize];
                                    }
                                } else {
                                    bodyInstanceBytes = new byte[bodyInstanceSize];
                                }
                                // Stored before the read, so the error path below can return it to
                                // the pool.
                                bodyBytes[i] = bodyInstanceBytes;
                                if (_stream == null) {
                                    throw new Exception("Stream is null");
                                }
                                await stream.GetBytesAsync(bodyInstanceBytes, bodyInstanceSize).ConfigureAwait(false);
                            }
                        } catch (Exception e) {
                            // Already rented arrays go back to the pool before the error is
                            // rethrown with the topic, instance index and header details.
                            if (hasPoolArrays) {
                                ReturnPoolArrays(bodyBytes);
                            }

                            var headerError = "";
                            try {
                                // No need to do this if stream was too slow, and there could be too many messages in stream, so blocking too long
                                headerError = (e?.Message?.Contains("too slow") == true) ? "(stream was too slow)" : header.ToPrettyJson();
                            } catch {
                            }

                            var topicError = "";
                            try {
                                topicError = header.Topic;
                            } catch {
                            }

                            throw new Exception($"Problem getting body bytes; topic = {topicError}; body instance = {i}; total body size (from header) = {totalBodySize}; header = {headerError}; local port = {_localPort}", e);
                        }
                    }
                }

                _logger?.Invoke(this, $"stats:client={_remoteEndpoint};bytes={header.HeaderSize + totalBodySize}", null);

                // Count taken once so the no-consumer check and the sync-id check below see the
                // same value.
                var syncRequestCount = _syncRequestIds.Count;
                // With no callback and no pending GetResponse call the message is dropped without
                // being rebuilt, and reading continues.
                if (_messageCallback == null && syncRequestCount == 0) {
                    if (hasPoolArrays) {
                        ReturnPoolArrays(bodyBytes);
                    }
                    var _ = Task.Run(() => ListenAsync().ConfigureAwait(false)).ConfigureAwait(false);
                    return;
                }

                _logger?.Invoke(this, $"About to reconstruct {header.Topic}; client = {_remoteEndpoint}; local port = {_localPort}", null);
                // The rebuilt message takes over bodyBytes, so pooled arrays are only returned
                // here on the failure paths.
                var msg = Message.ReconstructSerializedMessage(header, bodyBytes);
                if (msg == null) {
                    throw new Exception("Message is null for topic " + header.Topic);
                }
                if (hasPoolArrays) {
                    msg.SetPoolArrayThresh(_poolArrayThresh);
                }
                _logger?.Invoke(this, $"Serialized message reconstructed {header.Topic}; client = {_remoteEndpoint}; local port = {_localPort}", msg);

                // If this is synchronous and the message id is expected, then send back to synchronous response thread
                if (syncRequestCount > 0) {
                    // Only messages carrying a request id that is still registered are treated as
                    // replies; others, and replies after a timeout, fall through to normal
                    // delivery.
                    var requestId = msg.Metadata?.GetMetadataEntry("DRALELIO::SYNC_REQUEST_ID")?.ValueAsString;
                    if (requestId != null && _syncRequestIds.ContainsKey(requestId)) {
                        // The reply is parked for the polling GetResponse loop, and reading
                        // resumes at once instead of waiting for that loop.
                        _syncResponses?.AddOrUpdate(requestId, msg, (k, v) => msg);
                        // Don't wait - just send back to GetResponseAsync thread
                        _logger?.Invoke(this, $"Returning after setting sync response for {header.Topic}; client = {_remoteEndpoint}; local port = {_localPort}", null);
                        var dud = Task.Run(() => ListenAsync().ConfigureAwait(false)).ConfigureAwait(false);
                        return;
                    }
                }

                Exception asyncMessageCallbackException = null;
                // Delivery is chosen in this order: an active queue, a one-time flip to a queue
                // when the body size reaches _flipMessageSize, or a direct callback on this task.
                if (_queueMillis > 0) {
                    _logger?.Invoke(this, $"Enqueuing {header.Topic}; client = {_remoteEndpoint}; local port = {_localPort}", null);
                    _newMessages?.Enqueue(msg);
                } else if (_notFlipped && _flipMessageSize > 0 && totalBodySize >= _flipMessageSize) {
                    // Example: with _flipMessageSize 500, an 800-byte body starts the queue thread
                    // with _flipQueueMillis, enqueues this message first, and every later message
                    // takes the queue branch because _queueMillis is now positive.
                    _notFlipped = false;
                    _logger?.Invoke(this, $"Flipping to queue on topic {header.Topic} with body size {totalBodySize}; client = {_remoteEndpoint}; local port = {_localPort}", null);
                    _queueMillis = _flipQueueMillis;
                    _newMessages = new ConcurrentQueue<IMessage>();
                    var thread = new Thread(ProcessQueue) { IsBackground = true };
                    thread.Start();
                    _newMessages.Enqueue(msg);
                } else if (_messageCallback != null) {
                    try {
                        _messageCallback(this, msg);
                        _logger?.Invoke(this, $"Message callback completed for {header.Topic}; client = {_remoteEndpoint}; local port = {_localPort}", null);
                    } catch (Exception cbEx) {
                        asyncMessageCallbackException = cbEx;
                    }
                }

                // The next read is scheduled only after a successful callback or a deserialization
                // error; any other callback exception is rethrown to the outer catch, which closes
                // the client.
                if (asyncMessageCallbackException == null) {
                    var _ = Task.Run(() => ListenAsync().ConfigureAwait(false)).ConfigureAwait(false);
                } else {
                    var isDeserError = (asyncMessageCallbackException.Message?.Contains("Body deser error:") == true);
                    // For a deserialization error reading continues and the exception is still
                    // reported, but ProcessCallbackException leaves the client open.
                    if (isDeserError) {
                        var _ = Task.Run(() => ListenAsync().ConfigureAwait(false)).ConfigureAwait(false);
                    }
                    if (hasPoolArrays) {
                        ReturnPoolArrays(bodyBytes);
                    }
                    throw asyncMessageCallbackException;
                }
            } catch (Exception e) {
                ProcessCallbackException(e);
            }
        }

        /// <summary>
        /// Only arrays at least _poolArrayThresh long are returned, because shorter instances were
        /// allocated with new; nothing is returned unless pooling is on and the receive pool has
        /// been set.
        /// </summary>
        void ReturnPoolArrays(byte[][] bodyBytes)
        {
            if (!_usePoolArrays || bodyBytes == null || !Message.ArrayPoolForReceivingSet) {
                return;
            }
            foreach (var arr in bodyBytes) {
                if ((arr?.Length ?? 0) >= _poolArrayThresh) {
                    try {
                        Message.ArrayPool.Return(arr, false);
                    } catch {
                    }
                }
            }
        }

        /// <summary>
        /// Deserialization failures are recognized only by this text in the exception message.
        /// </summary>
        bool IsDeserError(Exception e)
        {
            return (e?.Message?.Contains("Body deser error:")) == true;
        }

        /// <summary>
        /// Deserialization errors are reported while the client stays open; any other error closes
        /// it under ClosedLock, reports it, and then runs Cleanup.
        /// </summary>
        void ProcessCallbackException(Exception e)
        {
            // Once closed no further errors are reported, so a closed client gives at most one
            // non-deserialization report.
            if (_closed) {
                return;
            }
            bool isDeserError = IsDeserError(e);
            if (!isDeserError) {
                lock (ClosedLock) {
                    if (_closed) {
                        return;
                    }
                    // The flag is set before the exception callback runs, so the callback already
                    // sees IsClosed() as true.
                    _closed = true;
                }
            }
            _exceptionCallback?.Invoke(this, e);
            if (!isDeserError) {
                Cleanup();
            }
        }

        /// <summary>
        /// A server-side client closes itself when its server reports closed or when that query
        /// throws; client-side instances only report the flag.
        /// </summary>
        bool ConfirmClosed()
        {
            try {
                if (_tcpServer != null && _tcpServer.IsClosed()) {
                    Close();
                }
            } catch {
                Close();
            }
            // If already closed, return true
            return _closed;
        }

        /// <summary>
        /// The order matters: connect, refresh the local endpoint, enable keep-alive, run TLS, size
        /// buffers, and set _stream last, so BlockIfInitializing only sees a stream that is ready.
        /// </summary>
        async Task SetNetworkStreamAsync()
        {
            Stream networkStream = null;
            if (_tcpClient == null) {
                return;
            }
            // Connects by the resolved host name, not the IP.
            await (_tcpClient?.ConnectAsync(_remoteHostname, _remotePort) ?? Task.CompletedTask).ConfigureAwait(false);
            try {
                _localHost = ((IPEndPoint)_tcpClient?.Client.LocalEndPoint)?.Address?.ToString();
            } catch {
            }
            try {
                _localPort = ((IPEndPoint)_tcpClient?.Client.LocalEndPoint)?.Port ?? -1;
            } catch {
            }
            try {
                _tcpClient?.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            } catch {
            }
            networkStream = _tcpClient?.GetStream();
            if (networkStream == null) {
                return;
            }
            try {
                if (_useTLS) {
                    networkStream = await GetSecureStream(networkStream as NetworkStream).ConfigureAwait(false);
                }
                if (networkStream != null) {
                    networkStream.ReadTimeout = InfiniteReadTimeout;
                }
            } catch {
                try {
                    networkStream?.Dispose();
                } catch {
                }
                // The stream is disposed and the error is rethrown to ConnectAsync, which reports
                // it and closes the client.
                throw;
            }

            // If receive buffer is too small, adjust it larger
            if ((_tcpClient?.ReceiveBufferSize ?? int.MaxValue) < MinReceiveBufferSize) {
                try { _tcpClient.ReceiveBufferSize = MinReceiveBufferSize; } catch { }
                try { _tcpClient.SendBufferSize = MinReceiveBufferSize; } catch { }
            }

            // If Cleanup cleared _tcpClient during the connect, the new stream is disposed and
            // _stream stays null.
            if (_tcpClient == null) {
                try {
                    networkStream?.Dispose();
                } catch {
                }
            } else if (networkStream != null) {
                _stream = new UpStream(networkStream, _tcpClient?.ReceiveBufferSize ?? MinReceiveBufferSize, MinReceiveBufferSize, 6144);
            }
        }

        /// <summary>
        /// The server role gets its certificate from the provider under a fixed lookup name, and
        /// the client role uses the same name as the target host.
        /// </summary>
        async Task<SslStream> GetSecureStream(NetworkStream stream)
        {
            string serverHostNameLookup = "UPTICKSECURESERVER";
            X509Certificate2 serverCertificate = null;
            // If our client is attempting to authenticate as a server, it needs a certificate
            if (_tcpServer != null) {
                if (_certificateProvider == null) {
                    throw new Exception("Attempting to get secure stream but certificate provider is null");
                }
                serverCertificate = _certificateProvider(serverHostNameLookup);
                if (serverCertificate == null) {
                    throw new Exception("Attempting to get secure stream but certificate provider returned a null certificate");
                }
            }
            var secureStream = new SslStream(stream, false, (sender, cert, chain, errs) => { return true; });
            // The handshake holds the write semaphore so no send can write to the stream while it
            // runs.
            await (_streamWriteMutexSlim?.WaitAsync() ?? Task.FromResult(true)).ConfigureAwait(false);
            try {
                // The first attempt offers both protocols; after any failure a second attempt on
                // the same SslStream offers Tls12 only, and if that fails too the underlying
                // stream is disposed and the error is rethrown.
                bool retryWithTls12 = false;
                try {
                    if (_tcpServer != null) {
                        await secureStream.AuthenticateAsServerAsync(serverCertificate, false, Tls13Protocol | SslProtocols.Tls12, false).ConfigureAwait(false);
                    }
                    // Else if our client is attempting to authenticate as a client, provide the specific target host and protocol support
                    else {
                        await secureStream.AuthenticateAsClientAsync(serverHostNameLookup, null, Tls13Protocol | SslProtocols.Tls12, false).ConfigureAwait(false);
                    }
                } catch {
                    retryWithTls12 = true;
                }
                if (retryWithTls12) {
                    try {
                        if (_tcpServer != null) {
                            await secureStream.AuthenticateAsServerAsync(serverCertificate, false, SslProtocols.Tls12, false).ConfigureAwait(false);
                        } else {
                            await secureStream.AuthenticateAsClientAsync(serverHostNameLookup, null, SslProtocols.Tls12, false).ConfigureAwait(false);
                        }
                    } catch {
                        try {
                            stream.Dispose();
                        } catch {
                        }
                        throw;
                    }
                }
            } finally {
                try {
                    _streamWriteMutexSlim?.Release();
                } catch {
                }
            }
            return secureStream;
        }

        /// <summary>
        /// Serializes and writes one message. Returns the message on success and null when it is
        /// not a Message, serializes to zero bytes or cannot take a reference; throws after closing
        /// the client when the write fails.
        /// </summary>
        public async Task<IMessage> SendMessageAsync(IMessage message, int timeoutInMillis = -1, Action<double> reportSendMillis = null)
        {
            // Registered on the timeout token, so a write that passes timeoutInMillis closes the
            // client.
            void writeTimeout() {
                Close();
                _logger?.Invoke(this, $"Timeout writing async topic {message.Topic}; client = {_remoteEndpoint}; local port = {_localPort}; timeoutInMillis = {timeoutInMillis}", null);
            }

            // Throws TimeoutException when the semaphore is not acquired in time. On any exception
            // it still advances _currAccessNum so the next ticket can proceed; it returns false
            // only when the client is closed and the error text contains "cannot be null".
            async Task<bool> waitForWriteAccess() {
                try {
                    if (!await (_streamWriteMutexSlim?.WaitAsync(timeoutInMillis) ?? Task.FromResult(true)).ConfigureAwait(false)) {
                        throw new TimeoutException($"Timeout getting lock to send {message.Topic}; client = {_remoteEndpoint}; local port = {_localPort}; timeoutInMillis = {timeoutInMillis}");
                    }
                    return true;
                } catch (Exception e) {
                    _currAccessNum++;
                    if (_closed && e?.Message?.Contains("cannot be null") == true) {
                        return false;
                    }
                    throw;
                }
            }

            // Waits for stream setup and throws if the client is closed or setup failed.
            ValidateConnection();

            var msg = message as Message;
            if (msg == null || message == null) {
                return null;
            }

            _logger?.Invoke(this, $"Getting lock to send {message.Topic} (message type = {message.MessageType}); client = {_remoteEndpoint}; local port = {_localPort}", null);
            // Tickets keep writes in the order callers reached this line, not the order they win
            // the semaphore.
            var thisAccessNum = Interlocked.Increment(ref _newAccessNum);
            if (!await waitForWriteAccess().ConfigureAwait(false)) {
                return null;
            }
            // A caller that wins the semaphore out of turn releases it and waits again. Example:
            // tickets 0, 1 and 2 are issued and _currAccessNum is 1; if ticket 2 gets the
            // semaphore first, it releases it until ticket 1 has written.
            while (thisAccessNum != _currAccessNum) {
                try {
                    _streamWriteMutexSlim?.Release();
                } catch {
                }
                if (_closed) {
                    _currAccessNum++;
                    throw new Exception("Tcp client is already closed");
                }
                if (!await waitForWriteAccess().ConfigureAwait(false)) {
                    return null;
                }
            }
            // Advancing here lets the next ticket through once the finally block releases the
            // semaphore.
            _currAccessNum++;
            if (_closed) {
                try {
                    _streamWriteMutexSlim?.Release();
                } catch {
                }
                throw new Exception("Tcp client is already closed");
            }

            byte[] sendBufferUsed = _sendBuffer;
            // Write to network stream
            try {
                _logger?.Invoke(this, $"About to serialize {message.Topic}; client = {_remoteEndpoint}; local port = {_localPort}", null);
                // Serialize may swap in a larger buffer through the ref argument and returns the
                // byte count to write; body encryption follows the message metadata.
                var size = msg.Serialize(msg.Metadata?.EncryptBodyInTransmission() ?? false, ref sendBufferUsed);
                if (size == 0) {
                    _logger?.Invoke(this, $"Message size is zero for {message.Topic}; client = {_remoteEndpoint}; local port = {_localPort}", null);
                    // The finally block still runs and releases the semaphore on this early
                    // return.
                    return null;
                }
                _logger?.Invoke(this, $"Writing async topic {message.Topic}; client = {_remoteEndpoint}; local port = {_localPort}; size = {size}", msg);
                if (_stream == null) {
                    throw new Exception("Stream is null");
                }
                var stream = _stream.NetworkStream;
                if (stream == null) {
                    throw new Exception("Network stream is null");
                }
                long begin = (reportSendMillis == null) ? 0 : Stopwatch.GetTimestamp();
                // A reference is held on the message for the duration of the write and released in
                // finally.
                if (!msg.RegisterNewRef()) {
                    _logger?.Invoke(this, $"Unable to register ref for topic {message.Topic}; client = {_remoteEndpoint}; local port = {_localPort}", null);
                    return null;
                }
                if (timeoutInMillis > 0) {
                    using (var cts = new CancellationTokenSource(timeoutInMillis)) {
                        using (cts.Token.Register(writeTimeout)) {
                            await stream.WriteAsync(sendBufferUsed, 0, size, cts.Token).ConfigureAwait(false);
                        }
                    }
                } else {
                    await stream.WriteAsync(sendBufferUsed, 0, size).ConfigureAwait(false);
                }
                if (reportSendMillis != null) {
                    try {
                        // begin is 0 when no reporter was given; timing is read only when one was.
                        reportSendMillis(begin.GetElapsedMillis());
                    } catch {
                    }
                }
                _logger?.Invoke(this, $"Completed writing async topic {message.Topic}; client = {_remoteEndpoint}; local port = {_localPort}", null);
                return message;
            } catch {
                // Any failure while serializing or writing closes the client before the exception
                // is rethrown.
                Close();
                throw;
            } finally {
                try {
                    msg?.RegisterRefRelease();
                    // Example: if Serialize grew the buffer to 131072 bytes it goes back to the
                    // pool; if it grew to 4096 bytes it becomes the new _sendBuffer.
                    if (sendBufferUsed != _sendBuffer) {
                        if ((sendBufferUsed?.Length ?? 0) > 0) {
                            // Large serialize buffers go back to the pool, smaller ones are kept for reuse
                            if (sendBufferUsed.Length > MaxRetainedSendBufferSize) {
                                try {
                                    Message.ArrayPool.Return(sendBufferUsed, false);
                                } catch {
                                }
                            } else {
                                _sendBuffer = sendBufferUsed;
                            }
                        }
                    }
                } catch {
                }
                try {
                    // Released last, after the buffer swap, so the next sender sees the updated
                    // _sendBuffer.
                    _streamWriteMutexSlim?.Release();
                } catch {
                }
            }
        }

        /// <summary>
        /// Builds a message from the body instances and delegates to SendMessageAsync(IMessage,
        /// int) without a send-time reporter.
        /// </summary>
        public async Task<IMessage> SendMessageAsync<T>(string topic, short messageType, T[] bodyInstances, MetadataCollection metadata = null, int timeoutInMillis = -1) where T : MessageBody, new()
        {
            var message = Message.CreateMessage(topic, messageType, bodyInstances, metadata);
            return await SendMessageAsync(message, timeoutInMillis).ConfigureAwait(false);
        }

        /// <summary>
        /// Wraps the single body in a one-element array.
        /// </summary>
        public async Task<IMessage> SendMessageAsync<T>(string topic, short messageType, T body, MetadataCollection metadata = null, int timeoutInMillis = -1) where T : MessageBody, new()
        {
            return await SendMessageAsync(topic, messageType, new T[] { body }, metadata, timeoutInMillis).ConfigureAwait(false);
        }

        public async Task<IMessage> SendMessageAsync(string topic, short messageType, MetadataCollection metadata = null, int timeoutInMillis = -1)
        {
            var message = Message.CreateMessage(topic, messageType, metadata);
            return await SendMessageAsync(message, timeoutInMillis).ConfigureAwait(false);
        }

        /// <summary>
        /// Request/response over the same connection: tags the message with a new uppercase Guid as
        /// its sync id, registers the id, sends, then polls every 25 ms until ListenAsync parks a
        /// matching reply or the timeout runs out.
        /// </summary>
        public async Task<IMessage> GetResponseAsync(IMessage message, int timeoutInMillis = 30000)
        {
            _logger?.Invoke(this, $"GetResponseAsync called; timeout = {timeoutInMillis}", message);
            var guid = Guid.NewGuid();
            string syncRequestId = guid.ToString().ToUpper();
            message.Metadata.SetAdminMetadata(new MetadataCollectionEntry("DRALELIO::SYNC_REQUEST_ID", syncRequestId));
            IMessage response = null;
            Exception asyncException = null;
            try {
                // If GetResponseAsync is (maliciously or erroneously) called directly before ConnectAsync, then call connect
                if (!_connectCalled) {
                    // Connects first when ConnectAsync was never called, so the reply has a
                    // listener.
                    await ConnectAsync().ConfigureAwait(false);
                }
                // Registered before sending, so a fast reply is not missed by ListenAsync.
                _syncRequestIds.AddOrUpdate(syncRequestId, false, (k, v) => false);
                await SendMessageAsync(message, timeoutInMillis).ConfigureAwait(false);
            } catch (Exception e) {
                asyncException = e;
            }

            if (asyncException == null) {
                int totalMillis = 0;
                // The timeout counts only the poll delays; e.g. 30000 ms allows up to 1200 checks.
                while (totalMillis < timeoutInMillis) {
                    await Task.Delay(_syncIncrementCheckInMillis).ConfigureAwait(false);
                    if (_syncResponses.TryRemove(syncRequestId, out response) || asyncException != null) {
                        break;
                    }
                    totalMillis += _syncIncrementCheckInMillis;
                }
            }

            // The id is removed on every path, so a reply that arrives later goes to normal
            // delivery.
            _syncRequestIds.TryRemove(syncRequestId, out _);

            if (asyncException != null) {
                response?.RegisterRefRelease();
                throw asyncException;
            }
            if (response == null) {
                throw new TimeoutException();
            }
            // The id entry is removed from the reply's metadata before it reaches the caller.
            response.Metadata.RemoveMetadataValue("DRALELIO::SYNC_REQUEST_ID");

            return response;
        }

        /// <summary>
        /// Builds the message and delegates to GetResponseAsync(IMessage, int).
        /// </summary>
        public async Task<IMessage> GetResponseAsync<T>(string topic, short messageType, T[] bodyInstances, MetadataCollection metadata = null, int timeoutInMillis = 30000) where T : MessageBody, new()
        {
            var message = Message.CreateMessage(topic, messageType, bodyInstances, metadata);
            return await GetResponseAsync(message, timeoutInMillis).ConfigureAwait(false);
        }

        public async Task<IMessage> GetResponseAsync<T>(string topic, short messageType, T body, MetadataCollection metadata = null, int timeoutInMillis = 30000) where T : MessageBody, new()
        {
            return await GetResponseAsync(topic, messageType, new T[] { body }, metadata, timeoutInMillis).ConfigureAwait(false);
        }

        public async Task<IMessage> GetResponseAsync(string topic, short messageType, MetadataCollection metadata = null, int timeoutInMillis = 30000)
        {
            var message = Message.CreateMessage(topic, messageType, metadata);
            return await GetResponseAsync(message, timeoutInMillis).ConfigureAwait(false);
        }

        /// <summary>
        /// Blocking variant: the connect and send run on a pool thread while the calling thread
        /// sleeps in 25 ms steps and checks for the parked reply.
        /// </summary>
        public IMessage GetResponseSync(IMessage message, int timeoutInMillis = 30000)
        {
            _logger?.Invoke(this, $"GetResponseSync called; timeout = {timeoutInMillis}", message);
            var guid = Guid.NewGuid();
            string syncRequestId = guid.ToString().ToUpper();
            message.Metadata.SetAdminMetadata(new MetadataCollectionEntry("DRALELIO::SYNC_REQUEST_ID", syncRequestId));
            IMessage response = null;

            Exception asyncException = null;
            // A failed send stores its exception here, which ends the polling loop on its next
            // check.
            var _ = Task.Run(async () => {
                try {
                    // If GetResponseSync is (maliciously or erroneously) called directly before ConnectAsync, then call connect
                    if (!_connectCalled) {
                        await ConnectAsync().ConfigureAwait(false);
                    }
                    _syncRequestIds.AddOrUpdate(syncRequestId, false, (k, v) => false);
                    await SendMessageAsync(message, timeoutInMillis).ConfigureAwait(false);
                } catch (Exception e) {
                    asyncException = e;
                }
            }).ConfigureAwait(false);

            int totalMillis = 0;
            while (totalMillis < timeoutInMillis) {
                Thread.Sleep(_syncIncrementCheckInMillis);
                if (_syncResponses.TryRemove(syncRequestId, out response) || asyncException != null) {
                    break;
                }
                totalMillis += _syncIncrementCheckInMillis;
            }

            // Removed on every path so a late reply is not parked for a caller that has already
            // returned.
            _syncRequestIds.TryRemove(syncRequestId, out var _);

            if (asyncException != null) {
                response?.RegisterRefRelease();
                throw asyncException;
            }
            if (response == null) {
                throw new TimeoutException();
            }
            // The id entry is removed from the reply's metadata, as in the async variant.
            response.Metadata.RemoveMetadataValue("DRALELIO::SYNC_REQUEST_ID");

            return response;
        }

        /// <summary>
        /// Builds the message and delegates to GetResponseSync(IMessage, int).
        /// </summary>
        public IMessage GetResponseSync<T>(string topic, short messageType, T[] bodyInstances, MetadataCollection metadata = null, int timeoutInMillis = 30000) where T : MessageBody, new()
        {
            var message = Message.CreateMessage(topic, messageType, bodyInstances, metadata);
            return GetResponseSync(message, timeoutInMillis);
        }

        public IMessage GetResponseSync<T>(string topic, short messageType, T body, MetadataCollection metadata = null, int timeoutInMillis = 30000) where T : MessageBody, new()
        {
            return GetResponseSync(topic, messageType, new T[] { body }, metadata, timeoutInMillis);
        }

        public IMessage GetResponseSync(string topic, short messageType, MetadataCollection metadata = null, int timeoutInMillis = 30000)
        {
            var message = Message.CreateMessage(topic, messageType, metadata);
            return GetResponseSync(message, timeoutInMillis);
        }

        /// <summary>
        /// The local endpoint values are read from the socket after connect or accept and stay
        /// null/-1 when it was not available.
        /// </summary>
        public string LocalHost => _localHost;
        public int LocalPort => _localPort;
        public string RemoteHostName => _remoteHostname;
        public string RemoteHostIP => _remoteHostIP;
        public int RemotePort => _remotePort;
        /// <summary>
        /// True for a client-side instance built with useTLS, or a server-side instance given a
        /// certificate provider.
        /// </summary>
        public bool IsSecure() => _useTLS;

        /// <summary>
        /// Called by the server-side constructor and before every send; waiting comes first so
        /// setup failures surface before the closed check.
        /// </summary>
        void ValidateConnection()
        {
            BlockIfInitializing();
            ThrowIfClosed();
        }

        /// <summary>
        /// Polls for _stream in 25 ms steps; after 500 ms waited the step becomes 100 ms, after
        /// 2500 ms it becomes 250 ms, and it throws once 15000 ms are reached. A closed client
        /// stops waiting, and a stored setup error is thrown once and then cleared.
        /// </summary>
        void BlockIfInitializing()
        {
            int totalWaited = 0;
            var wait = InitializeWaitInMilliseconds;
            while (!_closed && _stream == null) {
                if (totalWaited >= (InitializeWaitInMilliseconds * 20)) {
                    wait = InitializeWaitInMilliseconds * ((totalWaited >= (InitializeWaitInMilliseconds * 100)) ? 10 : 4);
                }
                Thread.Sleep(wait);
                totalWaited += wait;
                if (totalWaited >= MaxTotalInitializeWaitInMilliseconds) {
                    throw new Exception("Unable to connect to remote host");
                }
            }
            if (_serverInitException != null) {
                var e = _serverInitException;
                _serverInitException = null;
                throw e;
            }
        }

        void ThrowIfClosed()
        {
            if (_closed) {
                throw new Exception("Tcp client is already closed");
            }
        }

        /// <summary>
        /// Only the caller that switches _closed from false to true runs Cleanup; concurrent or
        /// repeat calls return without doing anything.
        /// </summary>
        public void Close()
        {
            if (_closed) {
                return;
            }

            _logger?.Invoke(this, "About to close client", null);
            lock (ClosedLock) {
                if (_closed) {
                    return;
                }
                _closed = true;
            }

            Cleanup();
        }

        /// <summary>
        /// Each teardown step has its own try, so one failing step does not stop the rest: parked
        /// responses are released, the send side is shut down, and then the stream and socket are
        /// disposed.
        /// </summary>
        void Cleanup()
        {
            // Clean up waiting synchronous responses that haven't yet timed out (or might never time out, since client is being closed)
            while ((_syncResponses?.Count ?? 0) > 0) {
                // Takes any remaining entry and removes it by key until the dictionary is empty.
                var keyValuePair = _syncResponses?.FirstOrDefault() ?? new KeyValuePair<string, IMessage>();
                if (_syncResponses?.TryRemove(keyValuePair.Key ?? string.Empty, out IMessage rem) ?? false) {
                    try {
                        rem?.RegisterRefRelease();
                    } catch {
                    }
                }
            }

            try {
                // The send side is shut down before the stream and socket are disposed.
                _tcpClient.Client.Shutdown(SocketShutdown.Send);
            } catch {
            }
            try {
                _stream?.Dispose();
            } catch {
            }
            try {
                _tcpClient.Client.Close();
            } catch {
            }
            try {
                _tcpClient.Client.Dispose();
            } catch {
            }
            try {
                _tcpClient.Close();
            } catch {
            }
            try {
                _tcpClient.Dispose();
            } catch {
            }
            _tcpServer = null;
            _tcpClient = null;
            _stream = null;
            // With a queue thread running the callbacks are kept, because ProcessQueue still
            // delivers or releases queued messages and clears them itself when it exits.
            if (_queueMillis == 0) {
                _messageCallback = null;
                _exceptionCallback = null;
            }
            _certificateProvider = null;

            // The field is cleared before the release, so code that wakes up sees null; the
            // release lets one blocked waiter continue and the semaphore is then disposed.
            var semSlim = _streamWriteMutexSlim;
            _streamWriteMutexSlim = null;
            try {
                semSlim?.Release();
            } catch {
            }
            try {
                semSlim?.Dispose();
            } catch {
            }
        }

        public bool IsClosed()
        {
            return _closed;
        }

        /// <summary>
        /// Disposing the client is the same as closing it.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}

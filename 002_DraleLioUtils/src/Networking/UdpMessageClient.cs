/*
 * Sends and receives message datagrams over UDP to one remote endpoint, either on a socket of its
 * own or, when created by a UdpMessageServer, on a socket owned by that server. ConnectAsync
 * starts a chain of receives in which each datagram triggers the next receive before it is parsed.
 * A parsed message goes either to the message callback or, if it carries the id of a pending
 * request, to the sync response table. GetResponseAsync and GetResponseSync stamp a new request id
 * on a message, register it, send it and poll that table until the reply arrives or the timeout
 * runs out. Any receive or handling error closes the client once and reports it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Networking
{
    public class UdpMessageClient : IMessageClient, IDisposable
    {
        // local resources - sockets, handlers
        private readonly UdpMessageServer _udpServer = null;
        private readonly UdpClient _udpClient = null;
        private IPEndPoint _remoteEndpoint = null;
        private string _remoteHost = null;
        private readonly int _remotePort;
        private readonly Action<UdpMessageClient, IMessage> _messageCallback;
        private readonly Action<UdpMessageClient, Exception> _exceptionCallback;

        // other global (to class) variables
        private bool _connectCalled = false;
        private readonly object ClosedLock = new object();
        private bool _closed = false;
        private readonly int _poolArrayThresh = 0;
        private readonly bool _usePoolArrays = false;
        private string _remoteEndpointStr;

        // sync request check variables
        private readonly int _syncIncrementCheckInMillis = 25;
        /// <summary>
        /// Ids of requests still waiting for a reply. ListenAsync checks incoming messages against
        /// these keys.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _syncRequestIds = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Replies matched to a pending id, held until the waiting call removes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, IMessage> _syncResponses = new ConcurrentDictionary<string, IMessage>();

        //private server constructor
        private UdpMessageClient(UdpMessageServer udpServer, Action<UdpMessageClient, IMessage> messageCallback, Action<UdpMessageClient, Exception> exceptionCallback, int poolArrayThresh = 0)
        {
            _udpServer = udpServer;
            _messageCallback = messageCallback;
            _exceptionCallback = exceptionCallback;
            _poolArrayThresh = Math.Max(0, poolArrayThresh);
            _usePoolArrays = _poolArrayThresh > Message.MinPoolArrayThresh;
        }

        //client constructors
        //default constructor with provided host as either host name or ip address
        public UdpMessageClient(string remoteHost, int remotePort, Action<UdpMessageClient, IMessage> messageCallback = null, Action<UdpMessageClient, Exception> exceptionCallback = null, int poolArrayThresh = 0) : this(null, messageCallback, exceptionCallback, poolArrayThresh)
        {
            _remoteHost = remoteHost;
            SetRemoteHost(remoteHost);
            _remotePort = remotePort;
            SetRemoteIp(remoteHost);

            // Binding to port 0 lets the OS pick a local port, so receives can start before
            // anything has been sent.
            _udpClient = new UdpClient
            {
                EnableBroadcast = true,
                Ttl = 255
            };
            _udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            try
            {
                _udpClient.AllowNatTraversal(true);
            }
            catch { }
        }
        //private constructor called by server
        private UdpMessageClient(UdpMessageServer udpServer, IPAddress remoteIp, int remotePort, Action<UdpMessageClient, IMessage> messageCallback, Action<UdpMessageClient, Exception> exceptionCallback, int poolArrayThresh = 0) : this(udpServer, messageCallback, exceptionCallback, poolArrayThresh)
        {
            // No reverse lookup is done for the broadcast address, so _remoteHost stays null in
            // that case.
            if (remoteIp != IPAddress.Broadcast)
            {
                SetRemoteHost(remoteIp); //try to get host and set if possible
            }
            _remotePort = remotePort;
            _remoteEndpoint = new IPEndPoint(remoteIp, remotePort); //use known remote endpoint for communications
        }
        //public constructor using remote ip address, say if you want to cache for multiple communications with same endpoint - will try and get host name
        public UdpMessageClient(IPAddress remoteIp, int remotePort, Action<UdpMessageClient, IMessage> messageCallback = null, Action<UdpMessageClient, Exception> exceptionCallback = null, int poolArrayThresh = 0) : this(null, remoteIp, remotePort, messageCallback, exceptionCallback, poolArrayThresh)
        {
            _udpClient = new UdpClient
            {
                EnableBroadcast = true,
                Ttl = 255
            };
            _udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            try
            {
                _udpClient.AllowNatTraversal(true);
            }
            catch { }
        }
        //private constructor for use by server connected client
        internal UdpMessageClient(IPAddress remoteIp, int remotePort, UdpClient udpClient, UdpMessageServer udpServer, Action<UdpMessageClient, IMessage> messageCallback, Action<UdpMessageClient, Exception> exceptionCallback, int poolArrayThresh = 0) : this(udpServer, remoteIp, remotePort, messageCallback, exceptionCallback, poolArrayThresh)
        { 
            _udpClient = udpClient;
        }


        public void SetFlipToQueue(int flipMessageSize, int queueMillis)
        {
            /*
             * this is not supported for udp - this class will always manage its own queue to be able to end queue processing when there are no more messages in the queue
             */
        }


        /// <summary>
        /// A literal IP is turned into a host name through reverse DNS. Any other value is kept as
        /// the host name only if none was set before.
        /// </summary>
        private void SetRemoteHost(string host)
        {
            if (IPAddress.TryParse(host, out IPAddress ipAddress))
            {
                SetRemoteHost(ipAddress);
            }
            else
            {
                _remoteHost = _remoteHost ?? host;
            }
        }
        private void SetRemoteHost(IPAddress remoteIp)
        {
            string hostName = null;
            try
            {
                // A failed or empty lookup falls back to the IP's text form.
                hostName = Dns.GetHostEntry(remoteIp).HostName;
            }
            catch { }
            _remoteHost = string.IsNullOrWhiteSpace(hostName) ? remoteIp.ToString() : hostName;
        }
        private void SetRemoteIp(string host)
        {
            // Takes the first resolved IPv4 address, the family of the socket. When DNS gives
            // none, falls back to parsing the host as a literal IP. If neither works, sends go by
            // host name.
            IPAddress ipAdx = Dns.GetHostAddresses(host)?.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipAdx == null && !IPAddress.TryParse(host, out ipAdx))
            {
                return;
            }
            // An endpoint that is already set is kept.
            _remoteEndpoint = _remoteEndpoint ?? new IPEndPoint(ipAdx, _remotePort);
        }
        public string GetRemoteEndpointString(bool useHostIfAvailable = true)
        {
            // The string is built on the first call and cached. Later calls return it unchanged,
            // whatever useHostIfAvailable they pass.
            if (_remoteEndpointStr == null)
            {
                string host = useHostIfAvailable && !RemoteHostName.IsNullOrWhitespace() ? RemoteHostName : RemoteHostIP;
                _remoteEndpointStr = host + ":" + _remotePort;
            }
            return _remoteEndpointStr;
        }

        public async Task ConnectAsync()
        {
            if (_connectCalled)
            {
                return;
            }
            // The flag is set before the closed check, so a call made while closed also turns
            // later calls into no-ops.
            _connectCalled = true;
            if (ConfirmClosed())
            {
                return;
            }
            // The listen loop runs on the thread pool without being awaited, so ConnectAsync
            // returns at once.
            var _ = Task.Run(() => ListenAsync().ConfigureAwait(false)).ConfigureAwait(false);
        }

        private async Task ListenAsync()
        {
            if (ConfirmClosed())
            {
                return;
            }

            UdpReceiveResult result;
            try
            {
                //wait before restarting to relisten in case there is an exception (NOTE: if server then this will not complete until new listens are started - if not server it will complete right after the fist net receive)
                result = await _udpClient.ReceiveAsync().ConfigureAwait(false);

                // The next receive is started before this datagram is handled, so a slow callback
                // does not stall reception.
                var _ = Task.Run(() => ListenAsync().ConfigureAwait(false)).ConfigureAwait(false);

                int syncCount = _syncRequestIds.Count;
                // With no callback and no pending request, the datagram is dropped unparsed.
                if (_messageCallback == null && syncCount == 0)
                {
                    //nothing to do with messages, no sync callbacks
                    return;
                }

                //construct message
                byte[] resultBuffer = result.Buffer;
                MessageHeader header = MessageHeader.GetHeaderFromByteArray(resultBuffer);
                // The body is the rest of the datagram after the header. For example, a 1000-byte
                // datagram with a 40-byte header gives a 960-byte span starting at offset 40.
                int bodyLength = resultBuffer.Length - header.HeaderSize;
                IMessage msg = Message.ReconstructSerializedMessage(header, new ReadOnlySpan<byte>(resultBuffer, header.HeaderSize, bodyLength), _poolArrayThresh);

                if (syncCount > 0)
                {
                    string syncRequestId = msg.Metadata.GetMetadataEntry("DRALELIO::SYNC_REQUEST_ID")?.ValueAsString;
                    // A reply to a pending request is stored for the waiting caller and is not
                    // passed to the message callback.
                    if (syncRequestId != null && _syncRequestIds.ContainsKey(syncRequestId))
                    {
                        _syncResponses.AddOrUpdate(syncRequestId, msg, (k, v) => msg);
                        return;
                    }
                }
                _messageCallback?.Invoke(this, msg);
            }
            catch (Exception x)
            {
                // Errors from receiving, parsing or the callback all close the client. The lock
                // makes only the first one report and run Cleanup.
                lock (ClosedLock)
                {
                    if (_closed)
                    {
                        return;
                    }
                    _closed = true;
                }
                _exceptionCallback?.Invoke(this, x);
                Cleanup();
            }
        }

        /// <summary>
        /// A client owned by a server that has closed closes itself before reporting its state.
        /// </summary>
        private bool ConfirmClosed()
        {
            if (_udpServer != null && _udpServer.IsClosed())
            {
                Close();
            }
            return _closed;
        }

        public async Task<IMessage> SendMessageAsync(IMessage message, int timeoutInMillis = -1, Action<double> reportSendMillis = null)
        {
            CheckIfClosed();
            // Anything that is not a Message returns null and nothing is sent. The same happens
            // when the reference cannot be registered or serialization gives 0 bytes.
            if (!(message is Message msg) || msg == null)
            {
                return null;
            }
            bool encryptBody = msg.Metadata?.EncryptBodyInTransmission() ?? false;
            byte[] buffer = null;
            int size;
            try
            {
                if (!msg.RegisterNewRef())
                {
                    return null;
                }
                else if ((size = msg.Serialize(encryptBody, ref buffer)) == 0)
                {
                    return null;
                }
                long startTimestamp = reportSendMillis == null ? 0 : Stopwatch.GetTimestamp();
                await SendBytesAsync(buffer, size).ConfigureAwait(false);
                if (reportSendMillis != null)
                {
                    // Errors thrown by the timing callback are swallowed so that they cannot fail
                    // a send that already completed.
                    try
                    {
                        reportSendMillis(startTimestamp.GetElapsedMillis());
                    }
                    catch { }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                msg.RegisterRefRelease();
                // Only buffers larger than Message.SendMaxNonPoolSize are returned to
                // Message.ArrayPool, and a failed return is ignored.
                if (buffer?.Length > Message.SendMaxNonPoolSize)
                {
                    try
                    {
                        Message.ArrayPool.Return(buffer, false);
                    }
                    catch { }
                }
            }
            return message;
        }
        public async Task<IMessage> SendMessageAsync<T>(string topic, short messageType, T[] bodyInstances, MetadataCollection metadata = null, int timeoutInMillis = -1) where T : MessageBody, new()
        {
            var message = Message.CreateMessage(topic, messageType, bodyInstances, metadata);
            return await SendMessageAsync(message, timeoutInMillis).ConfigureAwait(false);
        }
        public async Task<IMessage> SendMessageAsync<T>(string topic, short messageType, T body, MetadataCollection metadata = null, int timeoutInMillis = -1) where T : MessageBody, new()
        {
            return await SendMessageAsync(topic, messageType, new T[] { body }, metadata).ConfigureAwait(false);
        }
        public async Task<IMessage> SendMessageAsync(string topic, short messageType, MetadataCollection metadata = null, int timeoutInMillis = -1)
        {
            var msg = Message.CreateMessage(topic, messageType, metadata);
            return await SendMessageAsync(msg).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a message and waits for the datagram that carries the same request id back. The id
        /// is a new upper-case GUID.
        /// </summary>
        public async Task<IMessage> GetResponseAsync(IMessage message, int timeoutInMillis = 30000)
        {
            //create synchronous messaging request id
            string syncRequestId = Guid.NewGuid().ToString().ToUpper();
            message.Metadata.SetAdminMetadata(new MetadataCollectionEntry("DRALELIO::SYNC_REQUEST_ID", syncRequestId));
            IMessage response = null;
            Exception asyncException = null;
            try
            {
                if (!_connectCalled)
                {
                    //probably not necessary with this listener setup, but just for safety a call is made to ConnectAsync to start a receive on the client socket
                    await ConnectAsync().ConfigureAwait(false);
                }
                // The id is registered before sending, so a reply that arrives quickly is
                // recognised by ListenAsync and not given to the message callback.
                _syncRequestIds.AddOrUpdate(syncRequestId, false, (k, v) => false); //set to false to denote it WAP (Waiting for Response)
                await SendMessageAsync(message, timeoutInMillis).ConfigureAwait(false);
            }
            catch (Exception x)
            {
                asyncException = x;
            }
            if (asyncException == null)
            {
                int totalMillis = 0;
                // Polls every 25 ms, with the first check after the first delay. A 30000 ms
                // timeout allows up to 1200 checks, and a timeout of 0 or less skips the loop and
                // ends in TimeoutException.
                while (totalMillis < timeoutInMillis)
                {
                    await Task.Delay(_syncIncrementCheckInMillis).ConfigureAwait(false);
                    if (_syncResponses.TryRemove(syncRequestId, out response) || asyncException != null)
                    {
                        break;
                    }
                    totalMillis += _syncIncrementCheckInMillis;
                }
            }
            // The id is removed on every path, so a reply arriving after the timeout goes to the
            // message callback.
            _syncRequestIds.TryRemove(syncRequestId, out _);
            if (asyncException != null)
            {
                throw asyncException;
            }
            if (response == null)
            {
                throw new TimeoutException();
            }
            // The internal id is stripped so the caller sees only its own metadata.
            response.Metadata.RemoveMetadataValue("DRALELIO::SYNC_REQUEST_ID");
            return response;
        }
        public async Task<IMessage> GetResponseAsync<T>(string topic, short messageType, T[] bodyInstances, MetadataCollection metadata = null, int timeoutInMillis = 30000) where T : MessageBody, new()
        {
            IMessage msg = Message.CreateMessage(topic, messageType, bodyInstances, metadata);
            return await GetResponseAsync(msg, timeoutInMillis).ConfigureAwait(false);
        }
        public async Task<IMessage> GetResponseAsync<T>(string topic, short messageType, T body, MetadataCollection metadata = null, int timeoutInMillis = 30000) where T : MessageBody, new()
        {
            return await GetResponseAsync(topic, messageType, new T[] { body }, metadata, timeoutInMillis).ConfigureAwait(false);
        }
        public async Task<IMessage> GetResponseAsync(string topic, short messageType, MetadataCollection metadata = null, int timeoutInMillis = 30000)
        {
            IMessage msg = Message.CreateMessage(topic, messageType, metadata);
            return await GetResponseAsync(msg, timeoutInMillis).ConfigureAwait(false);
        }


        /// <summary>
        /// Blocking form of GetResponseAsync. Connecting, registering and sending run on the thread
        /// pool while the calling thread sleeps between checks of the response table.
        /// </summary>
        public IMessage GetResponseSync(IMessage message, int timeoutInMillis = 30000)
        {
            //create synchronous messaging request id
            string syncRequestId = Guid.NewGuid().ToString().ToUpper();
            message.Metadata.SetAdminMetadata(new MetadataCollectionEntry("DRALELIO::SYNC_REQUEST_ID", syncRequestId));
            IMessage response = null;
            Exception asyncException = null;
            //note Task.Run prevents the .ConfigureAwaits from getting back to the current synchronz\ation context set by this method call so the future async continuation doesnt get blocked
            var _ = Task.Run(async () =>
            {
                try
                {
                    if (!_connectCalled)
                    {
                        //probably not necessary with this listener setup, but just for safety a call is made to ConnectAsync to start a receive on the client socket
                        await ConnectAsync().ConfigureAwait(false);
                    }
                    _syncRequestIds.AddOrUpdate(syncRequestId, false, (k, v) => false); //set to false to denote it WAP (Waiting for Response)
                    await SendMessageAsync(message, timeoutInMillis).ConfigureAwait(false);
                }
                catch (Exception x)
                {
                    // A failed send is captured here and rethrown on the calling thread once the
                    // polling loop sees it.
                    asyncException = x;
                }
            }).ConfigureAwait(false);
            int totalMillis = 0;
            while (totalMillis < timeoutInMillis)
            {
                Thread.Sleep(_syncIncrementCheckInMillis);
                if (_syncResponses.TryRemove(syncRequestId, out response) || asyncException != null)
                {
                    break;
                }
                totalMillis += _syncIncrementCheckInMillis;
            }
            _syncRequestIds.TryRemove(syncRequestId, out var _);
            if (asyncException != null)
            {
                throw asyncException;
            }
            if (response == null)
            {
                throw new TimeoutException();
            }
            response.Metadata.RemoveMetadataValue("DRALELIO::SYNC_REQUEST_ID");
            return response;
        }
        public IMessage GetResponseSync<T>(string topic, short messageType, T[] bodyInstances, MetadataCollection metadata = null, int timeoutInMillis = 30000) where T : MessageBody, new()
        {
            IMessage msg = Message.CreateMessage(topic, messageType, bodyInstances, metadata);
            return GetResponseSync(msg, timeoutInMillis);
        }
        public IMessage GetResponseSync<T>(string topic, short messageType, T body, MetadataCollection metadata = null, int timeoutInMillis = 30000) where T : MessageBody, new()
        {
            return GetResponseSync(topic, messageType, new T[] { body }, metadata, timeoutInMillis);
        }
        public IMessage GetResponseSync(string topic, short messageType, MetadataCollection metadata = null, int timeoutInMillis = 30000)
        {
            IMessage msg = Message.CreateMessage(topic, messageType, metadata);
            return GetResponseSync(msg, timeoutInMillis);
        }


        /// <summary>
        /// Uses the resolved endpoint when there is one. Otherwise UdpClient resolves the host name
        /// and port on each send.
        /// </summary>
        private async Task<int> SendBytesAsync(byte[] bytes, int size)
        {
            if (_remoteEndpoint != null)
            {
                return await _udpClient.SendAsync(bytes, size, _remoteEndpoint).ConfigureAwait(false);
            }
            else
            {
                return await _udpClient.SendAsync(bytes, size, _remoteHost, _remotePort).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// With the Any:0 bind these report the wildcard address and the port the OS picked.
        /// </summary>
        public string LocalHost => ((IPEndPoint)_udpClient.Client.LocalEndPoint).Address.ToString();

        public int LocalPort => ((IPEndPoint)_udpClient.Client.LocalEndPoint).Port;

        public string RemoteHostName
        {
            get
            {
                try
                {
                    var conn = (IPEndPoint)_udpClient.Client.RemoteEndPoint;
                    return Dns.GetHostEntry(conn.Address).HostName;
                }
                catch
                {
                    //will return the _remoteHost that was built by hydrating ip address to a host name at construction, because after close this all isnt available
                    return _remoteHost;
                }
            }
        }

        public string RemoteHostIP
        {
            get
            {
                try
                {
                    var conn = (IPEndPoint)_udpClient.Client.RemoteEndPoint;
                    return conn.Address.ToString();
                }
                catch
                {
                    //_remoteEndpoint is never null even when set to any/broadcast, but will be null when created from remote host processing since the ip address isnt know yet  (implicit conversion)
                    return _remoteEndpoint?.Address?.ToString();
                }
            }
        }

        public int RemotePort
        {
            get
            {
                try
                {
                    var conn = (IPEndPoint)_udpClient.Client.RemoteEndPoint;
                    return conn.Port;
                }
                catch
                {
                    //will return the _remotePort that was built off construction, because after close this all isnt available
                    return _remotePort;
                }
            }
        }

        public bool IsSecure() => false;

        /// <summary>
        /// Throws a plain Exception, not ObjectDisposedException.
        /// </summary>
        private void CheckIfClosed()
        {
            if (_closed)
            {
                throw new Exception("Udp client is already closed");
            }
        }
        public void Close()
        {
            // The lock makes Cleanup run only once, even when Close races with a receive failure.
            lock (ClosedLock)
            {
                if (_closed)
                {
                    return;
                }
                _closed = true;
            }
            Cleanup();
        }

        private void Cleanup()
        {
            // The owning server is told to forget this endpoint before the server-shared socket
            // check below.
            if (_remoteEndpoint != null)
            {
                _udpServer?.ForgetEndpoint(_remoteEndpoint);
            }
            // A server-owned client shares the server's own socket, which only the server closes.
            if (_udpServer != null)
            {
                return;
            }
            try
            {
                // Shutting down the send side is best effort, and the socket is disposed even if
                // it fails.
                _udpClient.Client.Shutdown(SocketShutdown.Send);
            }
            catch { }
            _udpClient.Client.Dispose();
            _udpClient.Dispose();
        }

        public bool IsClosed()
        {
            return _closed;
        }

        public void Dispose()
        {
            Close();
        }
    }
}

/*
 * Receives UDP datagrams on a bound local endpoint and passes each one, decoded into a message, to
 * the callback given to Start. Start records the callbacks once and calls StartListener, which
 * creates and binds the UdpClient and begins a receive loop in ReceiveMessagesAsync that restarts
 * itself for every datagram. Each sender's endpoint maps to one UdpMessageClient in a concurrent
 * dictionary, so later datagrams from the same sender get the same client object. Close sets the
 * closed flag once and disposes the socket, which ends the loop and stops error reporting.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace DraleLio.Utils.Networking
{
    public class UdpMessageServer : IMessageServer
    {
        private readonly IPAddress _ipAddress;
        private readonly int       _port;

        private UdpClient _udpListener;

        private readonly object StartLock         = new object();
        private readonly object StartListenerLock = new object();
        private readonly object ClosedLock        = new object();

        private Action<UdpMessageClient, IMessage>    _messageCallback;
        private int                                   _queueMillis;
        private Action<UdpMessageClient, Exception>   _exceptionCallback;
        private bool                                  _started;
        private bool                                  _closed;
        private int                                   _flipMessageSize, _flipQueueMillis, _poolArrayThresh;
        private Action<IMessageClient, string, IMessage> _logger;

        readonly ConcurrentDictionary<string, UdpMessageClient> _udpClients = new ConcurrentDictionary<string, UdpMessageClient>();

        public UdpMessageServer(IServerConfig config)
        {
            _port = config.SocketPort;
            if(string.IsNullOrWhiteSpace(config.LocalIpAddress) || !IPAddress.TryParse(config.LocalIpAddress, out _ipAddress))
            {
                // An empty or unparsable LocalIpAddress falls back to IPAddress.Any, the IPv4
                // wildcard, so the socket listens on every IPv4 interface.
                _ipAddress = IPAddress.Any;
            }
        }


        /// <summary>
        /// Clamps the size to at least 500 and the millisecond value to 1..10000; for example (100,
        /// 0) stores 500 and 1, and (800, 25000) stores 800 and 10000.
        /// </summary>
        public void SetFlipToQueue(int flipMessageSize, int queueMillis)
        {
            _flipMessageSize = Math.Max(500, flipMessageSize);
            _flipQueueMillis = Math.Max(1,   Math.Min(10000, queueMillis));
        }
        public void SetPoolArrayThresh(int poolArrayThresh)
        {
            // A threshold below Message.MinPoolArrayThresh is ignored and the previous value,
            // initially 0, is kept for decoding.
            if(poolArrayThresh >= Message.MinPoolArrayThresh)
            {
                _poolArrayThresh = poolArrayThresh;
            }
        }


        private async void ReceiveMessagesAsync()
        {
            // After Close the pending receive fails on the disposed socket, the catch below calls
            // back in, and this check ends the loop.
            if(_closed) return;
            UdpReceiveResult result = default(UdpReceiveResult);
            try
            {
                result = await _udpListener.ReceiveAsync().ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                // A failed receive, for example after the socket is disposed, is reported as it is
                // only while the server is still open, and the next receive is started.
                if(!_closed)
                {
                    _exceptionCallback?.Invoke(null, ex);
                }
                ReceiveMessagesAsync();
                return;
            }

            // The next receive starts before this datagram is decoded, so datagrams keep arriving
            // while the callback below runs.
            ReceiveMessagesAsync();

            UdpMessageClient umc = null; 

            try
            {
                var buff   = result.Buffer;
                var remote = result.RemoteEndPoint;
                if(remote != null)
                {
                    var key = remote.ToString();
                    // Datagrams from the same address and port share one client, keyed by the
                    // endpoint's string form.
                    umc = _udpClients.GetOrAdd(key, new UdpMessageClient(remote.Address, remote.Port, _udpListener, this, _messageCallback, _exceptionCallback)); 
                }

                var header = MessageHeader.GetHeaderFromByteArray(buff);
                // The header sits at the start of the datagram and the body is the rest; if
                // HeaderSize were 12, a 100-byte datagram would give an 88-byte body span at
                // offset 12.
                var bodyLen= buff.Length - header.HeaderSize;
                var msg    = Message.ReconstructSerializedMessage(header, new ReadOnlySpan<byte>(buff, header.HeaderSize, bodyLen), _poolArrayThresh);
                // umc is still null here when the result has no remote endpoint; errors from
                // decoding or the callback reach the exception callback with the same umc.
                _messageCallback(umc, msg);
            }
            catch(Exception ex)
            {
                if(!_closed)
                {
                    _exceptionCallback?.Invoke(umc, ex);
                }
            }
        }


        public void Start(IMessageHandler messageHandler, Func<string, X509Certificate2> certificateProvider = null, int queueMillis = 0, Action<IMessageClient, string, IMessage> logger = null)
        {
            Start(messageHandler.OnNewMessage, messageHandler.OnException, certificateProvider, queueMillis, logger);
        }
        public void Start(Action<IMessageClient, IMessage> onNewMessage, Action<IMessageClient, Exception> onException, Func<string, X509Certificate2> certificateProvider = null, int queueMillis = 0, Action<IMessageClient, string, IMessage> logger = null)
        {

            lock(StartLock)
            {
                if(_started) throw new InvalidOperationException("UdpMessageServer.Start was already called");

                // _started is set before CheckStartParams, so a Start that throws there still
                // makes any later Start throw.
                _started           = true;
                _logger            = logger;
                _messageCallback   = onNewMessage;
                _exceptionCallback = onException;
                
                // Zero or negative leaves _queueMillis unchanged; larger values are capped, so
                // 25000 becomes 10000.
                if(queueMillis > 0)
                {
                    _queueMillis = Math.Min(queueMillis, 10000);
                }

                CheckStartParams();

                StartListener();
                
            }
        }

        private void StartListener()
        {
            lock(StartListenerLock)
            {
                // A listener already present is disposed before a new one is created and bound.
                if(_udpListener != null)
                {
                    Cleanup();
                }
                // The socket's address family follows the configured address, so an IPv6 address
                // gets an IPv6 socket.
                _udpListener = new UdpClient(_ipAddress.AddressFamily);
                // allow it to cross networks
                _udpListener.Ttl = 255;
                _udpListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udpListener.Client.Bind(new IPEndPoint(_ipAddress, _port));
                try
                {
                    // A failure to enable NAT traversal does not stop the listener from starting.
                    _udpListener.AllowNatTraversal(true);
                }
                catch
                {
                    // ignored
                }

                ReceiveMessagesAsync();
            }
        }



        private void CheckStartParams()
        {
            if(_port      <= 0)             throw new ArgumentException("Invalid port provided");
            if(_messageCallback == null)    throw new ArgumentException("Callback method cannot be null");
        }

        public void Close()
        {
            lock(ClosedLock)
            {
                // The lock lets only the first of several concurrent Close calls reach Cleanup.
                if(_closed) return;
            
                _closed = true;
            }
            Cleanup();
        }

        private void Cleanup()
        {
            try
            {
                // Close before Start finds no listener here; that exception is swallowed like any
                // disposal error.
                _udpListener.Dispose();
            }
            catch
            {
                // ignored
            }
        }

        public bool IsClosed()
        {
            return _closed;
        }

        public void Dispose()
        {
            Close();
        }

        internal void ForgetEndpoint(IPEndPoint ipEndpoint)
        {
            // Uses the same key as the receive loop, so the next datagram from this endpoint gets
            // a new client.
            _udpClients.TryRemove(ipEndpoint.ToString(), out var _);
        }
    }
}

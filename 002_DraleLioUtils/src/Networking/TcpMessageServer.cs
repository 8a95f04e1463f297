/*
 * Runs a TCP listener and an optional second listener for secure connections, each on its own
 * port, and wraps every accepted socket in a TcpMessageClient wired to the callbacks given to
 * Start. Start must be called once; it checks the settings, binds the listeners and begins one
 * accept loop per listener. Each accept loop re-arms itself as soon as a socket is accepted, so
 * accepts and client handshakes run side by side. On an accept failure the loop waits 100 ms,
 * rebinds and carries on. Close sets a shared flag that ends the loops and stops both listeners.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DraleLio.Utils.Networking
{
    public class TcpMessageServer : IMessageServer, IDisposable
    {
        private readonly object StartLock = new object();
        private readonly IPAddress _ipAddress;
        private readonly IPAddress _secureIpAddress;
        private readonly int _port;
        private readonly int _securePort;
        private readonly object StartListenerLock = new object();

        private TcpListener _tcpListener;
        private TcpListener _secureTcpListener;
        private Action<TcpMessageClient, IMessage> _messageCallback;

        private int _queueMillis;
        private Action<TcpMessageClient, Exception> _exceptionCallback;
        private bool _started = false;
        private readonly object ClosedLock = new object();
        private bool _closed = false;

        private int _flipMessageSize;
        private int _flipQueueMillis;
        private int _poolArrayThresh;
        private Action<IMessageClient, string, IMessage> _logger;

        /// <summary>
        /// A missing or unparsable local address binds on every interface. A missing secure address
        /// reuses the plain address only when the secure port is enabled.
        /// </summary>
        public TcpMessageServer(IServerConfig config)
        {
            _port = config.SocketPort;
            _securePort = config.SecureSocketPort;
            if (string.IsNullOrWhiteSpace(config.LocalIpAddress) || !IPAddress.TryParse(config.LocalIpAddress, out _ipAddress))
            {
                _ipAddress = IPAddress.Any;
            }
            if (string.IsNullOrWhiteSpace(config.LocalSecureIpAddress) || !IPAddress.TryParse(config.LocalSecureIpAddress, out _secureIpAddress))
            {
                _secureIpAddress = _securePort > 0 ? _ipAddress : IPAddress.Any;
            }
        }

        public void SetFlipToQueue(int flipMessageSize, int queueMillis)
        {
            // Clamps the settings before they reach accepted clients. For example,
            // SetFlipToQueue(100, 20000) stores a size of 500 and a wait of 10000 ms.
            _flipMessageSize = Math.Max(500, flipMessageSize);
            _flipQueueMillis = Math.Max(1, Math.Min(10000, queueMillis));
        }

        public void SetPoolArrayThresh(int poolArrayThresh)
        {
            // Values below Message.MinPoolArrayThresh are ignored and the previous threshold, 0 by
            // default, is kept.
            if(poolArrayThresh >= Message.MinPoolArrayThresh)
                _poolArrayThresh = poolArrayThresh;
        }

        private async void AcceptTcpClientAsync()
        {
            // After Close this check ends the loop. Stopping the listener faults the pending
            // accept, the catch below rebinds nothing because StartTcpListener returns false, and
            // this call then returns.
            if (_closed)
            {
                return;
            }
            TcpClient serverSideTcpClient;
            try
            {
                serverSideTcpClient = await _tcpListener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch
            {
                // The short delay keeps a failing bind from spinning. StartTcpListener stops the
                // old listener before binding the port again.
                await Task.Delay(100).ConfigureAwait(false);
                StartTcpListener();
                AcceptTcpClientAsync();
                return;
            }
            try
            {
                serverSideTcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
            }
            catch { }
            // Starts waiting for the next connection before this client's handshake, so a slow
            // ConnectAsync does not hold up other connections.
            AcceptTcpClientAsync();

            TcpMessageClient serverSideTcpMessageClient = null;
            try
            {
                // Flip settings only apply when Start set no fixed queue wait. For example, Start
                // with queueMillis 0 plus SetFlipToQueue(800, 50) gives the client a wait of 0 and
                // then flip settings of 800 bytes and 50 ms.
                bool queueFlip = _queueMillis <= 0 && _flipQueueMillis > 0;
                int queueMillis = queueFlip ? 0 : _queueMillis;
                serverSideTcpMessageClient = new TcpMessageClient(serverSideTcpClient, this, _messageCallback, _exceptionCallback, null, _poolArrayThresh, queueMillis, _logger);
                if (queueFlip)
                {
                    serverSideTcpMessageClient.SetFlipToQueue(_flipMessageSize, _flipQueueMillis);
                }
                await serverSideTcpMessageClient.ConnectAsync().ConfigureAwait(false);
            }
            catch (Exception x)
            {
                // Errors raised after Close are not reported, since stopping the listeners makes
                // them expected.
                if (!_closed)
                {
                    _exceptionCallback?.Invoke(serverSideTcpMessageClient, x);
                }
                //not closing here because the connection closes itself in the event of a fatal exception
                //if the client was ok with the exception it will choose how to respond and log it and keep going
            }
        }
        /// <summary>
        /// Same accept loop as the plain one, but it passes the certificate provider to each client
        /// and to any rebind of the secure listener.
        /// </summary>
        private async void AcceptSecureTcpClientAsync(Func<string, X509Certificate2> certificateProvider)
        {
            if (_closed)
            {
                return;
            }
            TcpClient serverSideSecureTcpClient;
            try
            {
                serverSideSecureTcpClient = await _secureTcpListener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch
            {
                await Task.Delay(100).ConfigureAwait(false);
                StartSecureTcpListener(certificateProvider);
                AcceptSecureTcpClientAsync(certificateProvider);
                return;
            }
            AcceptSecureTcpClientAsync(certificateProvider);

            TcpMessageClient serverSideSecureTcpMessageClient = null;
            try
            {
                bool queueFlip = _queueMillis <= 0 && _flipQueueMillis > 0;
                int queueMillis = queueFlip ? 0 : _queueMillis;
                serverSideSecureTcpMessageClient = new TcpMessageClient(serverSideSecureTcpClient, this, _messageCallback, _exceptionCallback, certificateProvider, _poolArrayThresh, _queueMillis, _logger);
                if (queueFlip)
                {
                    serverSideSecureTcpMessageClient.SetFlipToQueue(_flipMessageSize, _flipQueueMillis);
                }
                await serverSideSecureTcpMessageClient.ConnectAsync().ConfigureAwait(false);
            }
            catch (Exception x)
            {
                if (!_closed)
                {
                    _exceptionCallback?.Invoke(serverSideSecureTcpMessageClient, x);
                }
                //not closing here because the connection closes itself in the event of a fatal exception
                //if the client was ok with the exception it will choose how to respond and log it and keep going
            }
        }


        /// <summary>
        /// Adapts a handler object to the delegate-based overload.
        /// </summary>
        public void Start(IMessageHandler messageHandler, Func<string, X509Certificate2> certificateProvider = null, int queueMillis = 0, Action<IMessageClient, string, IMessage> logger = null)
        {
            Start(messageHandler.OnNewMessage, messageHandler.OnException, certificateProvider, queueMillis, logger);
        }

        public void Start(Action<IMessageClient, IMessage> onNewMessage, Action<IMessageClient, Exception> onException, Func<string, X509Certificate2> certificateProvider = null, int queueMillis = 0, Action<IMessageClient, string, IMessage> logger = null)
        {
            lock (StartLock)
            {
                if (_started)
                {
                    throw new InvalidOperationException(nameof(TcpMessageServer) + ".Start was already called");
                }
                // _started is set before validation, so a Start that throws on bad settings still
                // blocks any later Start call.
                _started = true;
                _logger = logger;
                _messageCallback = onNewMessage;
                _exceptionCallback = onException;
                // A value of 0 or less leaves any earlier queue wait unchanged, and larger values
                // are capped at 10000 ms.
                if (queueMillis > 0)
                {
                    _queueMillis = Math.Min(queueMillis, 10000);
                }
                CheckStartSettings();
                StartListener(certificateProvider);
            }
        }
        private void StartListener(Func<string, X509Certificate2> certificateProvider)
        {
            // Binds the plain listener first and then the secure one. Each accept loop starts only
            // if its listener was bound.
            lock (StartListenerLock)
            {
                if (StartTcpListener())
                {
                    AcceptTcpClientAsync();
                }

                if (StartSecureTcpListener(certificateProvider))
                {
                    AcceptSecureTcpClientAsync(certificateProvider);
                }
            }
        }
        /// <summary>
        /// Stops any existing listener before rebinding, so a restart after an accept failure does
        /// not collide with its own port. Returns false when the plain port is disabled (&lt;= 0)
        /// or the server is closed.
        /// </summary>
        private bool StartTcpListener()
        {
            if (_tcpListener != null)
            {
                try
                {
                    _tcpListener.Stop();
                }
                catch { }
            }
            if (_port <= 0 || _closed)
            {
                return false;
            }

            _tcpListener = new TcpListener(_ipAddress, _port);
            try
            {
                _tcpListener.AllowNatTraversal(true);
            }
            catch { }
            _tcpListener.Start();
            return true;
        }

        private bool StartSecureTcpListener(Func<string, X509Certificate2> certificateProvider)
        {
            if (_secureTcpListener != null)
            {
                try
                {
                    _secureTcpListener.Stop();
                }
                catch { }
            }
            if (_securePort <= 0 || _closed)
            {
                return false;
            }

            // This check comes after the port check, so a null provider is accepted when the
            // secure port is disabled.
            if (certificateProvider == null)
            {
                throw new ArgumentException("Certificate provider required to enable transport layer security");
            }
            _secureTcpListener = new TcpListener(_secureIpAddress, _securePort);
            try
            {
                _secureTcpListener.AllowNatTraversal(true);
            }
            catch { }
            _secureTcpListener.Start();
            return true;
        }
        private void CheckStartSettings()
        {
            // Each port can be disabled with a value of 0 or less, but at least one must be
            // enabled and they must differ.
            if (_port <= 0 && _securePort <= 0)
            {
                throw new ArgumentException("Invalid port provided");
            }
            if (_port == _securePort)
            {
                throw new ArgumentException("Same value configured for both port and secure port");
            }
            if (_messageCallback == null)
            {
                throw new ArgumentException("Callback method cannot be null");
            }
        }
        public void Close()
        {
            // The lock makes only the first Close run Cleanup. Later calls return at once.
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
            // Stopping each listener faults its pending accept, and the accept loops then exit on
            // the _closed check.
            try
            {
                _tcpListener?.Stop();
            }
            catch { }

            try
            {
                _secureTcpListener?.Stop();
            }
            catch { }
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

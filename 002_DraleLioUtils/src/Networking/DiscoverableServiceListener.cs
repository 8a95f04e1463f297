/*
 * Builds a UDP message server from the config and hands its incoming messages to a discovery
 * handler that holds the config's app name and socket port. Start runs the server at most once,
 * even when called repeatedly or from several threads, and Dispose releases the server.
 */
using System;

namespace DraleLio.Utils.Networking
{
    public class DiscoverableServiceListener : IDiscoverableServiceListener, IDisposable
    {
        private UdpMessageServer _udpListener;
        private IMessageHandler _discoverableServiceMessageHandler;
        private bool _started;
        private object _startLock = new object();

        public DiscoverableServiceListener(IServerConfig config)
        {
            _udpListener = new UdpMessageServer(config);
            _discoverableServiceMessageHandler =
                new DiscoverableServiceMessageHandler(config.AppName, config.SocketPort);
        }

        public void Start()
        {
            // The unlocked check skips the lock once started. The second check inside the lock
            // stops two racing callers from both starting the server.
            if (_started)
                return;

            lock (_startLock)
            {
                if (_started)
                    return;
                
                _started = true;
                _udpListener.Start(_discoverableServiceMessageHandler, null, 0, null);
            }
        }

        public void Dispose()
        {
            try
            {
                // Errors from disposing the server are discarded, and the field is cleared either
                // way.
                _udpListener.Dispose();
            }
            catch
            {
                // ignore
            }
            _udpListener = null;
        }
    }
}

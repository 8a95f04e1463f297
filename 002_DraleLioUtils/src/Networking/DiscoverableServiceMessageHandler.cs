/*
 * Replies to each request message with one prebuilt response that names the app, this machine's
 * host name and the port. Messages of any other type get no reply. A send that throws before
 * returning is passed to OnException, which discards it, so discovery failures never reach the
 * caller.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace DraleLio.Utils.Networking
{
    public class DiscoverableServiceMessageHandler : IMessageHandler, IDisposable
    {
        private readonly DiscoverServiceResponseBody _responseBody;

        public DiscoverableServiceMessageHandler(string appName, int port)
        {
            // The body is built once, so the host name is read from Dns at construction and every
            // reply reuses this same object.
            _responseBody = new DiscoverServiceResponseBody
            {
                AppName = appName,
                Host = Dns.GetHostName(),
                Port = port
            };
        }

        public void OnNewMessage(IMessageClient sender, IMessage message)
        {
            if (message.MessageType == (byte) MessageType.Request)
            {
                try
                {
                    // The reply goes back to the sender on the request's topic and carries the
                    // request's metadata. The returned task is not awaited, so faults raised after
                    // the call returns are not caught here.
                    sender.SendMessageAsync(message.Topic, (short)ServiceDiscoveryMessageType.DiscoverServiceResponse, _responseBody, message.Metadata, -1);
                }
                catch (Exception e)
                {
                    OnException(sender, e);
                }
            }
        }

        public Task HandleUnauthorized(IMessageClient sender, IMessage message, bool fromSubscribe)
        {
            // Returns null rather than a Task, so a caller must check for null before awaiting the
            // result.
            return null;
        }

        public void OnException(IMessageClient sender, Exception e)
        {
           // ignore
        }

        public void Dispose()
        {
           // ignore
        }
    }
}

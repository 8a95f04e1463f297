/*
 * Two callbacks, each given the sending client: one per message, one per exception.
 */
using System;

namespace DraleLio.Utils.Networking
{
    public interface IMessageHandler
    {
        void OnNewMessage(IMessageClient sender, IMessage message);
        void OnException(IMessageClient sender, Exception e);
    }
}

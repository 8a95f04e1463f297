/*
 * Sends a MessageBody on a topic with a short message type; the returned task yields an IMessage.
 */
using System.Threading.Tasks;

namespace DraleLio.Utils.Networking
{
    public interface IMessageClient
    {
        Task<IMessage> SendMessageAsync<T>(string topic, short messageType, T body, MetadataCollection metadata = null, int timeoutInMillis = -1) where T : MessageBody, new();
    }
}

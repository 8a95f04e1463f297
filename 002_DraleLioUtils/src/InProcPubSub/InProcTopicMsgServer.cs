/*
 * Routes messages of one type to in-process subscribers by topic. A map from each topic to a set
 * of subscriber queues is kept. Publish stores the message as that topic's last message and
 * enqueues it into every queue subscribed to the topic except the publisher's. The instance rules
 * match the untopiced server, but apply per pair of type arguments, and channel names are
 * normalized the same way. Subscribe and the unsubscribe methods lock the topic map so that
 * emptied topic sets can be removed safely. Publish takes no lock and sends no Monitor pulse.
 */
using System.Collections.Concurrent;

namespace DraleLio.Utils.InProcPubSub
{
    internal sealed class InProcTopicMsgServer<TTopic, TMsg> : IMsgServer
    {
        /// <summary>
        /// Trim and ToLower make " Prices " and "prices" the same private channel.
        /// </summary>
        private static readonly ConcurrentDictionary<string, InProcTopicMsgServer<TTopic, TMsg>> PrivateInstances =
            new ConcurrentDictionary<string, InProcTopicMsgServer<TTopic, TMsg>>();
        private static readonly object SingletonLock = new object();
        private static InProcTopicMsgServer<TTopic, TMsg> _instance;

        /// <summary>
        /// Each inner dictionary is the set of queues for one topic, with meaningless bool values.
        /// An unsubscribe that empties a set removes the topic, but Publish can leave an empty set
        /// for a topic nobody subscribed to.
        /// </summary>
        private readonly ConcurrentDictionary<TTopic, ConcurrentDictionary<ConcurrentQueue<TMsg>, bool>> _subscribersQueuesByTopic =
            new ConcurrentDictionary<TTopic, ConcurrentDictionary<ConcurrentQueue<TMsg>, bool>>();

        private readonly ConcurrentDictionary<TTopic, TMsg> _lastMsgByTopic = new ConcurrentDictionary<TTopic, TMsg>();
        
        private InProcTopicMsgServer() { }

        internal static InProcTopicMsgServer<TTopic, TMsg> GetInstance()
        {
            lock (SingletonLock)
            {
                return _instance ??= new InProcTopicMsgServer<TTopic, TMsg>();
            }
        }
        internal static InProcTopicMsgServer<TTopic, TMsg> GetInstance(string privateChannelName)
        {
            return privateChannelName != null
                ? PrivateInstances.GetOrAdd(privateChannelName.Trim().ToLower(), new InProcTopicMsgServer<TTopic, TMsg>())
                : GetInstance();
        }

        public void ReleaseQueue(object messageQueue)
        {
            UnSubscribeFromAll((ConcurrentQueue<TMsg>)messageQueue);
        }

        internal TMsg GetLastMessage(TTopic topic)
        {
            // For a topic that was never published, TryGetValue leaves the default value: null for
            // reference types, 0 for numbers.
            _lastMsgByTopic.TryGetValue(topic, out var tmpLastMsg);
            return tmpLastMsg;
        }

        internal void Subscribe(TTopic topic, ConcurrentQueue<TMsg> messageQueue)
        {
            // The first subscriber to a topic creates that topic's queue set; subscribing twice
            // leaves a single entry. The lock keeps an unsubscribe from dropping the set as empty
            // while a queue is being added to it.
            lock (_subscribersQueuesByTopic)
            {
                _subscribersQueuesByTopic
                    .GetOrAdd(topic, new ConcurrentDictionary<ConcurrentQueue<TMsg>, bool>())
                    .AddOrUpdate(messageQueue, false, (key, val) => false);
            }
        }

        internal void UnSubscribeFromTopic(TTopic topic, ConcurrentQueue<TMsg> messageQueue)
        {
            lock (_subscribersQueuesByTopic)
            {
                if (_subscribersQueuesByTopic.TryGetValue(topic, out var subscribersQueue))
                {
                    subscribersQueue.TryRemove(messageQueue, out _);
                    // Dropping the emptied set keeps the map from holding topics with no
                    // listeners.
                    if (subscribersQueue.Count == 0)
                    {
                        _subscribersQueuesByTopic.TryRemove(topic, out _);
                    }
                }
            }
        }

        internal void UnSubscribeFromAll(ConcurrentQueue<TMsg> messageQueue)
        {
            lock (_subscribersQueuesByTopic)
            {
                // Enumerating a ConcurrentDictionary does not throw when entries are removed
                // during the loop, so topics can be dropped here.
                foreach (var subscribers in _subscribersQueuesByTopic)
                {
                    subscribers.Value.TryRemove(messageQueue, out _);
                    if (subscribers.Value.Count == 0)
                    {
                        _subscribersQueuesByTopic.TryRemove(subscribers.Key, out _);
                    }
                }
            }
        }

        internal void Publish(TTopic topic, TMsg message, ConcurrentQueue<TMsg> publisherQueue)
        {
            // The message is recorded even with no subscribers, so a later caller of
            // GetLastMessage still sees it.
            _lastMsgByTopic.AddOrUpdate(topic, message, (key, val) => message);

            // For an unknown topic, GetOrAdd inserts an empty set and the loop does nothing. The
            // empty set stays until an unsubscribe call finds it empty.
            foreach (var subscriberQueue in _subscribersQueuesByTopic.GetOrAdd(topic, new ConcurrentDictionary<ConcurrentQueue<TMsg>, bool>()))
            {
                // The publisher's own queue, compared by reference, is skipped.
                if (subscriberQueue.Key != publisherQueue)
                {
                    subscriberQueue.Key.Enqueue(message);
                }
            }
        }
    }
}

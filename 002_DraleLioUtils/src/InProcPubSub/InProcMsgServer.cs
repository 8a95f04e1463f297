/*
 * Broadcasts messages of one type to in-process subscribers. Each subscriber registers a
 * concurrent queue, and Publish records the message as the last message, enqueues it into every
 * registered queue except the publisher's own, then wakes all threads waiting on MonitorLockObj.
 * Each type argument has one shared instance from GetInstance() and any number of named private
 * instances. ReleaseQueue receives the queue as an object and unsubscribes it.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace DraleLio.Utils.InProcPubSub
{
    internal sealed class InProcMsgServer<TMsg> : IMsgServer
    {
        /// <summary>
        /// Keys are channel names after Trim and ToLower, so " Chat " and "chat" reach the same
        /// server.
        /// </summary>
        private static readonly ConcurrentDictionary<string, InProcMsgServer<TMsg>> PrivateInstances = new ConcurrentDictionary<string, InProcMsgServer<TMsg>>();
        private static readonly object SingletonLock = new object();
        private static InProcMsgServer<TMsg> _publicInstance;

        private TMsg _lastMsg;

        /// <summary>
        /// Used as a set of queues compared by reference; the bool value carries no meaning.
        /// </summary>
        private readonly ConcurrentDictionary<ConcurrentQueue<TMsg>, bool> _subscribersQueues = new ConcurrentDictionary<ConcurrentQueue<TMsg>, bool>();

        internal readonly object MonitorLockObj = new object();

        private InProcMsgServer(){}

        internal static InProcMsgServer<TMsg> GetInstance()
        {
            lock (SingletonLock)
            {
                return _publicInstance ??= new InProcMsgServer<TMsg>();
            }
        }
        internal static InProcMsgServer<TMsg> GetInstance(string privateChannelName)
        {
            return privateChannelName != null
                ? PrivateInstances.GetOrAdd(privateChannelName.Trim().ToLower(), new InProcMsgServer<TMsg>())
                : GetInstance();
        }

        public void ReleaseQueue(object messageQueue)
        {
            UnSubscribe((ConcurrentQueue<TMsg>)messageQueue);
        }

        internal TMsg GetLastMessage()
        {
            return _lastMsg;
        }

        internal void Subscribe(ConcurrentQueue<TMsg> messageQueue)
        {
            // Subscribing a queue twice only overwrites its value, so it still receives each
            // message once.
            _subscribersQueues.AddOrUpdate(messageQueue, false, (key, val) => false);
        }

        internal void UnSubscribe(ConcurrentQueue<TMsg> messageQueue)
        {
            _subscribersQueues.TryRemove(messageQueue, out _);
        }

        internal void Publish(TMsg message, ConcurrentQueue<TMsg> publisherQueue)
        {
            _lastMsg = message;

            foreach (var subscriberQueue in _subscribersQueues)
            {
                // Reference comparison keeps a publisher from receiving its own message.
                if (subscriberQueue.Key != publisherQueue)
                {
                    subscriberQueue.Key.Enqueue(message);
                }
            }

            // Monitor.PulseAll throws SynchronizationLockException unless the caller holds the
            // object's lock, which is why it is taken here.
            lock (MonitorLockObj)
            {
                Monitor.PulseAll(MonitorLockObj);
            }
        }
    }
}

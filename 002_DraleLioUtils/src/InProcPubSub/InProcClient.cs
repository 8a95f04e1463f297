/*
 * Connects one caller to an in-process message server for TMsg, either the shared instance or the
 * one for a private channel name, so it can publish and, when a callback is given, receive
 * messages. Incoming messages sit in a per-client ConcurrentQueue, and that same queue instance is
 * passed to every server call. A background monitor thread empties the queue and hands messages to
 * a wrapped callback. The wrapped callback runs the user callback on the monitor thread, a pool
 * thread, a new thread, or a UI control's thread through BeginInvoke. Topic subscriptions use one
 * topic server per topic type on the same channel; they are recorded so that SubscribeToAll,
 * UnSubscribeFromAll and Close can release the queue from them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace DraleLio.Utils.InProcPubSub
{
  public class InProcClient<TMsg>
  {
    /// <summary>
    /// Default throttle for batch clients: because it is above 0, a batch monitor sleeps 1 ms
    /// between drains instead of waiting on the server lock.
    /// </summary>
    private const int DefaultBatchThrottleInMillis = 1;
    private readonly CallbackThreadType _callbackThreadType;
    private readonly Control _uiControl;
    private readonly Action<TMsg> _messageCallback;
    /// <summary>
    /// Set by SetupCallback only when a single-message callback exists; sends each message to the
    /// thread chosen by _callbackThreadType.
    /// </summary>
    private Action<TMsg> _wrappedCallback;
    private readonly Action<IEnumerable<TMsg>> _batchMessageCallback;
    /// <summary>
    /// Set by SetupCallback only when there is no single-message callback; sends each array of
    /// messages to the chosen thread.
    /// </summary>
    private Action<IEnumerable<TMsg>> _wrappedBatchCallback;
    /// <summary>
    /// Inbox that the monitor thread empties; the same instance is passed to the servers on
    /// publish, subscribe and release.
    /// </summary>
    private readonly ConcurrentQueue<TMsg> _msgQueue = new ConcurrentQueue<TMsg>();
    private readonly InProcMsgServer<TMsg> _msgServer;
    private readonly string _privateChannelName;
    private readonly int _throttle;
    /// <summary>
    /// True between SubscribeToAll and UnSubscribeFromAll; while it is set, the topic subscribe and
    /// unsubscribe calls return without doing anything.
    /// </summary>
    private bool _subscribedToAll;
    private bool _open;
    /// <summary>
    /// Its keys act as a set of topic servers that hold this queue; its values are always false.
    /// </summary>
    private readonly ConcurrentDictionary<IMsgServer, bool> _subscribedTopicServers = new ConcurrentDictionary<IMsgServer, bool>();
    /// <summary>
    /// Serializes the subscribe and unsubscribe methods so that _subscribedToAll and
    /// _subscribedTopicServers change together.
    /// </summary>
    private readonly object _subscriptionLock = new object();

    private InProcClient(
      Action<TMsg> messageCallback = null,
      Action<IEnumerable<TMsg>> batchMessageCallback = null,
      int throttle = 0,
      CallbackThreadType callbackThreadType = CallbackThreadType.MonitorThread,
      object uiControl = null,
      string privateChannelName = null)
    {
      this._callbackThreadType = callbackThreadType;
      // The explicit cast throws InvalidCastException when the object is not a Control; null stays
      // null.
      this._uiControl = (Control) uiControl;
      this._messageCallback = messageCallback;
      this._batchMessageCallback = batchMessageCallback;
      // A negative throttle becomes 0, which means unthrottled: for example -5 becomes 0 and
      // selects a Wait-based monitor loop.
      this._throttle = Math.Max(0, throttle);
      this._privateChannelName = privateChannelName;
      // A null name selects the shared server; any other name selects the server registered under
      // that name.
      this._msgServer = privateChannelName == null ? InProcMsgServer<TMsg>.GetInstance() : InProcMsgServer<TMsg>.GetInstance(privateChannelName);
      this._open = true;
      // Publish-only clients use CallbackThreadType.None, so they get no monitor thread and no
      // wrapped callback. UI clients use it too, but get both: their callback runs on the control's
      // thread.
      if (!this.HasCallback())
        return;
      this.SetupCallback();
      // A background thread does not keep the process alive. SetupCallback has to run first
      // because every monitor loop calls the wrapped callbacks it sets.
      new Thread(state => this.SetupMonitoring(state))
      {
        IsBackground = true
      }.Start();
    }

    /// <summary>
    /// Single-message client; a throttle above 0 makes the monitor poll and pass on only the newest
    /// message in each interval.
    /// </summary>
    public static InProcClient<TMsg> CreateClient(
      Action<TMsg> messageCallback,
      int throttleInMillis,
      CallbackThreadType callbackThreadType = CallbackThreadType.MonitorThread,
      string privateChannelName = null)
    {
      return new InProcClient<TMsg>(messageCallback, null, throttleInMillis, callbackThreadType, privateChannelName: privateChannelName);
    }

    public static InProcClient<TMsg> CreateClient(
      Action<TMsg> messageCallback,
      string privateChannelName = null)
    {
      // Unthrottled, so every message is delivered; between bursts the monitor waits on the server
      // lock.
      return InProcClient<TMsg>.CreateClient(messageCallback, 0, CallbackThreadType.MonitorThread, privateChannelName);
    }

    public static InProcClient<TMsg> CreateBatchClient(
      Action<IEnumerable<TMsg>> batchMessageCallback,
      int throttleInMillis = DefaultBatchThrottleInMillis,
      CallbackThreadType callbackThreadType = CallbackThreadType.MonitorThread,
      string privateChannelName = null)
    {
      return new InProcClient<TMsg>(batchMessageCallback: batchMessageCallback, throttle: throttleInMillis, callbackThreadType: callbackThreadType, privateChannelName: privateChannelName);
    }

    public static InProcClient<TMsg> CreatePubOnlyClient(string privateChannelName = null)
    {
      // No callback means no monitor thread, and every subscribe or unsubscribe call on this
      // client returns with no effect.
      return new InProcClient<TMsg>(callbackThreadType: CallbackThreadType.None, privateChannelName: privateChannelName);
    }

    public static InProcClient<TMsg> CreateUiClient(
      object uiControl,
      Action<TMsg> messageCallback,
      int throttleInMillis = 0,
      string privateChannelName = null)
    {
      // CallbackThreadType.None together with a control sends callbacks through
      // Control.BeginInvoke, while the monitor thread still empties the queue.
      return new InProcClient<TMsg>(messageCallback, throttle: throttleInMillis, callbackThreadType: CallbackThreadType.None, uiControl: uiControl, privateChannelName: privateChannelName);
    }

    public static InProcClient<TMsg> CreateUiBatchClient(
      object uiControl,
      Action<IEnumerable<TMsg>> batchMessageCallback,
      int throttleInMillis = DefaultBatchThrottleInMillis,
      string privateChannelName = null)
    {
      return new InProcClient<TMsg>(batchMessageCallback: batchMessageCallback, throttle: throttleInMillis, callbackThreadType: CallbackThreadType.None, uiControl: uiControl, privateChannelName: privateChannelName);
    }

    /// <summary>
    /// Returns true only when there is a callback and a thread to run it on: any type other than
    /// None, or None with a control. For example, a UI client whose control is null returns false,
    /// so it gets no monitor.
    /// </summary>
    private bool HasCallback()
    {
      if (this._messageCallback == null && this._batchMessageCallback == null)
        return false;
      switch (this._callbackThreadType)
      {
        case CallbackThreadType.None:
          return this._uiControl != null;
        default:
          return true;
      }
    }

    private void SetupCallback()
    {
      // A batch callback is used only when no single-message callback was given. The thread type
      // decides where each call runs; with None (a UI client) it runs on the control's thread.
      if (this._messageCallback == null)
      {
        switch (this._callbackThreadType)
        {
          case CallbackThreadType.MonitorThread:
            this._wrappedBatchCallback = msgs => this._batchMessageCallback(msgs);
            break;
          case CallbackThreadType.PoolThreads:
            // The message array travels as the WaitCallback state object and is cast back in
            // InvokeBatchCallback.
            this._wrappedBatchCallback = msgs => ThreadPool.QueueUserWorkItem(new WaitCallback(this.InvokeBatchCallback), msgs);
            break;
          case CallbackThreadType.NewThreads:
            this._wrappedBatchCallback = msgs => new Thread(state => this.InvokeBatchCallback(state))
            {
              IsBackground = true
            }.Start(msgs);
            break;
          case CallbackThreadType.None:
            this._wrappedBatchCallback = msgs => this._uiControl.BeginInvoke(new Action<object>(this.InvokeBatchCallback), msgs);
            break;
          default:
            // Any thread type not listed gets a no-op, so messages are dequeued and go nowhere.
            this._wrappedBatchCallback = msgs => {};
            break;
        }
      }
      else
      {
        switch (this._callbackThreadType)
        {
          case CallbackThreadType.MonitorThread:
            this._wrappedCallback = msg => this._messageCallback(msg);
            break;
          case CallbackThreadType.PoolThreads:
            this._wrappedCallback = msg => ThreadPool.QueueUserWorkItem(new WaitCallback(this.InvokeCallback), msg);
            break;
          case CallbackThreadType.NewThreads:
            this._wrappedCallback = msg => new Thread(state => this.InvokeCallback(state))
            {
              IsBackground = true
            }.Start(msg);
            break;
          case CallbackThreadType.None:
            this._wrappedCallback = msg => this._uiControl.BeginInvoke(new Action<object>(this.InvokeCallback), msg);
            break;
          default:
            this._wrappedCallback = msg => {};
            break;
        }
      }
    }

    /// <summary>
    /// Chooses one of four loops from two facts: batch (no single-message callback) and throttled
    /// (_throttle &gt; 0). The chosen loop runs on the monitor thread until Close clears _open.
    /// </summary>
    private void SetupMonitoring(object state = null)
    {
      bool isBatch = this._messageCallback == null;
      bool isThrottled = this._throttle > 0;
      if (isBatch && isThrottled)
        this.MonitorThrottleBatch();
      else if (isBatch)
        this.MonitorNoThrottleBatch();
      else if (isThrottled)
        this.MonitorThrottle();
      else
        this.MonitorNoThrottle();
    }

    /// <summary>
    /// Waits on the server's MonitorLockObj while the queue is empty, then passes every queued
    /// message to the callback in order.
    /// </summary>
    private void MonitorNoThrottle()
    {
      while (this._open)
      {
        if (this._msgQueue.IsEmpty)
        {
          lock (this._msgServer.MonitorLockObj)
          {
            // Checks emptiness and _open again under the lock, so a thread whose queue has filled,
            // or whose client has closed, since the first check does not wait.
            if (this._msgQueue.IsEmpty && this._open)
              Monitor.Wait(this._msgServer.MonitorLockObj);
          }
        }
        TMsg msg;
        while (this._msgQueue.TryDequeue(out msg))
          this._wrappedCallback(msg);
      }
    }

    /// <summary>
    /// Every _throttle ms it dequeues the messages counted at that moment and keeps only the last
    /// one dequeued. For example, with A, B and C queued, only C reaches the callback.
    /// </summary>
    private void MonitorThrottle()
    {
      while (this._open)
      {
        // Reading the count first limits each pass, so messages that arrive during the pass wait
        // for the next one.
        int count = this._msgQueue.Count;
        if (count > 0)
        {
          TMsg message = default (TMsg);
          for (int index = 0; index < count; ++index)
            this._msgQueue.TryDequeue(out message);
          this._wrappedCallback(message);
        }
        Thread.Sleep(this._throttle);
      }
    }

    /// <summary>
    /// Same wait as MonitorNoThrottle, but all messages counted at that moment go to the callback
    /// as a single array.
    /// </summary>
    private void MonitorNoThrottleBatch()
    {
      while (this._open)
      {
        if (this._msgQueue.IsEmpty)
        {
          lock (this._msgServer.MonitorLockObj)
          {
            if (this._msgQueue.IsEmpty && this._open)
              Monitor.Wait(this._msgServer.MonitorLockObj);
          }
        }
        int count = this._msgQueue.Count;
        if (count > 0)
        {
          // The array size comes from the count just read, so messages that arrive while it is
          // filled stay queued for the next pass.
          TMsg[] msgs = new TMsg[count];
          for (int index = 0; index < count; ++index)
            this._msgQueue.TryDequeue(out msgs[index]);
          this._wrappedBatchCallback(msgs);
        }
      }
    }

    /// <summary>
    /// Every _throttle ms it passes all messages queued at that moment as one array; nothing is
    /// delivered while the queue is empty.
    /// </summary>
    private void MonitorThrottleBatch()
    {
      while (this._open)
      {
        int count = this._msgQueue.Count;
        if (count > 0)
        {
          TMsg[] msgs = new TMsg[count];
          for (int index = 0; index < count; ++index)
            this._msgQueue.TryDequeue(out msgs[index]);
          this._wrappedBatchCallback(msgs);
        }
        Thread.Sleep(this._throttle);
      }
    }

    /// <summary>
    /// Turns the object state from the pool, the new thread or BeginInvoke back into the typed
    /// callback argument.
    /// </summary>
    private void InvokeCallback(object message) => this._messageCallback((TMsg) message);

    private void InvokeBatchCallback(object messages) => this._batchMessageCallback((IEnumerable<TMsg>) messages);

    public void Publish(TMsg message) => this._msgServer.Publish(message, this._msgQueue);

    /// <summary>
    /// A non-null topic also publishes to the topic server for TTopic on this client's channel; the
    /// main server is called in every case.
    /// </summary>
    public void Publish<TTopic>(TTopic topic, TMsg message)
    {
      if (topic != null)
        InProcTopicMsgServer<TTopic, TMsg>.GetInstance(this._privateChannelName).Publish(topic, message, this._msgQueue);
      this._msgServer.Publish(message, this._msgQueue);
    }

    public TMsg GetLastMessage() => this._msgServer.GetLastMessage();

    public TMsg GetLastMessage<TTopic>(TTopic topic)
    {
      // Unlike Publish, which ignores a null topic, this method throws on one.
      if (topic == null)
        throw new ArgumentException("Topic cannot be null");
      return InProcTopicMsgServer<TTopic, TMsg>.GetInstance(this._privateChannelName).GetLastMessage(topic);
    }

    /// <summary>
    /// Returns early on a second call or when the client has no callback. Otherwise it replaces
    /// every topic subscription with a subscription to the main server.
    /// </summary>
    public void SubscribeToAll()
    {
      lock (this._subscriptionLock)
      {
        if (this._subscribedToAll || this._messageCallback == null && this._batchMessageCallback == null)
          return;
        this._subscribedToAll = true;
        this._msgServer.Subscribe(this._msgQueue);
        this.ClearTopicSubscriptions();
      }
    }

    /// <summary>
    /// Afterwards the client has no subscriptions: the queue is released from the main server and
    /// from every recorded topic server.
    /// </summary>
    public void UnSubscribeFromAll()
    {
      lock (this._subscriptionLock)
      {
        if (!this._subscribedToAll || this._messageCallback == null && this._batchMessageCallback == null)
          return;
        this._subscribedToAll = false;
        this._msgServer.ReleaseQueue(this._msgQueue);
        this.ClearTopicSubscriptions();
      }
    }

    /// <summary>
    /// A null topic, an all-subscription or a missing callback makes this a no-op. Otherwise the
    /// topic server is recorded before subscribing, and repeated calls for the same server leave a
    /// single entry.
    /// </summary>
    public void SubscribeToTopic<TTopic>(TTopic topic)
    {
      if (topic == null)
        return;
      lock (this._subscriptionLock)
      {
        if (this._subscribedToAll || this._messageCallback == null && this._batchMessageCallback == null)
          return;
        InProcTopicMsgServer<TTopic, TMsg> instance = InProcTopicMsgServer<TTopic, TMsg>.GetInstance(this._privateChannelName);
        this._subscribedTopicServers.AddOrUpdate(instance, false, (key, val) => false);
        instance.Subscribe(topic, this._msgQueue);
      }
    }

    /// <summary>
    /// Releases only this topic; the server stays in _subscribedTopicServers, so a later clear
    /// calls ReleaseQueue on it as well.
    /// </summary>
    public void UnSubscribeFromTopic<TTopic>(TTopic topic)
    {
      if (topic == null)
        return;
      lock (this._subscriptionLock)
      {
        if (this._subscribedToAll || this._messageCallback == null && this._batchMessageCallback == null)
          return;
        InProcTopicMsgServer<TTopic, TMsg>.GetInstance(this._privateChannelName).UnSubscribeFromTopic(topic, this._msgQueue);
      }
    }

    public void Close()
    {
      // A monitor thread blocked in Monitor.Wait sees this flag only after it wakes up, so the
      // lock is pulsed.
      this._open = false;
      lock (this._msgServer.MonitorLockObj)
        Monitor.PulseAll(this._msgServer.MonitorLockObj);
      // After the pulse, the queue is released from the main server and from every recorded topic
      // server.
      this._msgServer.ReleaseQueue(this._msgQueue);
      this.ClearTopicSubscriptions();
    }

    /// <summary>
    /// Releases the queue from each recorded topic server, then forgets all of them.
    /// </summary>
    private void ClearTopicSubscriptions()
    {
      foreach (KeyValuePair<IMsgServer, bool> subscribedTopicServer in this._subscribedTopicServers)
        subscribedTopicServer.Key.ReleaseQueue(this._msgQueue);
      this._subscribedTopicServers.Clear();
    }
  }
}

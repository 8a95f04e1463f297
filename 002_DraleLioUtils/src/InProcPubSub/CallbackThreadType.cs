namespace DraleLio.Utils.InProcPubSub
{
    /// <summary>
    /// The thread a subscriber's callback runs on; None means no monitor thread and no callback,
    /// except for a UI client, whose callback runs on its control's thread.
    /// </summary>
    public enum CallbackThreadType
    {
        None,
        MonitorThread,
        PoolThreads,
        NewThreads
    }
}

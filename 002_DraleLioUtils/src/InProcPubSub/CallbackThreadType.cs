namespace DraleLio.Utils.InProcPubSub
{
    /// <summary>
    /// The thread a subscriber's callback runs on; None means no monitor thread and no callback.
    /// </summary>
    public enum CallbackThreadType
    {
        None,
        MonitorThread,
        PoolThreads,
        NewThreads
    }
}

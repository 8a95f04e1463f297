/*
 * An internal contract with one method, which receives a message queue typed only as object.
 */
namespace DraleLio.Utils.InProcPubSub
{
    internal interface IMsgServer
    {
        void ReleaseQueue(object messageQueue);
    }
}

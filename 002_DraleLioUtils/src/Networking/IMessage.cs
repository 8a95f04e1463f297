/*
 * A received message: topic, header type codes as shorts, and metadata, with bodies read by index
 * as MessageBody subclasses.
 */
namespace DraleLio.Utils.Networking
{
    public interface IMessage
    {
        string Topic { get; }
        short MessageType { get; }
        short BodyType { get; }
        MetadataCollection Metadata { get; }

        int NumBodyInstances();
        /// <summary>
        /// instanceIndex defaults to the first body; T must have a parameterless constructor.
        /// </summary>
        T GetBody<T>(int instanceIndex = 0, bool doNotReleaseRefs = false) where T : MessageBody, new();
        void RegisterRefRelease();
        void SetPoolArrayThresh(int poolArrayThresh);
    }
}

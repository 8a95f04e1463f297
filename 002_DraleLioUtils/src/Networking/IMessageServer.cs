/*
 * An empty interface, declaring no members for an implementer to provide.
 */
namespace DraleLio.Utils.Networking
{
    public interface IMessageServer
    {
    }
}

/*
 * An empty generic interface: it declares no members, so implementing it requires nothing.
 */
namespace DraleLio.Utils.Configuration
{
    public interface IConfigProvider<T>
    {
    }
}

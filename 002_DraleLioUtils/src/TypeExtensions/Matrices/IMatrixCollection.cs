/*
 * Class with no state or behaviour beyond an empty constructor.
 */
namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public class IMatrixCollection<T> 
    {
        public IMatrixCollection()
        {
        }
    }
}

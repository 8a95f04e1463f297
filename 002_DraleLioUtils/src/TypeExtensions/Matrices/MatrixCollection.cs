/*
 * Generic class deriving from IMatrixCollection, with only an empty constructor.
 */
namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public class MatrixCollection<T> : IMatrixCollection<T>
    {
        public MatrixCollection()
        {
        }
    }
}

/*
 * Creates matrices from a size, an existing cell array, row vectors or column vectors, each
 * wrapped in a new Matrix.
 */
using System.Linq;

namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public partial class MatrixProvider<T> : IMatrixProvider<T>
    {
        public IMatrix<T> GetMatrix(int numRows, int numColumns) => new Matrix<T>(numRows, numColumns);
        public IMatrix<T> GetMatrix(ICell<T>[,] cells) => new Matrix<T>(cells);
        public IMatrix<T> GetMatrix(IRowVector<T>[] rows)
        {
            var cells = rows.Select(r => r.Cells).To2DArray();

            return new Matrix<T>(cells);
        }

        /// <summary>
        /// The column vectors are laid out the same way as row vectors and then transposed, so each
        /// vector becomes a column rather than a row.
        /// </summary>
        public IMatrix<T> GetMatrix(IColumnVector<T>[] columns)
        {
            var cells = columns.Select(r => r.Cells).To2DArray();

            return new Matrix<T>(cells).Transpose();
        }

        /// <summary>
        /// The empty matrix has 0 rows and 0 columns.
        /// </summary>
        public IMatrix<T> GetEmptyMatrix() => new Matrix<T>(0, 0);
    }
}

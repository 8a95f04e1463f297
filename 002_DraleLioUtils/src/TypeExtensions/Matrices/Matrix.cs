/*
 * Stores a rectangular grid of cell references in a 2D array, with the row index first, and
 * exposes its shape, its cells and sub-blocks. A slot may be null: lookups return null for it, and
 * the counts and emptiness checks treat it as an absent cell. Transpose and GetMatrix each return
 * a new Matrix instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public class Matrix<T> : IMatrix<T>
    {
        /// <summary>
        /// Dimension 0 holds rows and dimension 1 holds columns; the size constructor leaves every
        /// slot null.
        /// </summary>
        private ICell<T>[,] _cells;

        public Matrix(int numRows, int numColumns)
        {
            _cells = new ICell<T>[numRows, numColumns];
        }

        /// <summary>
        /// The caller's array reference is stored without copying, so later changes to that array
        /// show through this matrix.
        /// </summary>
        public Matrix(ICell<T>[,] cells)
        {
            _cells = cells;
        }

        public Matrix(IRowVector<T>[] rows) => _cells = rows.Select(r => r.Cells).To2DArray();

        public System.Collections.Generic.IEnumerable<ICell<T>> Cells => GetAllCells();

        private List<ICell<T>> GetAllCells()
        {
            if (_cells == null) return null;

            // Cells are flattened in row-major order, and null slots are included. A 2x3 matrix
            // yields [0,0], [0,1], [0,2], [1,0], [1,1], [1,2].
            var all = new List<ICell<T>>(_cells.NumRows() * _cells.NumColumns());
            for (int i = 0; i < _cells.NumRows(); i++)
                for (int j = 0; j < _cells.NumColumns(); j++) all.Add(_cells[i, j]);

            return all;
        }

        /// <summary>
        /// A 1x1 matrix is a cell, a row vector and a column vector at once; a 0x0 matrix is none
        /// of these.
        /// </summary>
        public bool IsCell() => IsColumnVector() && IsRowVector();
        public bool IsColumnVector() => NumColumns == 1;
        public bool IsRowVector() => NumRows == 1;

        public bool IsVector() => IsColumnVector() || IsRowVector();
        public int NumRows => _cells.GetLength(0);
        public int NumColumns => _cells.GetLength(1);
        public int NumCells => NumRows * NumColumns;

        /// <summary>
        /// This counts slots that hold a cell object, including cells that report themselves empty.
        /// </summary>
        public int NumNonNullCells => Cells?.Where(c => c != null).Count() ?? 0;

        // returns null if address is out of bounds
        public ICell<T> GetCell(CellAddress cellAddress) =>
            !IsInMatrix(cellAddress) ? null : _cells[cellAddress.RowIndex, cellAddress.ColumnIndex];

        /// <summary>
        /// A null address fails, as does any index outside 0..NumRows-1 or 0..NumColumns-1.
        /// </summary>
        private bool IsInMatrix(CellAddress cellAddress) =>
            cellAddress != null && 
            cellAddress.RowIndex >= 0 && cellAddress.RowIndex < NumRows &&
            cellAddress.ColumnIndex >= 0 && cellAddress.ColumnIndex < NumColumns;

        /// <summary>
        /// The block at the address, copied from the address's top left.
        /// </summary>
        public IMatrix<T> GetMatrix(MatrixAddress matrixAddress)
        {
            var numRows = matrixAddress.NumRows;
            var numColumns = matrixAddress.NumColumns;
            // The new array takes the address's row and column counts, which are derived from its
            // inclusive corners.
            var cells = new ICell<T>[numRows, numColumns];
            _cells.CopyTo(cells, matrixAddress.TopLeft.RowIndex, matrixAddress.TopLeft.ColumnIndex, 0, 0);
            return new Matrix<T>(cells);
        }

        public IMatrix<T> Transpose() => new Matrix<T>(_cells.Transpose());

        public T[,] As2DArray()
        {
            if (_cells == null) return null;

            var values = new T[_cells.NumRows(), _cells.NumColumns()];
            for (int i = 0; i < values.NumRows(); i++)
                for (int j = 0; j < values.NumColumns(); j++)
                {
                    var cell = _cells[i, j];
                    
                    // A null slot keeps default(T) in the result, such as 0 for int, so it can't
                    // be told apart from a cell that holds that value.
                    if (cell != null)
                        values[i, j] = cell.Value;
                }

            return values;
        }

        /// <summary>
        /// The matrix is empty when no slot holds a non-empty cell, so a 0x0 matrix or one whose
        /// slots are all null counts as empty.
        /// </summary>
        public bool IsEmpty()
        {
            if (_cells == null) return true;

            for (int i = 0; i < NumRows; i++)
                for (int j = 0; j < NumColumns; j++)
                    if (_cells[i,j] != null && !_cells[i,j].IsEmpty()) return false;

            return true;
        }

        /// <summary>
        /// The result has one entry per requested address, in the same order, with null for any
        /// out-of-range or null address. A null address list gives null.
        /// </summary>
        public IEnumerable<ICell<T>> GetCells(IEnumerable<CellAddress> cellAddresses) =>
            cellAddresses?.Select(GetCell).ToList();

    }

}

/*
 * Locates a single cell by row and column relative to a block's top-left corner, and offers the
 * same operations as the absolute address as a 1x1 block. Where the code subtracts, it clamps
 * indices at 0: moving up or left and growing toward the top or left stop there. Moving and
 * growing down or right have no limit. ToGridAddress turns the relative position back into an
 * absolute address by adding the block's top-left corner.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraleLio.Utils.TypeExtensions.Matrices
{
    /// <summary>
    /// A cell address based on a matrix index rather than a grid index. The top left index of the matrix 
    /// can be a set value for various purposes (e.g. when dealing with vertically expanding matrices). 
    /// </summary>
    public class CellAddressInMatrix : IGridAddress<CellAddressInMatrix>
    {
        public CellAddressInMatrix() { }
        public CellAddressInMatrix(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        public int RowIndex { get; }
        public int ColumnIndex { get; }

        public int NumRows => 1;
        public int NumColumns => 1;
        public int NumCells => 1;

        public bool IsCell() => true;
        public bool IsRowVector() => true;
        public bool IsColumnVector() => true;

        /// <summary>
        /// This reverses CellAddress.ToCellAddressInMatrix: relative (2,3) in a block whose
        /// top-left is (3,4) gives absolute (5,7). Nothing checks that the result lies inside the
        /// block.
        /// </summary>
        public CellAddress ToGridAddress(MatrixAddress matrixAddress) => 
            new CellAddress(matrixAddress.TopLeft.RowIndex + RowIndex, matrixAddress.TopLeft.ColumnIndex + ColumnIndex);

        /// <summary>
        /// The relative indices are used directly as both corners of a 1x1 block, without adding
        /// any block origin.
        /// </summary>
        public MatrixAddress ToMatrixAddress() => 
            new MatrixAddress(new CellAddress(RowIndex, ColumnIndex), new CellAddress(RowIndex, ColumnIndex));

        public CellAddressInMatrix MoveRight(int numColumns = 1) => new CellAddressInMatrix(RowIndex, ColumnIndex + numColumns);
        /// <summary>
        /// Column 2 moved left by 5 ends at column 0, not -3, so a clamped move can shift by less
        /// than asked.
        /// </summary>
        public CellAddressInMatrix MoveLeft(int numColumns = 1) => new CellAddressInMatrix(RowIndex, Math.Max(0, ColumnIndex - numColumns));  // cannot go below 0
        public CellAddressInMatrix MoveDown(int numRows = 1) => new CellAddressInMatrix(RowIndex + numRows, ColumnIndex);
        public CellAddressInMatrix MoveUp(int numRows = 1) => new CellAddressInMatrix(Math.Max(0, RowIndex - numRows), ColumnIndex); // cannot go below 0

        /// <summary>
        /// The absolute cell's indices are compared as they stand, with no conversion between
        /// relative and absolute coordinates.
        /// </summary>
        public bool Contains(CellAddress cellAddress) =>
            cellAddress.ColumnIndex == ColumnIndex &&
            cellAddress.RowIndex == RowIndex &&
            cellAddress.ColumnIndex == ColumnIndex &&
            cellAddress.RowIndex == RowIndex;
        /// <summary>
        /// This is true only when the block is a single cell at these same indices.
        /// </summary>
        public bool Contains(MatrixAddress matrixAddress) => matrixAddress.IsCell() && Intersects(matrixAddress);

        /// <summary>
        /// The matrix corners are compared as relative indices, with no conversion.
        /// </summary>
        public bool Intersects(MatrixAddress matrixAddress) =>
            matrixAddress.Contains(new CellAddress(RowIndex, ColumnIndex));

        public bool Matches(CellAddressInMatrix cellAddressInMatrix) =>
            cellAddressInMatrix.ColumnIndex == ColumnIndex &&
            cellAddressInMatrix.RowIndex == RowIndex;

        /// <summary>
        /// A zero or negative change gives back the 1x1 block; otherwise each side grows, with top
        /// and left clamped at 0. Example: (1,3) with 2 gives (0,1)-(3,5).
        /// </summary>
        public MatrixAddress Resize(int changePerSide) =>
            changePerSide <= 0 ?
            ToMatrixAddress() :
            new MatrixAddress(new CellAddress(Math.Max(0, RowIndex - changePerSide), Math.Max(0, ColumnIndex - changePerSide)), new CellAddress(RowIndex + changePerSide, ColumnIndex + changePerSide));

        public MatrixAddress ResizeRight(int change) =>
            change <= 0 ?
            ToMatrixAddress() :
            new MatrixAddress(new CellAddress(RowIndex, ColumnIndex), new CellAddress(RowIndex, ColumnIndex + change));

        /// <summary>
        /// The left edge stops at column 0, so column 1 with change 3 spans only columns 0 to 1.
        /// </summary>
        public MatrixAddress ResizeLeft(int change) =>
            change <= 0 ?
            ToMatrixAddress() :
            new MatrixAddress(new CellAddress(RowIndex, Math.Max(0, ColumnIndex - change)), new CellAddress(RowIndex, ColumnIndex));

        // cannot go below 0
        public MatrixAddress ResizeTop(int change) =>
            change <= 0 ?
            ToMatrixAddress() :
            new MatrixAddress(new CellAddress(Math.Max(0, RowIndex - change), ColumnIndex), new CellAddress(RowIndex, ColumnIndex));

        /// <summary>
        /// Growing downward has no upper bound.
        /// </summary>
        public MatrixAddress ResizeBottom(int change) =>
            change <= 0 ?
            ToMatrixAddress() :
            new MatrixAddress(new CellAddress(RowIndex, ColumnIndex), new CellAddress(RowIndex + change, ColumnIndex));

        /// <summary>
        /// The single entry carries the relative indices as a plain CellAddress.
        /// </summary>
        public IEnumerable<CellAddress> GetAllCellAddresses() => new List<CellAddress> { new CellAddress(RowIndex, ColumnIndex) };

        public IEnumerable<CellAddress> GetBorderCellAddresses() => GetAllCellAddresses();

        public IEnumerable<CellAddress> GetInteriorCellAddresses() => GetAllCellAddresses();

        public MatrixAddress GetTopRow() => new MatrixAddress(new CellAddress(RowIndex, ColumnIndex), new CellAddress(RowIndex, ColumnIndex));

        public MatrixAddress GetBottomRow() => GetTopRow();

        public MatrixAddress GetLeftmostColumn() => GetTopRow();

        public MatrixAddress GetRightmostColumn() => GetTopRow();
    }
}

/*
 * Locates a single cell by absolute row and column index and treats itself as a 1x1 block, so it
 * can answer the same address questions as a rectangular block. Row and column have no setter, so
 * an address never changes once built. Moves return new cell addresses, and resizes return a
 * MatrixAddress spanning the grown block. ToCellAddressInMatrix converts to coordinates relative
 * to an enclosing block's top-left corner, and returns null when the cell lies outside that block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public class CellAddress : IGridAddress<CellAddress>
    {
        public CellAddress() { }
        public CellAddress(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        public int RowIndex { get; }
        public int ColumnIndex { get; }

        public int NumRows => 1;
        public int NumColumns => 1;
        public int NumCells => 1;

        /// <summary>
        /// A single cell is a 1x1 block, so it counts as a cell, a row vector and a column vector
        /// at once.
        /// </summary>
        public bool IsCell() => true;
        public bool IsRowVector() => true;
        public bool IsColumnVector() => true;

        public MatrixAddress ToMatrixAddress() => new MatrixAddress(this, this);
        /// <summary>
        /// The conversion subtracts the block's top-left from this address. Example: cell (5,7) in
        /// a block whose top-left is (3,4) gives relative (2,3).
        /// </summary>
        public CellAddressInMatrix ToCellAddressInMatrix(MatrixAddress matrixAddress) =>
            matrixAddress.Contains(this) ?
            new CellAddressInMatrix(RowIndex - matrixAddress.TopLeft.RowIndex, ColumnIndex - matrixAddress.TopLeft.ColumnIndex) :
            null;

        /// <summary>
        /// Moves apply any signed offset with no bounds checking, so indices can go negative, and a
        /// negative count moves the opposite way.
        /// </summary>
        public CellAddress MoveRight(int numColumns = 1) => new CellAddress(RowIndex, ColumnIndex + numColumns);
        public CellAddress MoveLeft(int numColumns = 1) => new CellAddress(RowIndex, ColumnIndex - numColumns);
        public CellAddress MoveDown(int numRows = 1) => new CellAddress(RowIndex + numRows, ColumnIndex);
        public CellAddress MoveUp(int numRows = 1) => new CellAddress(RowIndex - numRows, ColumnIndex);

        public bool Contains(CellAddress cellAddress) =>
            cellAddress.ColumnIndex == ColumnIndex &&
            cellAddress.RowIndex == RowIndex &&
            cellAddress.ColumnIndex == ColumnIndex &&
            cellAddress.RowIndex == RowIndex;
        /// <summary>
        /// This is true only when the other block is itself a single cell that lies on this
        /// address.
        /// </summary>
        public bool Contains(MatrixAddress matrixAddress) => matrixAddress.IsCell() && Intersects(matrixAddress);

        public bool Intersects(MatrixAddress matrixAddress) => matrixAddress.Contains(this);

        public bool Matches(CellAddress cellAddress) =>
            cellAddress.ColumnIndex == ColumnIndex &&
            cellAddress.RowIndex == RowIndex;

        /// <summary>
        /// A zero or negative change returns the cell as a 1x1 block instead of shrinking it;
        /// otherwise every side grows by the change. Example: (2,2) with 1 gives (1,1)-(3,3).
        /// </summary>
        public MatrixAddress Resize(int changePerSide) =>
            changePerSide <= 0 ?
            ToMatrixAddress() :
            new MatrixAddress(new CellAddress(RowIndex - changePerSide, ColumnIndex - changePerSide), new CellAddress(RowIndex + changePerSide, ColumnIndex + changePerSide));
        /// <summary>
        /// Each one-sided resize grows only toward its own side and, like Resize, treats a zero or
        /// negative change as no change.
        /// </summary>
        public MatrixAddress ResizeRight(int change) => 
            change <= 0 ?
            ToMatrixAddress() :
            new MatrixAddress(new CellAddress(RowIndex, ColumnIndex), new CellAddress(RowIndex, ColumnIndex + change));

        public MatrixAddress ResizeLeft(int change) =>
            change <= 0 ?
            ToMatrixAddress() :
            new MatrixAddress(new CellAddress(RowIndex, ColumnIndex - change), new CellAddress(RowIndex, ColumnIndex));
        public MatrixAddress ResizeTop(int change) => 
            change <= 0 ?
            ToMatrixAddress() :
            new MatrixAddress(new CellAddress(RowIndex - change, ColumnIndex), new CellAddress(RowIndex, ColumnIndex));

        public MatrixAddress ResizeBottom(int change) =>
            change <= 0 ?
            ToMatrixAddress() :
            new MatrixAddress(new CellAddress(RowIndex, ColumnIndex), new CellAddress(RowIndex + change, ColumnIndex));

        /// <summary>
        /// A cell has no interior apart from its border, so the full list, the border list and the
        /// interior list each hold just this address.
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

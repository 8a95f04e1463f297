/*
 * Describes a rectangular block of a grid by its inclusive top-left and bottom-right absolute cell
 * addresses. Size is derived from the corners, so a block from (2,3) to (4,3) has 3 rows and 1
 * column. Every move, resize and edge accessor returns a new address, and the containment, overlap
 * and matching tests compare corner indices directly. Listing all cells or the interior uses one
 * row-major walk, shifted inward by an offset for the interior; the border is built edge by edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public class MatrixAddress : IGridAddress<MatrixAddress>
    {
        public MatrixAddress() { }
        /// <summary>
        /// The corners are stored as given, with no check on their order, so callers must pass the
        /// top-left first for the counts below to be positive.
        /// </summary>
        public MatrixAddress(CellAddress topLeft, CellAddress bottomRight)
        {
            TopLeft = topLeft;
            BottomRight = bottomRight;
        }

        public CellAddress TopLeft { get; }
        public CellAddress BottomRight { get; }

        /// <summary>
        /// Both ends are inclusive, hence the +1: rows 2 to 4 give 3 rows.
        /// </summary>
        public int NumRows => BottomRight.RowIndex - TopLeft.RowIndex + 1;
        public int NumColumns => BottomRight.ColumnIndex - TopLeft.ColumnIndex + 1;
        public int NumCells => NumRows * NumColumns;

        public bool IsCell() => IsRowVector() && IsColumnVector();
        public bool IsRowVector() => NumRows == 1;
        public bool IsColumnVector() => NumColumns == 1;

        /// <summary>
        /// A move shifts both corners by the same offset, so the block keeps its size.
        /// </summary>
        public MatrixAddress MoveRight(int numColumns = 1) => new MatrixAddress(TopLeft.MoveRight(numColumns), BottomRight.MoveRight(numColumns));
        public MatrixAddress MoveLeft(int numColumns = 1) => new MatrixAddress(TopLeft.MoveLeft(numColumns), BottomRight.MoveLeft(numColumns));
        public MatrixAddress MoveDown(int numRows = 1) => new MatrixAddress(TopLeft.MoveDown(numRows), BottomRight.MoveDown(numRows));
        public MatrixAddress MoveUp(int numRows = 1) => new MatrixAddress(TopLeft.MoveUp(numRows), BottomRight.MoveUp(numRows));

        /// <summary>
        /// Bounds are inclusive, so a cell on the block's edge or corner counts as contained.
        /// </summary>
        public bool Contains(CellAddress cellAddress) =>
            cellAddress.RowIndex >= TopLeft.RowIndex &&
            cellAddress.RowIndex <= BottomRight.RowIndex &&
            cellAddress.ColumnIndex >= TopLeft.ColumnIndex &&
            cellAddress.ColumnIndex <= BottomRight.ColumnIndex;

        /// <summary>
        /// Only corners are compared, and an equal block counts as contained.
        /// </summary>
        public bool Contains(MatrixAddress matrixAddress) =>
            matrixAddress.TopLeft.RowIndex >= TopLeft.RowIndex &&
            matrixAddress.BottomRight.RowIndex <= BottomRight.RowIndex &&
            matrixAddress.TopLeft.ColumnIndex >= TopLeft.ColumnIndex &&
            matrixAddress.BottomRight.ColumnIndex <= BottomRight.ColumnIndex;

        /// <summary>
        /// Overlap is tested on inclusive bounds, so blocks that share only one cell intersect.
        /// Example: (0,0)-(2,2) and (2,2)-(4,4).
        /// </summary>
        public bool Intersects(MatrixAddress matrixAddress) =>
            matrixAddress.TopLeft.RowIndex <= BottomRight.RowIndex &&
            matrixAddress.TopLeft.ColumnIndex <= BottomRight.ColumnIndex &&
            matrixAddress.BottomRight.RowIndex >= TopLeft.RowIndex &&
            matrixAddress.BottomRight.ColumnIndex >= TopLeft.ColumnIndex;

        /// <summary>
        /// With no overlap the result is null; otherwise it takes the larger top-left and the
        /// smaller bottom-right indices. Example: (0,0)-(3,3) with (2,1)-(5,2) gives (2,1)-(3,2).
        /// </summary>
        public MatrixAddress GetIntersection(MatrixAddress matrixAddress)
        {
            if (!Intersects(matrixAddress)) return null;

            var topLeftRowIndex = Math.Max(matrixAddress.TopLeft.RowIndex, TopLeft.RowIndex);
            var topLeftColumnIndex = Math.Max(matrixAddress.TopLeft.ColumnIndex, TopLeft.ColumnIndex);
            var topLeft = new CellAddress(topLeftRowIndex, topLeftColumnIndex);

            var bottomRightRowIndex = Math.Min(matrixAddress.BottomRight.RowIndex, BottomRight.RowIndex);
            var bottomRightColumnIndex = Math.Min(matrixAddress.BottomRight.ColumnIndex, BottomRight.ColumnIndex);
            var bottomRight = new CellAddress(bottomRightRowIndex, bottomRightColumnIndex);

            return new MatrixAddress(topLeft, bottomRight);
        }

        public bool Matches(MatrixAddress matrixAddress) =>
            matrixAddress.TopLeft.ColumnIndex == TopLeft.ColumnIndex &&
            matrixAddress.TopLeft.RowIndex == TopLeft.RowIndex &&
            matrixAddress.BottomRight.ColumnIndex == BottomRight.ColumnIndex &&
            matrixAddress.BottomRight.RowIndex == BottomRight.RowIndex;

        /// <summary>
        /// A zero or positive size moves every side outward by that amount. A negative size pulls
        /// each side inward in turn through the one-sided resizes, whose clamps stop the block from
        /// inverting. Example: (0,0)-(4,4) with -1 gives (1,1)-(3,3). With -3 the right and bottom
        /// edges stop at 1, then top and left are held at 1, giving (1,1)-(1,1).
        /// </summary>
        public MatrixAddress Resize(int sizePerSide) =>
            sizePerSide < 0 ? 
            ResizeRight(sizePerSide).ResizeBottom(sizePerSide).ResizeTop(sizePerSide).ResizeLeft(sizePerSide) : 
            new MatrixAddress(new CellAddress(TopLeft.RowIndex - sizePerSide, TopLeft.ColumnIndex - sizePerSide), 
                              new CellAddress(BottomRight.RowIndex + sizePerSide, BottomRight.ColumnIndex + sizePerSide));

        /// <summary>
        /// A positive size extends the right edge and a negative one pulls it in, but never left of
        /// the top-left column, so at least one column remains.
        /// </summary>
        public MatrixAddress ResizeRight(int size) => 
            new MatrixAddress(new CellAddress(TopLeft.RowIndex, TopLeft.ColumnIndex), 
                              new CellAddress(BottomRight.RowIndex, Math.Max(TopLeft.ColumnIndex, BottomRight.ColumnIndex + size)));

        /// <summary>
        /// A positive size moves the left edge further left; a negative one pulls it right, but
        /// never past the bottom-right column.
        /// </summary>
        public MatrixAddress ResizeLeft(int size) => 
            new MatrixAddress(new CellAddress(TopLeft.RowIndex, Math.Min(BottomRight.ColumnIndex, TopLeft.ColumnIndex  - size)),
                              new CellAddress(BottomRight.RowIndex, BottomRight.ColumnIndex));

        /// <summary>
        /// The top edge moves up for a positive size and down for a negative one, stopping at the
        /// bottom row.
        /// </summary>
        public MatrixAddress ResizeTop(int size) => 
            new MatrixAddress(new CellAddress(Math.Min(BottomRight.RowIndex, TopLeft.RowIndex  - size), TopLeft.ColumnIndex),
                              new CellAddress(BottomRight.RowIndex, BottomRight.ColumnIndex));

        /// <summary>
        /// The bottom edge moves down for a positive size and up for a negative one, never above
        /// the top row.
        /// </summary>
        public MatrixAddress ResizeBottom(int size) => 
            new MatrixAddress(new CellAddress(TopLeft.RowIndex, TopLeft.ColumnIndex),
                              new CellAddress(Math.Max(TopLeft.RowIndex, BottomRight.RowIndex + size), BottomRight.ColumnIndex));

        public IEnumerable<CellAddress> GetAllCellAddresses() => GetCellAddresses(0);

        public IEnumerable<CellAddress> GetBorderCellAddresses()
        {
            // With fewer than three rows or columns there is no interior, so every cell is a
            // border cell.
            if (NumRows < 3 || NumColumns < 3) return GetAllCellAddresses();

            var all = new List<CellAddress>(NumCells - (NumRows - 1) * (NumColumns - 1));
            // The top and bottom rows are added in pairs, column by column. For a 3x3 block at
            // (0,0) this gives (0,0), (2,0), (0,1), (2,1), (0,2), (2,2).
            for (var j = TopLeft.ColumnIndex; j <= BottomRight.ColumnIndex; j++)
            {
                all.Add(new CellAddress(TopLeft.RowIndex, j));
                all.Add(new CellAddress(BottomRight.RowIndex, j));
            }

            // The side columns cover only the rows strictly between top and bottom, so corners
            // aren't added twice. The 3x3 example adds (1,0) and (1,2), eight cells in all.
            for (var i = TopLeft.RowIndex + 1; i <= BottomRight.RowIndex - 1; i++)
            {
                all.Add(new CellAddress(i, TopLeft.ColumnIndex));
                all.Add(new CellAddress(i, BottomRight.ColumnIndex));
            }

            return all;
        }

        public IEnumerable<CellAddress> GetInteriorCellAddresses() => GetCellAddresses(1);


        // these two passed a border offset value so that there is code reuse between
        // getting the interior and getting all cell addresses 
        private List<CellAddress> GetCellAddresses(int borderOffset)
        {
            // A block with no cells left after trimming the offset from each side gives an empty
            // list; with offset 0 this also covers zero or negative sizes.
            if (NumRows <= borderOffset * 2 || NumColumns <= borderOffset * 2) return new List<CellAddress>();

            // Example: a 4x5 block with offset 1 leaves a 2x3 interior of 6 addresses, listed row
            // by row.
            var numInteriorRows = NumRows - borderOffset * 2;
            var numInteriorColumns = NumColumns - borderOffset * 2;

            var all = new List<CellAddress>((numInteriorRows) * (numInteriorColumns));

            for (var i = TopLeft.RowIndex + borderOffset; i <= BottomRight.RowIndex - borderOffset; i++)
                for (var j = TopLeft.ColumnIndex + borderOffset; j <= BottomRight.ColumnIndex - borderOffset; j++)
                    all.Add(new CellAddress(i, j));

            return all;
        }

        /// <summary>
        /// Each edge accessor returns a one-row or one-column block spanning this block's full
        /// width or height.
        /// </summary>
        public MatrixAddress GetTopRow() => new MatrixAddress(new CellAddress(TopLeft.RowIndex, TopLeft.ColumnIndex), new CellAddress(TopLeft.RowIndex, BottomRight.ColumnIndex));

        public MatrixAddress GetBottomRow() => new MatrixAddress(new CellAddress(BottomRight.RowIndex, TopLeft.ColumnIndex), new CellAddress(BottomRight.RowIndex, BottomRight.ColumnIndex));

        public MatrixAddress GetLeftmostColumn() => new MatrixAddress(new CellAddress(TopLeft.RowIndex, TopLeft.ColumnIndex), new CellAddress(BottomRight.RowIndex, TopLeft.ColumnIndex));

        public MatrixAddress GetRightmostColumn() => new MatrixAddress(new CellAddress(TopLeft.RowIndex, BottomRight.ColumnIndex), new CellAddress(BottomRight.RowIndex, BottomRight.ColumnIndex));

    }
}

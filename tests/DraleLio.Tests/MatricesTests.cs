/*
 * Tests the matrix types by building matrices from cell grids and vectors and slicing blocks by
 * address. It also resizes and compares MatrixAddress rectangles, maps cell addresses between grid
 * and matrix coordinates, and grows a region around an anchor cell in a grid. Helpers turn strings
 * into cell grids and turn matrices and addresses back into text such as "2,3-4,5", so each
 * expectation fits on one line. An address names the top-left and bottom-right cells inclusively,
 * e.g. 2,3-4,5 is a 3 × 3 block.
 */
using System.Linq;
using DraleLio.Utils.TypeExtensions.Matrices;
using Xunit;

namespace DraleLio.Tests
{
    public class MatricesTests
    {
        /// <summary>
        /// One row per string; a digit is a cell with that value, '.' a blank (null) cell.
        /// </summary>
        private static ICell<int>[,] Cells(params string[] rows)
        {
            // Every row must be as long as the first, which sets the column count.
            var cells = new ICell<int>[rows.Length, rows[0].Length];
            for (var i = 0; i < rows.Length; i++)
                for (var j = 0; j < rows[i].Length; j++)
                    if (rows[i][j] != '.')
                        cells[i, j] = new Cell<int>(rows[i][j] - '0');
            return cells;
        }

        private static string Values(IMatrix<int> m)
        {
            var a = ((Matrix<int>)m).As2DArray();
            // Rows are joined by ';' and cells by ',', e.g. "4,5;7,8".
            return string.Join(";", Enumerable.Range(0, a.GetLength(0)).Select(i => string.Join(",", Enumerable.Range(0, a.GetLength(1)).Select(j => a[i, j]))));
        }

        private static MatrixAddress At(int r1, int c1, int r2, int c2) => new MatrixAddress(new CellAddress(r1, c1), new CellAddress(r2, c2));

        /// <summary>
        /// A null address stays null, for missing intersections and regions.
        /// </summary>
        private static string Text(MatrixAddress a) =>
            a == null ? null : $"{a.TopLeft.RowIndex},{a.TopLeft.ColumnIndex}-{a.BottomRight.RowIndex},{a.BottomRight.ColumnIndex}";

        [Theory]
        [InlineData(1, 1, 2, 2, "4,5;7,8")]
        [InlineData(2, 0, 2, 2, "6,7,8")]
        public void GetMatrix_GivesTheBlockAtTheAddress_FromAMatrixOrAGrid(int r1, int c1, int r2, int c2, string expected)
        {
            // Each cell's value is row × 3 + column, so block 1,1-2,2 holds "4,5;7,8" and row 2
            // alone holds "6,7,8".
            var cells = Cells("012", "345", "678");
            var provider = new MatrixProvider<int>();

            // Slicing a matrix and slicing a grid must give the same block.
            Assert.Equal(expected, Values(((Matrix<int>)provider.GetMatrix(cells)).GetMatrix(At(r1, c1, r2, c2))));
            Assert.Equal(expected, Values(new SimpleFiniteGrid<int>(cells, provider).GetMatrix(At(r1, c1, r2, c2))));
        }

        [Fact]
        public void MatrixProvider_BuildsFromRowOrColumnVectors()
        {
            var provider = new MatrixProvider<int>();
            ICell<int>[] Vec(int a, int b) => new ICell<int>[] { new Cell<int>(a), new Cell<int>(b) };

            Assert.Equal("1,2;3,4", Values(provider.GetMatrix(new IRowVector<int>[] { new RowVector<int>(Vec(1, 2)), new RowVector<int>(Vec(3, 4)) })));
            // Column vectors become columns, so (1,2) and (3,4) read row by row as "1,3;2,4".
            Assert.Equal("1,3;2,4", Values(provider.GetMatrix(new IColumnVector<int>[] { new ColumnVector<int>(Vec(1, 2)), new ColumnVector<int>(Vec(3, 4)) })));

            // "1." is one row with one value and one null, so one non-null cell and a row vector
            // but not a column vector.
            var m = (Matrix<int>)provider.GetMatrix(Cells("1."));
            Assert.Equal(1, m.NumNonNullCells);
            Assert.True(m.IsRowVector() && !m.IsColumnVector());
            Assert.Null(m.GetCell(new CellAddress(0, 1)));
            Assert.True(((Matrix<int>)provider.GetEmptyMatrix()).IsEmpty());
            // A cell built with no value counts as empty, so this matrix is empty like an all-null
            // one.
            Assert.True(new Matrix<int>(new ICell<int>[,] { { new Cell<int>(), null } }).IsEmpty());
        }

        [Theory]
        [InlineData("Resize", 1, "1,2-5,6")]
        [InlineData("Resize", -1, "3,4-3,4")]
        [InlineData("Resize", -5, "2,3-2,3")]        // shrinking stops at one cell
        [InlineData("ResizeRight", -10, "2,3-4,3")]
        [InlineData("ResizeLeft", 2, "2,1-4,5")]
        [InlineData("ResizeTop", -10, "4,3-4,5")]
        [InlineData("ResizeBottom", 2, "2,3-6,5")]
        public void MatrixAddress_ResizesPerSide_StoppingAtOneRowOrColumn(string how, int change, string expected)
        {
            var a = At(2, 3, 4, 5);
            // From 2,3-4,5: Resize(1) moves every side out by one to 1,2-5,6, and ResizeLeft(2)
            // moves the left edge from column 3 to 1. Resize(-5) keeps the top-left cell 2,3,
            // ResizeRight(-10) keeps column 3, and ResizeTop(-10) keeps row 4.
            var resized = how == "Resize" ? a.Resize(change) : how == "ResizeRight" ? a.ResizeRight(change) : how == "ResizeLeft" ? a.ResizeLeft(change) : how == "ResizeTop" ? a.ResizeTop(change) : a.ResizeBottom(change);
            Assert.Equal(expected, Text(resized));
        }

        [Fact]
        public void MatrixAddress_ContainsIntersectsAndListsItsCells()
        {
            var a = At(2, 3, 4, 5);
            Assert.True(a.Contains(At(3, 4, 4, 5)));
            Assert.False(a.Contains(At(1, 3, 4, 5)));
            Assert.True(a.Intersects(At(4, 5, 6, 9)));   // sharing one corner cell is enough
            Assert.False(a.Intersects(At(5, 5, 6, 6)));
            // Rows 2–4 and columns 3–4 are in both rectangles, giving 2,3-4,4.
            Assert.Equal("2,3-4,4", Text(At(0, 0, 4, 4).GetIntersection(At(2, 3, 6, 9))));
            Assert.Null(a.GetIntersection(At(5, 5, 6, 6)));

            // The 3 × 3 block has 9 cells, of which 8 are border cells; Distinct counts each cell
            // once even if a corner is listed twice.
            Assert.Equal(8, a.GetBorderCellAddresses().Select(c => (c.RowIndex, c.ColumnIndex)).Distinct().Count());
            Assert.Equal("3,4-3,4", Text(a.GetInteriorCellAddresses().Single().ToMatrixAddress()));
            // With only two rows, every cell is on the border, so there is no interior.
            Assert.Empty(At(0, 0, 1, 4).GetInteriorCellAddresses());

            // Relative to top-left 2,3, grid cell 5,4 is matrix cell 3,1; ToGridAddress adds the
            // offset back.
            var inMatrix = new CellAddress(5, 4).ToCellAddressInMatrix(At(2, 3, 9, 9));
            Assert.Equal((3, 1), (inMatrix.RowIndex, inMatrix.ColumnIndex));
            Assert.Equal("5,4-5,4", Text(inMatrix.ToGridAddress(At(2, 3, 9, 9)).ToMatrixAddress()));
            Assert.Null(new CellAddress(0, 0).ToCellAddressInMatrix(a));
        }

        [Fact]
        public void CellAddresses_IntersectAMatrixThatCoversThem()
        {
            var a = At(2, 3, 4, 5);
            Assert.True(new CellAddress(3, 4).Intersects(a));
            // The in-matrix address is compared by its own row and column, 4,5, against a's rows
            // 2–4 and columns 3–5.
            Assert.True(new CellAddressInMatrix(4, 5).Intersects(a));
            Assert.False(new CellAddress(5, 4).Intersects(a));
            Assert.False(new CellAddressInMatrix(3, 2).Intersects(a));
            Assert.False(new CellAddress(3, 4).Contains(a));   // a cell contains only its own one-cell address
            Assert.True(new CellAddress(3, 4).Contains(At(3, 4, 3, 4)));
        }

        [Theory]
        [InlineData(1, 1, false, false, 54, -1, "1,1-3,3")]
        [InlineData(2, 2, false, false, 54, -1, "2,2-3,3")]  // without lookUp/lookLeft the region starts at the anchor
        [InlineData(2, 2, true, true, 54, -1, "1,1-3,3")]
        [InlineData(1, 1, false, false, 2, -1, "1,1-3,2")]   // at most two columns
        [InlineData(1, 1, false, false, 54, 3, "1,1-3,2")]   // a blocker on column 3
        [InlineData(2, 5, false, false, 54, -1, "2,5-3,6")]
        [InlineData(5, 4, false, false, 54, -1, "5,4-6,7")]  // the blank inside the block does not end it
        [InlineData(1, 1, false, false, 1, -1, "1,1-1,1")]
        public void FindSmallestRegion_GrowsToTheBorderedBlock(int row, int col, bool lookUp, bool lookLeft, int maxColumns, int blockerColumn, string expected)
        {
            // Holds three blocks separated by blank rows or columns: digits at 1,1-3,3, sevens at
            // 2,5-3,6, and fives at 5,4-6,7 with a blank at 6,5.
            var grid = new SimpleFiniteGrid<int>(Cells(
                "..........",
                ".123......",
                ".456.77...",
                ".789.77...",
                "..........",
                "....5555..",
                "....5.55.."), new MatrixProvider<int>());
            // A blocker is a full-height column in the grid.
            var blockers = blockerColumn < 0 ? null : new[] { At(0, blockerColumn, 6, blockerColumn) };

            // maxColumns 1 also caps rows at 1, so anchor 1,1 gives the single cell 1,1; otherwise
            // the row cap is 100000.
            Assert.Equal(expected, Text(grid.FindSmallestRegion(new CellAddress(row, col), blockers, lookUp, lookLeft, maxColumns, maxColumns == 1 ? 1 : 100000)));
            // An anchor that lies inside a blocker gives no region.
            Assert.Null(grid.FindSmallestRegion(new CellAddress(1, 1), new[] { At(1, 1, 1, 1) }));
        }
    }
}

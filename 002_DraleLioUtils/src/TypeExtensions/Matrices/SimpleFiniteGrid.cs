using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static DraleLio.Utils.TypeExtensions.ArrayExtensions;

namespace DraleLio.Utils.TypeExtensions.Matrices
{
    /// <summary>
    /// Grid over a fixed two-dimensional cell array; a null cell counts as blank, and the search
    /// methods below treat any bordered block of non-null cells as a region.
    /// </summary>
    public class SimpleFiniteGrid<T> : IGrid<T>, IHaveCells<T>
    {
        private ICell<T>[,] _cells;
        private IMatrix<T> _cellsAsMatrix;

        private IMatrixProvider<T> _matrixProvider;

        public SimpleFiniteGrid(ICell<T>[,] cells, IMatrixProvider<T> matrixProvider)
        {
            _cells = cells;
            _matrixProvider = matrixProvider;

            // The whole-grid matrix is built once here, so later changes to the provider do not
            // affect it.
            _cellsAsMatrix = _matrixProvider.GetMatrix(_cells);
        }

        public IEnumerable<ICell<T>> Cells => GetAllCells();

        public int NumRows => _cells.GetLength(0);

        public int NumColumns => _cells.GetLength(1);

        /// <summary>
        /// Returns cells in row-major order (row 0 left to right, then row 1), or null when no
        /// array was given.
        /// </summary>
        private List<ICell<T>> GetAllCells()
        {
            if (_cells == null)
                return null;

            var allCells = new List<ICell<T>>(_cells.NumRows() * _cells.NumColumns());
            for (int r = 0; r < _cells.NumRows(); r++)
            {
                for (int c = 0; c < _cells.NumColumns(); c++)
                {
                    allCells.Add(_cells[r, c]);
                }
            }
            return allCells;
        }

        /// <summary>
        /// Out-of-range or null addresses yield null rather than throwing, the same value an
        /// unfilled cell gives.
        /// </summary>
        public ICell<T> GetCell(CellAddress cellAddress)
        {
            if (!IsInGrid(cellAddress))
                return null;

            return _cells[cellAddress.RowIndex, cellAddress.ColumnIndex];
        }

        /// <summary>
        /// Each address maps to one result in the same order; addresses outside the grid appear as
        /// null entries.
        /// </summary>
        public IEnumerable<ICell<T>> GetCells(IEnumerable<CellAddress> cellAddresses)
        {
            if (cellAddresses == null)
                return null;

            return cellAddresses.Select(cellAddress => GetCell(cellAddress)).ToList();  // .ToList() forces immediate evaluation, which is slightly better in practice, but slightly worse in theory.
        }

        private bool IsInGrid(CellAddress cellAddress)
        {
            if (cellAddress == null)
                return false;

            var rowIndex = cellAddress.RowIndex;
            var colIndex = cellAddress.ColumnIndex;

            return (rowIndex >= 0 && rowIndex < NumRows && colIndex >= 0 && colIndex < NumColumns);
        }

        /// <summary>
        /// Checks only the outer corners, so a block whose corners are inside the grid is fully
        /// inside it.
        /// </summary>
        private bool IsInGrid(MatrixAddress matrixAddress)
        {
            if (matrixAddress == null)
                return false;

            var topRowIndex = matrixAddress.TopLeft.RowIndex;
            var tomColIndex = matrixAddress.TopLeft.ColumnIndex;
            var bottomRowIndex = matrixAddress.BottomRight.RowIndex;
            var bottomColIndex = matrixAddress.BottomRight.ColumnIndex;

            return (topRowIndex >= 0 && bottomRowIndex < NumRows && tomColIndex >= 0 && bottomColIndex < NumColumns);
        }

        public IMatrix<T> GetMatrix(MatrixAddress matrixAddress)
        {
            if (matrixAddress == null)
                return null;

            // Could do some bounds checking...but I choose to depend on CopyTo's exceptions if the matrixAddress has invalid bounds.

            var rowSize = matrixAddress.NumRows;
            var colSize = matrixAddress.NumColumns;
            var cellsForMatrix = new ICell<T>[rowSize, colSize];
            _cells.CopyTo(cellsForMatrix, matrixAddress.TopLeft.RowIndex, matrixAddress.TopLeft.ColumnIndex, 0, 0);

            return _matrixProvider.GetMatrix(cellsForMatrix);
        }

        #region Magic for the FindSmallestRegion method
        /// <summary>
        /// Shared by every grid instance, so updates to the best region are serialized across all
        /// concurrent searches.
        /// </summary>
        private static readonly object SetSmallestLockObj = new object();

        private const int DefaultFindAreaMaxColumns = 54;   // The CellPhone is very specific I don't want regions larger in either direction.
        private const int DefaultFindAreaMaxRows = 100000;

        public MatrixAddress FindSmallestRegion(CellAddress anchor, IEnumerable<MatrixAddress> blockers = null, bool lookUp = false, bool lookLeft = false, int maxColumns = DefaultFindAreaMaxColumns, int maxRows = DefaultFindAreaMaxRows)
        {
            return FindSmallestRegion(anchor?.ToMatrixAddress(), blockers, lookUp, lookLeft, maxColumns, maxRows);
        }

        /// <summary>
        /// Returns null when the anchor is null or lies inside a blocker; otherwise it returns
        /// either the smallest bordered region found or the expanded start block.
        /// </summary>
        public MatrixAddress FindSmallestRegion(MatrixAddress anchor, IEnumerable<MatrixAddress> blockers = null, bool lookUp = false, bool lookLeft = false, int maxColumns = DefaultFindAreaMaxColumns, int maxRows = DefaultFindAreaMaxRows)
        {
            if (anchor == null)
                return null;    // It would be ok if the anchor was empty, but not null.

            // I considered doing a preliminary "IsRegion" check, but everything I could think of would create false positives, negating the existence of the method.

            var allBlockers = GetAllBlockers(anchor, blockers, lookUp, lookLeft, maxColumns, maxRows).ToList();

            // Strange edge case: this anchor is blocked by one of the blockers.
            if (allBlockers.Any(b => b.Contains(anchor)))
                return null;

            // A non-positive limit or a 1x1 limit leaves no room to grow, so the anchor itself is
            // the answer.
            if (maxColumns <= 0 || maxRows <= 0 || (maxColumns == 1 && maxRows == 1))
                return anchor;  // Since we already checked whether the anchor was blocked at this point, we can just return the anchor.

            var smallestAreaFound = new Ref2Vals<MatrixAddress, int>();
            var bestStartMatrix = FindBestStartMatrix(anchor, allBlockers, lookUp, lookLeft, maxColumns, maxRows);
            // The root task is waited on, and child searches are attached to their parents, so
            // Wait returns only after the whole recursive search has finished.
            Task.Factory.StartNew(() => FindSmallestRegion(bestStartMatrix, areasChecked: new ConcurrentBag<MatrixAddress>(), smallestAreaFound, allBlockers, blockedUp: false, blockedLeft: false, blockedDown: false, blockedRight: false, lookUp, lookLeft, maxColumns, maxRows)).Wait();

            // If no candidate ever qualified as a region, the expanded start block is returned
            // instead.
            return smallestAreaFound.Value1 ?? bestStartMatrix;
        }

        /// <summary>
        /// Grows the anchor left (optional), right, up (optional) and down across filled cells,
        /// stopping at blank cells, blockers or the size limits. Columns are settled before rows,
        /// so the row scans only cover the widened column span.
        /// </summary>
        private MatrixAddress FindBestStartMatrix(MatrixAddress anchor, IEnumerable<MatrixAddress> blockers, bool lookUp, bool lookLeft, int maxColumns, int maxRows)
        {
            if (anchor == null)
                return null;

            var startTop = anchor.TopLeft.RowIndex;   // It may seem a little silly to assign these 2 array indexes before processing them, but we'll want them after our loop on rows (vertical), and that loop doesn't change the values of these variables.
            var startBottom = anchor.BottomRight.RowIndex;
            var startLeft = anchor.TopLeft.ColumnIndex;

            int startRight;

            if (lookLeft)   // Adjust our starting left border, because we want more surrounding area accessible.
            {
                // Example: with the right column at 10 and maxColumns 4, columns 9 down to 7 are
                // scanned, and -1 keeps the scan from going past column 0.
                var processedToColIndex = System.Math.Max(-1, anchor.BottomRight.ColumnIndex - maxColumns);    // We'll eventually loop up to and including this index. I don't recommend a max extra column size greater than +/-54 for a single area. Think there may be rare exceptions if you have maxColumns > 54 and your app's max display area could fully display a row directed from left to right.
                for (int r = startTop; r <= startBottom; r++)
                {
                    if (processedToColIndex == startLeft - 1)   // This means we couldn't successfully add a column, so we can stop checking for more columns.
                        break;

                    for (int c = startLeft - 1; c > processedToColIndex; c--)
                    {
                        var cellAddress = new CellAddress(r, c);
                        if (blockers.Any(b => b.Contains(cellAddress)))
                        {
                            processedToColIndex = c;    // We won't check this index again because it's now blocked, so skip this column next time by setting the terminator (processedToColIndex) to the current index.
                            startLeft = c + 1;    // Revert startLeft back to it's original base value, else we're going to have startLeft too small if the checkedColIndex is a blocker.
                            break;  // We're not addressing continuity issues right now, so break...optimization probably unnecessary at this point anyway.
                        }

                        if (GetCell(cellAddress) == null)
                        {
                            startLeft = System.Math.Min(startLeft, c + 1);   // We want to make sure we only improve our start left. E.g., don't allow us to also shrink our start right.
                            break;  // We don't have to do a deeper row check once we determine that this is an exterior anchor...it just saves us from doing unnecessary work.
                        }

                        startLeft = System.Math.Min(startLeft, c);   // We want to make sure we only improve our start left. E.g., don't allow us to also shrink our start right.
                    }
                }
            }

            startRight = anchor.BottomRight.ColumnIndex;
            // The limit is measured from the possibly widened left edge. Example: left 3 with
            // maxColumns 5 lets columns reach up to 7; the Max keeps at least the anchor's own
            // right column.
            int cutoffIndex = System.Math.Max(anchor.BottomRight.ColumnIndex + 1, startLeft + maxColumns);

            for (int r = startTop; r <= startBottom; r++)
            {
                if (cutoffIndex == startRight + 1)  // This means we couldn't successfully add a column, so we can stop checking for more columns.
                    break;

                for (int c = startRight + 1; c < cutoffIndex; c++)
                {
                    var cellAddress = new CellAddress(r, c);
                    if (blockers.Any(b => b.Contains(cellAddress)))
                    {
                        // A blocker also shortens the scan for every later row, so the block never
                        // spans past it.
                        cutoffIndex = c;
                        startRight = c - 1;
                        break;
                    }

                    if (GetCell(cellAddress) == null)
                    {
                        startRight = System.Math.Max(startRight, c - 1);   // We want to make sure we only improve our start right. E.g., don't allow us to also improve/lower our start left.
                        break;
                    }

                    startRight = System.Math.Max(startRight, c);   // We want to make sure we only improve our start right. E.g., don't allow us to also improve/lower our start left.
                }
            }

            if (lookUp) // Adjust our starting top, because we want more surrounding area accessible.
            {
                var processedToRowIndex = System.Math.Max(-1, anchor.BottomRight.RowIndex - maxRows);    // We'll eventually loop up to and including this index. I don't recommend a max extra row size greater than +/-100000 for a single area. Think there may be rare exceptions.

                for (int c = startLeft; c <= startRight; c++)
                {
                    if (processedToRowIndex == startTop - 1)    // This means we couldn't successfully add/improve a row, so we can stop checking for more rows.
                        break;

                    for (int r = startTop - 1; r > processedToRowIndex; r--)
                    {
                        var cellAddress = new CellAddress(r, c);
                        if (blockers.Any(b => b.Contains(cellAddress)))
                        {
                            processedToRowIndex = r;    // We won't check this index again because it's now blocked, so skip this column next time by setting the terminator (processedToRowIndex) to the current index.
                            startTop = r + 1; // Revert startTop back to it's original base value, else we're going to have startTop too small if the checkedRowIndex is a a blocker.
                            break;  // We're not addressing continuity issues right now, so break...optimization probably unnecessary at this point anyway.
                        }

                        if (GetCell(cellAddress) == null)
                        {
                            startTop = System.Math.Min(startTop, r + 1);   // We want to make sure we only improve our start top. E.g., don't allow us to also shrink our start bottom.
                            break;  // We don't have to do a deeper row check once we determine that this is an exterior anchor...it just saves us from doing unnecessary work.
                        }

                        startTop = System.Math.Min(startTop, r);   // We want to make sure we only improve our start top. E.g., don't allow us to also shrink our start bottom.
                    }
                }
            }

            var startBottom2 = anchor.BottomRight.RowIndex;
            // Same as the column case: the row limit is counted from the possibly raised top edge.
            cutoffIndex = System.Math.Max(anchor.BottomRight.RowIndex + 1, startTop + maxRows);   // We process +/-100000 for a single area as stated above.

            for (int c = startLeft; c <= startRight; c++)
            {
                if (cutoffIndex == startBottom2 + 1)    // This means we couldn't successfully add a row, so we can stop checking for more rows.
                    break;

                for (int r = startBottom2 + 1; r < cutoffIndex; r++)
                {
                    var cellAddress = new CellAddress(r, c);
                    if (blockers.Any(b => b.Contains(cellAddress)))
                    {
                        cutoffIndex = r;
                        startBottom2 = r - 1;
                        break;
                    }

                    if (GetCell(cellAddress) == null)
                    {
                        startBottom2 = System.Math.Max(startBottom2, r - 1);   // We want to make sure we only improve our start bottom. E.g., don't allow us to also improve/lower our start top.
                        break;
                    }

                    startBottom2 = System.Math.Max(startBottom2, r);   // We want to make sure we only improve our start bottom. E.g., don't allow us to also improve/lower our start top.
                }
            }

            return new MatrixAddress(new CellAddress(startTop, startLeft), new CellAddress(startBottom2, startRight));
        }

        /// <summary>
        /// A single search step. It prunes candidates already checked or larger than the best
        /// found, records a candidate that is a region, and otherwise fans out one task per edge
        /// that can still grow.
        /// </summary>
        private void FindSmallestRegion(MatrixAddress startMatrix, ConcurrentBag<MatrixAddress> areasChecked, Ref2Vals<MatrixAddress, int> smallestAreaFound, IEnumerable<MatrixAddress> blockers, bool blockedUp, bool blockedLeft, bool blockedDown, bool blockedRight, bool lookUp, bool lookLeft, int maxColumns, int maxRows)
        {
            if (AlreadyTooLarge(startMatrix, smallestAreaFound) || AlreadyChecked(startMatrix, areasChecked))
                return;

            // The bag only grows; the Any check and the Add are not atomic, so two tasks can
            // occasionally evaluate the same block.
            areasChecked.Add(startMatrix);
            if (IsRegion(startMatrix, blockers, maxColumns, maxRows))
            {
                SetSmallestRegion(startMatrix, smallestAreaFound);
                return;
            }

            var bestStartMatrix = FindBestStartMatrix(startMatrix, blockers, lookUp, lookLeft, maxColumns, maxRows);
            if (AlreadyTooLarge(bestStartMatrix, smallestAreaFound))
                return;

            if (!bestStartMatrix.Matches(startMatrix) && AlreadyChecked(bestStartMatrix, areasChecked))  // Just in case our startMatrix was our best start...which it may very well be.
                return;

            if (IsRegion(bestStartMatrix, blockers, maxColumns, maxRows))   // Might as well check that this best start is a region...the chances it could be are higher than a randomly tested starting matrix.
            {
                areasChecked.Add(bestStartMatrix);
                SetSmallestRegion(bestStartMatrix, smallestAreaFound);
                return;
            }

            ExpandAndCheck(bestStartMatrix, areasChecked, smallestAreaFound, blockers, blockedUp, blockedLeft, blockedDown, blockedRight, lookUp, lookLeft, maxColumns, maxRows);
        }

        private bool AlreadyTooLarge(MatrixAddress startMatrix, Ref2Vals<MatrixAddress, int> smallestAreaFound)
        {
            // Equal-sized blocks are not pruned, because SetSmallestRegion can still prefer one of
            // them by its non-null count.
            return smallestAreaFound.Value1 != null && smallestAreaFound.Value1.NumCells < startMatrix.NumCells;  // If found area was smaller or equal (this case we do <) in cell count, we shouldn't bother with an area that obviously can't be better (I don't believe). And when checking after calling FindBestStartMatrix, we're comparing those adjusted matrix areas.
        }

        private bool AlreadyChecked(MatrixAddress startMatrix, ConcurrentBag<MatrixAddress> areasChecked)
        {
            return areasChecked.Any(area => area.Matches(startMatrix));
        }

        /// <summary>
        /// Compares without the lock first, then repeats the comparison under the lock so that
        /// concurrent writers cannot replace a smaller result with a larger one.
        /// </summary>
        private void SetSmallestRegion(MatrixAddress startMatrix, Ref2Vals<MatrixAddress, int> smallestAreaFound)
        {
            var cellCount = startMatrix.NumCells;
            var minCellCount = smallestAreaFound?.Value1?.NumCells ?? int.MaxValue;
            if (cellCount > minCellCount)
                return;

            var nonNullCount = GetMatrix(startMatrix).NumNonNullCells;

            // When cell counts tie, the block with more non-null cells wins.
            if (cellCount == minCellCount && nonNullCount <= smallestAreaFound.Value2)   // Favor the fewest number of null/blank cells. Fewer cells to process.
                return;

            lock (SetSmallestLockObj)
            {
                minCellCount = smallestAreaFound?.Value1?.NumCells ?? int.MaxValue;
                if (cellCount > minCellCount || (cellCount == minCellCount && nonNullCount <= smallestAreaFound.Value2))
                    return;

                // It's extra complex because we want to first determine whether this matrix area is one of our winners.
                smallestAreaFound.Value1 = startMatrix;
                smallestAreaFound.Value2 = nonNullCount;
            }
        }

        private void ExpandAndCheck(MatrixAddress startMatrix, ConcurrentBag<MatrixAddress> areasChecked, Ref2Vals<MatrixAddress, int> smallestAreaFound, IEnumerable<MatrixAddress> blockers, bool blockedUp, bool blockedLeft, bool blockedDown, bool blockedRight, bool lookUp, bool lookLeft, int maxColumns, int maxRows)
        {
            // The one-cell ring around the block; each of its sides is tested for content before
            // growing in that direction.
            var matrixBorder = startMatrix.Resize(1);
            MatrixAddress resizedUp = null, resizedLeft = null, resizedDown = null, resizedRight = null;

            // When a dimension is at its limit, growth is stopped on both sides of that axis.
            var isAtMaxRows = startMatrix.NumRows == maxRows;
            var isAtMaxCols = startMatrix.NumColumns == maxColumns;
            var didNotFindUp = blockedUp || isAtMaxRows;
            var didNotFindLeft = blockedLeft || isAtMaxCols;
            var didNotFindDown = blockedDown || isAtMaxRows;
            var didNotFindRight = blockedRight || isAtMaxCols;

            blockedUp |= isAtMaxRows;
            blockedLeft |= isAtMaxCols;
            blockedDown |= isAtMaxRows;
            blockedRight |= isAtMaxCols;

            if (!blockedUp)
            {
                resizedUp = startMatrix.ResizeTop(1);
                blockedUp = blockers.Any(b => b.Intersects(resizedUp.GetTopRow()));
                didNotFindUp = blockedUp || GetMatrix(matrixBorder.GetTopRow()).Cells.All(c => c == null);
                // Growing upward reaches the row limit, so downward growth is shut off for this
                // branch and its child tasks.
                if (!didNotFindUp && resizedUp.NumRows == maxRows)
                {
                    blockedDown = true;
                    didNotFindDown = true;
                }
            }

            if (!blockedLeft)
            {
                resizedLeft = startMatrix.ResizeLeft(1);
                blockedLeft = blockers.Any(b => b.Intersects(resizedLeft.GetLeftmostColumn()));
                didNotFindLeft = blockedLeft || GetMatrix(matrixBorder.GetLeftmostColumn()).Cells.All(c => c == null);
                if (!didNotFindLeft && resizedLeft.NumColumns == maxColumns)
                {
                    blockedRight = true;
                    didNotFindRight = true;
                }
            }

            if (!blockedDown)
            {
                resizedDown = startMatrix.ResizeBottom(1);
                blockedDown = blockers.Any(b => b.Intersects(resizedDown.GetBottomRow()));
                didNotFindDown = blockedDown || GetMatrix(matrixBorder.GetBottomRow()).Cells.All(c => c == null);
                if (!didNotFindDown && resizedDown.NumRows == maxRows)
                    blockedUp = true;
            }

            if (!blockedRight)
            {
                resizedRight = startMatrix.ResizeRight(1);
                blockedRight = blockers.Any(b => b.Intersects(resizedRight.GetRightmostColumn()));
                didNotFindRight = blockedRight || GetMatrix(matrixBorder.GetRightmostColumn()).Cells.All(c => c == null);
                if (!didNotFindRight && resizedRight.NumColumns == maxColumns)
                    blockedLeft = true;
            }

            // The flags are captured after all four sides are evaluated, so every child task
            // receives the same blocked state.
            if (!didNotFindUp)
            {
                Task.Factory.StartNew(() => FindSmallestRegion(
                    resizedUp,
                    areasChecked,
                    smallestAreaFound,
                    blockers,
                    blockedUp, blockedLeft, blockedDown, blockedRight,
                    lookUp, lookLeft,
                    maxColumns, maxRows), TaskCreationOptions.AttachedToParent);
            }

            if (!didNotFindLeft)
            {
                Task.Factory.StartNew(() => FindSmallestRegion(
                    resizedLeft,
                    areasChecked,
                    smallestAreaFound,
                    blockers,
                    blockedUp, blockedLeft, blockedDown, blockedRight,
                    lookUp, lookLeft,
                    maxColumns, maxRows), TaskCreationOptions.AttachedToParent);
            }

            if (!didNotFindDown)
            {
                Task.Factory.StartNew(() => FindSmallestRegion(
                    resizedDown,
                    areasChecked,
                    smallestAreaFound,
                    blockers,
                    blockedUp, blockedLeft, blockedDown, blockedRight,
                    lookUp, lookLeft,
                    maxColumns, maxRows), TaskCreationOptions.AttachedToParent);
            }

            if (!didNotFindRight)
            {
                Task.Factory.StartNew(() => FindSmallestRegion(
                    resizedRight,
                    areasChecked,
                    smallestAreaFound,
                    blockers,
                    blockedUp, blockedLeft, blockedDown, blockedRight,
                    lookUp, lookLeft,
                    maxColumns, maxRows), TaskCreationOptions.AttachedToParent);
            }
        }

        /// <summary>
        /// A block counts as a region when every side of its surrounding ring is either entirely
        /// blank or touched by a blocker. A side that is already at its size limit does not need to
        /// be bordered.
        /// </summary>
        private bool IsRegion(MatrixAddress matrixAddress, IEnumerable<MatrixAddress> blockers, int maxColumns, int maxRows)
        {
            if (matrixAddress.NumColumns >= maxColumns && matrixAddress.NumRows >= maxRows)
                return true;

            var matrixBorder = matrixAddress.Resize(1);
            var topBorder = matrixBorder.GetTopRow();
            // Resize(-1) trims the corner cells from the ring side, so a blocker that touches only
            // a diagonal corner does not count.
            var topClosed = blockers.Any(b => b.Intersects(topBorder.Resize(-1))) || GetMatrix(topBorder).Cells.All(c => c == null);

            var bottomBorder = matrixBorder.GetBottomRow();
            var bottomClosed = blockers.Any(b => b.Intersects(bottomBorder.Resize(-1))) || GetMatrix(bottomBorder).Cells.All(c => c == null);

            if (matrixAddress.NumColumns >= maxColumns && topClosed && bottomClosed)
                return true;

            var leftBorder = matrixBorder.GetLeftmostColumn();
            var leftClosed = blockers.Any(b => b.Intersects(leftBorder.Resize(-1))) || GetMatrix(leftBorder).Cells.All(c => c == null);

            var rightBorder = matrixBorder.GetRightmostColumn();
            var rightClosed = blockers.Any(b => b.Intersects(rightBorder.Resize(-1))) || GetMatrix(rightBorder).Cells.All(c => c == null);

            if (matrixAddress.NumRows >= maxRows && leftClosed && rightClosed)
                return true;

            return topClosed && bottomClosed && leftClosed && rightClosed;   // We're basically saying that we have a bounding box all around perfecting framing/containing our area that's filled in at least one cell, so we can conclude that this region is complete.
        }

        /// <summary>
        /// Adds four one-cell-thick walls just beyond the largest block allowed around the anchor,
        /// clamped to the grid edges, so blockers alone limit how far the search can grow. Up and
        /// left stay close to the anchor unless lookUp or lookLeft is set.
        /// </summary>
        private IEnumerable<MatrixAddress> GetAllBlockers(MatrixAddress anchor, IEnumerable<MatrixAddress> blockers, bool lookUp, bool lookLeft, int maxColumns, int maxRows)
        {
            var maxRows2 = System.Math.Max(maxRows, anchor.NumRows);
            var maxColumns2 = System.Math.Max(maxColumns, anchor.NumColumns);

            // Example: bottom row 20, anchor 3 rows tall, lookUp false: the wall sits at row 17,
            // directly above the anchor.
            var upLimiter = new MatrixAddress(new CellAddress(System.Math.Max(-1, anchor.BottomRight.RowIndex - (lookUp ? maxRows2 : anchor.NumRows)), anchor.TopLeft.ColumnIndex), new CellAddress(System.Math.Max(-1, anchor.BottomRight.RowIndex - (lookUp ? maxRows2 : anchor.NumRows)), anchor.BottomRight.ColumnIndex));
            var leftLimiter = new MatrixAddress(new CellAddress(anchor.TopLeft.RowIndex, System.Math.Max(-1, anchor.BottomRight.ColumnIndex - (lookLeft ? maxColumns2 : anchor.NumColumns))), new CellAddress(anchor.BottomRight.RowIndex, System.Math.Max(-1, anchor.BottomRight.ColumnIndex - (lookLeft ? maxColumns2 : anchor.NumColumns))));

            var downLimiter = new MatrixAddress(new CellAddress(System.Math.Min(NumRows, anchor.TopLeft.RowIndex + maxRows2), anchor.TopLeft.ColumnIndex), new CellAddress(System.Math.Min(NumRows, anchor.TopLeft.RowIndex + maxRows2), anchor.BottomRight.ColumnIndex));
            var rightLimiter = new MatrixAddress(new CellAddress(anchor.TopLeft.RowIndex, System.Math.Min(NumColumns, anchor.TopLeft.ColumnIndex + maxColumns2)), new CellAddress(anchor.BottomRight.RowIndex, System.Math.Min(NumColumns, anchor.TopLeft.ColumnIndex + maxColumns2)));

            var limiters = new List<MatrixAddress> { upLimiter, leftLimiter, downLimiter, rightLimiter };

            return blockers == null ? limiters : blockers.Concat(limiters);
        }
        #endregion
    }
}

/*
 * Wraps a sequence of cells that forms one matrix row, storing it as given.
 */
using System.Collections.Generic;

namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public partial class RowVector<T> : IRowVector<T>
    {
        public IEnumerable<ICell<T>> Cells { get; }

        public RowVector(IEnumerable<ICell<T>> cells) => Cells = cells;
    }
}

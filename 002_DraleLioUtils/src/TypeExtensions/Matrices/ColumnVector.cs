/*
 * Wraps a sequence of cells that forms one matrix column, storing it as given.
 */
using System.Collections.Generic;

namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public partial class ColumnVector<T> : IColumnVector<T>
    {
        public IEnumerable<ICell<T>> Cells { get; }

        public ColumnVector(IEnumerable<ICell<T>> cells) => Cells = cells;
    }
}

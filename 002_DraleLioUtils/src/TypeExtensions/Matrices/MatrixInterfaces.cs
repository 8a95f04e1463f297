using System.Collections.Generic;

namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public interface ICell<T>
    {
        T Value { get; }
        bool IsEmpty();
    }

    /// <summary>
    /// Cells are listed row by row; a null entry is a blank cell.
    /// </summary>
    public interface IHaveCells<T>
    {
        IEnumerable<ICell<T>> Cells { get; }
    }

    public interface IMatrix<T> : IHaveCells<T>
    {
        int NumNonNullCells { get; }
    }

    public interface IRowVector<T> : IHaveCells<T>
    {
    }

    public interface IColumnVector<T> : IHaveCells<T>
    {
    }

    public interface IMatrixProvider<T>
    {
        IMatrix<T> GetMatrix(ICell<T>[,] cells);
    }

    public interface IGrid<T>
    {
    }

    public interface IGridAddress<TAddress>
    {
    }
}

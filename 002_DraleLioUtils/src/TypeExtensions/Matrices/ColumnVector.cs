namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public partial class ColumnVector<T> : IColumnVector<T>
    {
    }
}

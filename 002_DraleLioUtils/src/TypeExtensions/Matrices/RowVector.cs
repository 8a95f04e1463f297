namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public partial class RowVector<T> : IRowVector<T>
    {
    }
}

/*
 * Holds one value and records whether it was set; the parameterless constructor leaves the cell
 * empty.
 */
namespace DraleLio.Utils.TypeExtensions.Matrices
{
    public class Cell<T> : ICell<T>
    {
        public T Value { get; private set; }

        private bool _isEmpty = true;

        public Cell() { }
        public Cell(T value)
        {
            Value = value;
            _isEmpty = false;
        }

        public bool IsEmpty() => _isEmpty;

    }

}

/*
 * Mutable holders for one or two values, so every holder of an instance sees updates to its public
 * fields.
 */
namespace DraleLio.Utils.TypeExtensions {
	public class Ref<T> {
		public T Value;

		public Ref() {}
		public Ref(T value) {
			Value = value;
		}
	}

	public class Ref2Vals<T, U> {
		public T Value1;
		public U Value2;

		public Ref2Vals() {}
		public Ref2Vals(T value1, U value2) {
			Value1 = value1;
			Value2 = value2;
		}
	}
}

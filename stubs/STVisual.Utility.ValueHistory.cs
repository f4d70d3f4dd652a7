// Stands in for ValueHistory of the maker's STVisual.Utility library (not published). Written
// from its caller in src/ (Utility/ValueHistory.cs), only the members it uses.

namespace STVisual.Utility
{
	/// <summary>
	/// Values kept over several intervals; each interval holds its last value and a fixed number
	/// of values.
	/// </summary>
	public class ValueHistory<T>
	{
		public Interval[] intervals;

		/// <param name="lengths">The number of values of each interval.</param>
		public ValueHistory(params int[] lengths)
		{
			intervals = new Interval[lengths.Length];
			for (int i = 0; i < lengths.Length; i++)
				intervals[i].values = new T[lengths[i]];
		}

		public struct Interval
		{
			public T last;
			public T[] values;
		}
	}
}

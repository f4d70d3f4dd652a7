// Stands in for Version of the maker's STVisual.Utility library (not published). Written from
// its callers in src/ (Utility/ReadingStream.cs and SavingStream.cs, and the STVisual.IO
// stand-in), only the members they use.

namespace STVisual.Utility
{
	/// <summary>
	/// A save data version, held as flags; streams write and read only Flags.
	/// </summary>
	public struct Version
	{
		public int Flags;
	}
}

// Stands in for the maker's Sweet_Transit.Helper library (not published). Written from its
// callers in src/ (UI/Control/IControl.cs and Stack.cs), only the members they use.
using Microsoft.Xna.Framework;
using STVisual.Utility;

namespace Sweet_Transit.Helper
{
	public static class VectorRectangleUtility
	{
		/// <summary>
		/// Whether the point lies in the rectangle, as VectorRectangle.Intersects(x, y).
		/// </summary>
		public static bool Intersects(this VectorRectangle rectangle, Vector2 point)
		{
			return rectangle.Intersects(point.X, point.Y);
		}
	}
}

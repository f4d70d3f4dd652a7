// Stands in for VectorRectangle and FloatSpace of the maker's STVisual.Utility library (not
// published). Written from their callers in src/, only the members they use.

namespace STVisual.Utility
{
	/// <summary>
	/// A rectangle by its edges: x1, y1 the top left and x2, y2 the bottom right.
	/// </summary>
	public struct VectorRectangle
	{
		public float x1, y1, x2, y2;

		public VectorRectangle(float x1, float y1, float x2, float y2)
		{
			this.x1 = x1;
			this.y1 = y1;
			this.x2 = x2;
			this.y2 = y2;
		}

		/// <summary>
		/// A rectangle of the size with its top left at 0, 0.
		/// </summary>
		public VectorRectangle(float width, float height) : this(0, 0, width, height)
		{
		}

		public float Width => x2 - x1;
		public float Height => y2 - y1;

		public void Offset(float x, float y)
		{
			x1 += x;
			x2 += x;
			y1 += y;
			y2 += y;
		}

		/// <summary>
		/// The left and top edges are inside, the right and bottom edges are not.
		/// </summary>
		public bool Intersects(float x, float y)
		{
			return x >= x1 && x < x2 && y >= y1 && y < y2;
		}

		/// <summary>
		/// True when the two rectangles overlap; touching edges do not count.
		/// </summary>
		public bool Intersects(VectorRectangle rectangle)
		{
			return x1 < rectangle.x2 && rectangle.x1 < x2 && y1 < rectangle.y2 && rectangle.y1 < y2;
		}
	}

	/// <summary>
	/// Space on each side, as margin or padding.
	/// </summary>
	public struct FloatSpace
	{
		public float left, top, right, bottom;

		public FloatSpace(float left, float top, float right, float bottom)
		{
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
		}

		public float Width => left + right;
		public float Height => top + bottom;

		/// <summary>
		/// Rounds each side to a whole pixel the way ContentSize.SnapToPixel does.
		/// </summary>
		public void SnapToPixel()
		{
			left = (int)(left + 0.5f);
			top = (int)(top + 0.5f);
			right = (int)(right + 0.5f);
			bottom = (int)(bottom + 0.5f);
		}

		public static FloatSpace operator +(FloatSpace a, FloatSpace b)
		{
			return new FloatSpace(a.left + b.left, a.top + b.top, a.right + b.right, a.bottom + b.bottom);
		}

		public static FloatSpace operator -(FloatSpace a, FloatSpace b)
		{
			return new FloatSpace(a.left - b.left, a.top - b.top, a.right - b.right, a.bottom - b.bottom);
		}

		public static FloatSpace operator *(FloatSpace a, float b)
		{
			return new FloatSpace(a.left * b, a.top * b, a.right * b, a.bottom * b);
		}
	}
}

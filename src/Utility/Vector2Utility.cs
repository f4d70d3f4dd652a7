using Microsoft.Xna.Framework;

namespace JALVOTRO.Utility
{
	/// <summary>
	/// Utilities for manipulating vectors and points.
	/// </summary>
	public static class Vector2Utility
	{
		/// <summary>
		/// Calculates the intersection without checking with NaN and infinity stuff
		/// </summary>
		/// <param name="a1">The point a 1.</param>
		/// <param name="a2">The point a 2.</param>
		/// <param name="b1">The point b 1.</param>
		/// <param name="b2">The point b 2.</param>
		/// <returns>Returns the intersection.</returns>
		public static Vector2 GetIntersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
		{
			// d1 and d2 are the cross products of each segment's endpoints; d3 is zero for
			// parallel lines, so the result is then infinite or NaN.
			float d1 = a1.X * a2.Y - a1.Y * a2.X;
			float d2 = b1.X * b2.Y - b1.Y * b2.X;
			float d3 = (a1.X - a2.X) * (b1.Y - b2.Y) - (a1.Y - a2.Y) * (b1.X - b2.X);

			// Example: a1=(0,0), a2=(2,2), b1=(0,2), b2=(2,0) gives d1=0, d2=-4, d3=8 and the
			// result (1,1).
			return new Vector2(d1 * (b1.X - b2.X) - (a1.X - a2.X) * d2, d1 * (b1.Y - b2.Y) - (a1.Y - a2.Y) * d2) / d3;
		}
		/// <summary>
		/// Determines if the vector is valid
		/// </summary>
		/// <param name="vector">The vector to check.</param>
		/// <returns>Returns true if the vector is valid.</returns>
		public static bool Valid(Vector2 vector)
		{
			return Valid(vector.X) && Valid(vector.Y);
		}
		private static bool Valid(float value)
		{
			// A value counts as valid only when it is neither infinity nor NaN.
			return (!(float.IsInfinity(value) || float.IsNaN(value)) || value == 0);
		}
	}
}

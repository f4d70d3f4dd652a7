using System;
using System.Globalization;
using Microsoft.Xna.Framework;

namespace JALVOTRO.Utility
{
	public static class ColorUtility
	{
		/// <summary>
		/// Reads six hex digits, rrggbb, as an opaque colour.
		/// </summary>
		public static Color GetColorFromHex(ReadOnlySpan<char> hex)
		{
			int value = int.Parse(hex, NumberStyles.HexNumber);
			return new Color((value >> 16) & 255, (value >> 8) & 255, value & 255);
		}
		public static Color Lerp(Color a, Color b, float amount)
		{
			return Color.Lerp(a, b, amount);
		}
	}
}

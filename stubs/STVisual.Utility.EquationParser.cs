// Stands in for EquationParser of the maker's STVisual.Utility library (not published). Written
// from its callers in src/ (UI/Control/NumberBlock.cs and M3D/OBJIO.cs), only the members they use.
using System;
using System.Globalization;

namespace STVisual.Utility
{
	/// <summary>
	/// Evaluates arithmetic text: numbers with decimals (point or comma), + - * /, parentheses
	/// and unary minus, with * and / before + and -. Empty or malformed text gives 0.
	/// </summary>
	public static class EquationParser
	{
		public static float GetFloat(string text)
		{
			return (float)Evaluate(text);
		}

		/// <summary>
		/// The value truncated toward zero.
		/// </summary>
		public static int GetInt(string text)
		{
			return (int)Evaluate(text);
		}

		static double Evaluate(string text)
		{
			int pos = 0;
			try
			{
				double value = Sum(text, ref pos);
				SkipSpaces(text, ref pos);
				return pos == text.Length ? value : 0;
			}
			catch (FormatException)
			{
				return 0;
			}
		}

		static double Sum(string text, ref int pos)
		{
			double value = Product(text, ref pos);
			while (true)
			{
				if (Take(text, ref pos, '+'))
					value += Product(text, ref pos);
				else if (Take(text, ref pos, '-'))
					value -= Product(text, ref pos);
				else
					return value;
			}
		}

		static double Product(string text, ref int pos)
		{
			double value = Factor(text, ref pos);
			while (true)
			{
				if (Take(text, ref pos, '*'))
					value *= Factor(text, ref pos);
				else if (Take(text, ref pos, '/'))
					value /= Factor(text, ref pos);
				else
					return value;
			}
		}

		static double Factor(string text, ref int pos)
		{
			if (Take(text, ref pos, '-'))
				return -Factor(text, ref pos);
			if (Take(text, ref pos, '('))
			{
				double value = Sum(text, ref pos);
				if (!Take(text, ref pos, ')'))
					throw new FormatException();
				return value;
			}
			// A number: digits with a decimal point or comma, optionally an exponent as in 1.5e-3.
			SkipSpaces(text, ref pos);
			int start = pos;
			while (pos < text.Length && (char.IsAsciiDigit(text[pos]) || text[pos] == '.' || text[pos] == ','))
				pos++;
			if (pos > start && pos < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
			{
				int exponent = pos + 1;
				if (exponent < text.Length && (text[exponent] == '+' || text[exponent] == '-'))
					exponent++;
				if (exponent < text.Length && char.IsAsciiDigit(text[exponent]))
				{
					pos = exponent;
					while (pos < text.Length && char.IsAsciiDigit(text[pos]))
						pos++;
				}
			}
			return double.Parse(text.AsSpan(start, pos - start).ToString().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Moves past c, and the spaces before it, when it is the next character.
		/// </summary>
		static bool Take(string text, ref int pos, char c)
		{
			SkipSpaces(text, ref pos);
			if (pos < text.Length && text[pos] == c)
			{
				pos++;
				return true;
			}
			return false;
		}

		static void SkipSpaces(string text, ref int pos)
		{
			while (pos < text.Length && char.IsWhiteSpace(text[pos]))
				pos++;
		}
	}
}

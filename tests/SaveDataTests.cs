/*
 * Checks the binary save format and some small utilities. Values appended to a SavingStream are
 * written to a temp file and read back in the same order through explicit casts on a
 * ReadingStream, so read order has to mirror write order. Further tests check that ValueHistory
 * round-trips, that StrConversions formats numbers under the invariant culture, and that
 * Vector2Link and Vector2Utility behave as expected.
 */
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using JALVOTRO.Utility;
using Xunit;

namespace JALVOTRO.Tests
{
	public class SaveDataTests
	{
		[Fact]
		public void ValuesWrittenWithSavingStreamReadBackThroughReadingStream()
		{
			SavingStream save = new SavingStream(4);
			// Each + returns the stream with the value appended, so the chain's order is the
			// file's order; the literal suffixes and casts pick the overload, e.g. 3000000000u as
			// uint and (short)-12 as short.
			save = save + 7 + 3000000000u + 1.25f + (short)-12 + -9000000000L + 18000000000000000000UL + 2.5d + (byte)200 + true + "säve"
				+ new STVisual.Utility.Version { Flags = 5 } + new Point(3, -4) + new Vector2(1.5f, -2f)
				+ new Vector3(1, 2, 3) + new Color(10, 20, 30, 40) + new Rectangle(1, 2, 30, 40);
			string path = Path.Combine(Path.GetTempPath(), "jalvotro_save.bin");
			File.WriteAllBytes(path, save.ToArray());

			ReadingStream read = ReadingStream.GetSafe(path);
			// The copy is taken before anything is read, so it still starts at the first value
			// after read has consumed them all.
			ReadingStream copy = read.GetThreadCopy();
			Assert.Equal(7, (int)read);
			Assert.Equal(3000000000u, (uint)read);
			Assert.Equal(1.25f, (float)read);
			Assert.Equal(-12, (short)read);
			Assert.Equal(-9000000000L, (long)read);
			Assert.Equal(18000000000000000000UL, (ulong)read);
			Assert.Equal(2.5d, (double)read);
			Assert.Equal(200, (byte)read);
			Assert.True((bool)read);
			Assert.Equal("säve", (string)read);
			Assert.Equal(5, ((STVisual.Utility.Version)read).Flags);
			Assert.Equal(new Point(3, -4), (Point)read);
			Assert.Equal(new Vector2(1.5f, -2f), (Vector2)read);
			Assert.Equal(new Vector3(1, 2, 3), (Vector3)read);
			Assert.Equal(new Color(10, 20, 30, 40), (Color)read);
			Assert.Equal(new Rectangle(1, 2, 30, 40), (Rectangle)read);
			// The copy reads the same data from its own position.
			Assert.Equal(7, (int)copy);
			Assert.Null(ReadingStream.GetSafe(path + ".missing"));
		}

		[Fact]
		public void ValueHistorySavesAndLoadsEveryInterval()
		{
			// Going by the assertions below, this gives two intervals whose value arrays hold 3
			// and 2 entries.
			var history = new STVisual.Utility.ValueHistory<int>(3, 2);
			for (int i = 0; i < 2; i++)
			{
				// Interval i gets last = 100 + i and values i * 10 + v, so interval 0 holds 0, 1,
				// 2 and interval 1 holds 10, 11.
				history.intervals[i].last = 100 + i;
				for (int v = 0; v < history.intervals[i].values.Length; v++)
					history.intervals[i].values[v] = i * 10 + v;
			}
			SavingStream save = new SavingStream();
			history.GetData(save);
			// The trailing 99, read after SetData, shows that SetData consumes exactly what
			// GetData wrote.
			save += 99;

			var loaded = new STVisual.Utility.ValueHistory<int>(3, 2);
			ReadingStream read = new ReadingStream(new MemoryStream(save.ToArray()));
			loaded.SetData(read);
			Assert.Equal(new[] { 100, 101 }, new[] { loaded.intervals[0].last, loaded.intervals[1].last });
			Assert.Equal(new[] { 0, 1, 2 }, loaded.intervals[0].values);
			Assert.Equal(new[] { 10, 11 }, loaded.intervals[1].values);
			Assert.Equal(99, (int)read);
		}

		[Fact]
		public void StrConversionsFormatNumbers()
		{
			// Fixes the separators to "," and "." as the expected strings use them.
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			// Two decimals with a sign: 0.12345 gives "+12.35%", and -0.05 gives "-5%" with the
			// zeros dropped.
			Assert.Equal("+12.35%", StrConversions.PercentChange(0.12345f));
			Assert.Equal("-5%", StrConversions.PercentChange(-0.05f));
			Assert.Equal("50%", StrConversions.Percent(0.499f));
			Assert.Equal(("100%", "0%"), (StrConversions.PercentClamped(1.5f), StrConversions.PercentClamped(-1f)));
			Assert.Equal("1,234,567", StrConversions.CleanNumber(1234567));
			Assert.Equal("-1,000", StrConversions.CleanNumber(-1000));
			Assert.Equal("+5", StrConversions.CleanNumberWithPlus(5));
			// One decimal with trailing zeros dropped: 2.96 rounds to 3.0 and shows as "3".
			Assert.Equal("3", StrConversions.CleanNumber(2.96f));
			Assert.Equal("1,234.6", StrConversions.CleanNumber(1234.56f));
			Assert.Equal("3.14", StrConversions.CleanNumber(3.14159d, 2));
			Assert.Equal("1.5000", StrConversions.CleanNumber(1.5d, 4));
			Assert.Equal("-2", StrConversions.CleanNumber(-2d));
			// GetRounded cuts rather than rounds: 2.96 gives "2.9".
			Assert.Equal("2.9", StrConversions.GetRounded(2.96f));
			Assert.Equal("9,999B", StrConversions.GetBytes(9999));
			// Steps of 1024: 5000000 / 1048576 is about 4.77, cut to "4.7MB".
			Assert.Equal("4.7MB", StrConversions.GetBytes(5000000));
		}

		[Fact]
		public void Vector2LinkChecksValuesAndVector2UtilityIntersects()
		{
			Vector2Link link = new Vector2Link { Check = v => Vector2.Clamp(v, Vector2.Zero, new Vector2(10)) };
			int sets = 0;
			link.OnSet += () => sets++;
			// The same value assigned twice fires OnSet once.
			link.Vector = new Vector2(5, 5);
			link.Vector = new Vector2(5, 5);
			Assert.Equal(1, sets);
			// (20, -3) is clamped to (10, 0), the second change.
			link.Vector = new Vector2(20, -3);
			Assert.Equal(new Vector2(10, 0), link.Vector);
			// A value the check turns into the stored one is no change.
			link.Vector = new Vector2(12, -1);
			Assert.Equal(2, sets);

			// The diagonals of the 2 by 2 square cross at its centre.
			Vector2 cross = Vector2Utility.GetIntersection(new Vector2(0, 0), new Vector2(2, 2), new Vector2(0, 2), new Vector2(2, 0));
			Assert.Equal(new Vector2(1, 1), cross);
			Assert.True(Vector2Utility.Valid(cross));
			Vector2 parallel = Vector2Utility.GetIntersection(new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1));
			Assert.False(Vector2Utility.Valid(parallel));
		}
	}
}

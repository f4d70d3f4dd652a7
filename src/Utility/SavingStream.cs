/*
 * Extends the STVisual saving stream with + operators, so values are appended with stream += value
 * and read back in the same order by ReadingStream's implicit conversions. Primitive and string
 * operators delegate to the base class and return this stream, which keeps += typed as this
 * subclass. Point, Vector2, Vector3 and Rectangle are written field by field with BitConverter,
 * which uses the machine's byte order. Color is written as four bytes.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using System;
using System.Text;

namespace JALVOTRO.Utility
{
	public class SavingStream : STVisual.IO.SavingStream
	{
		/// <summary>
		/// The size is passed to the base class, and is 16 when none is given.
		/// </summary>
		public SavingStream(int size = 16):base(size)
		{

        }

		public static SavingStream operator +(SavingStream stream, int value)
		{
			// The cast picks the base operator instead of this one. Its result is discarded and
			// the same stream is returned, so chained writes keep this type.
			_ = (STVisual.IO.SavingStream)stream + value;
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, uint value)
		{
			_ = (STVisual.IO.SavingStream)stream + value;
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, float value)
		{
			_ = (STVisual.IO.SavingStream)stream + value;
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, short value)
		{
			_ = (STVisual.IO.SavingStream)stream + value;
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, long value)
		{
			_ = (STVisual.IO.SavingStream)stream + value;
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, ulong value)
		{
			_ = (STVisual.IO.SavingStream)stream + value;
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, double value)
		{
			_ = (STVisual.IO.SavingStream)stream + value;
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, byte value)
		{
			_ = (STVisual.IO.SavingStream)stream + value;
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, bool value)
		{
			_ = (STVisual.IO.SavingStream)stream + value;
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, string value)
		{
			_ = (STVisual.IO.SavingStream)stream + value;
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, STVisual.Utility.Version value)
		{
			// A Version is written as its Flags value alone, through whichever operator matches
			// that value's type.
			stream += value.Flags;
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, Point value)
		{
			// Writes X then Y as 4-byte ints, 8 bytes in all.
			stream.AddBytes(BitConverter.GetBytes(value.X));
            stream.AddBytes(BitConverter.GetBytes(value.Y));
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, Vector2 value)
		{
			// Writes X then Y as 4-byte floats.
			stream.AddBytes(BitConverter.GetBytes(value.X));
            stream.AddBytes(BitConverter.GetBytes(value.Y));
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, Vector3 value)
		{
			stream.AddBytes(BitConverter.GetBytes(value.X));
            stream.AddBytes(BitConverter.GetBytes(value.Y));
            stream.AddBytes(BitConverter.GetBytes(value.Z));
            return stream;
        }
		public static SavingStream operator +(SavingStream stream, Color value)
		{
			// Writes R, G, B, A as one byte each.
			stream.AddBytes(new byte[] { value.R, value.G, value.B, value.A });
			return stream;
        }
		public static SavingStream operator +(SavingStream stream, Rectangle value)
		{
			// Writes X, Y, Width, Height as four ints, 16 bytes in all.
			stream.AddBytes(BitConverter.GetBytes(value.X));
            stream.AddBytes(BitConverter.GetBytes(value.Y));
            stream.AddBytes(BitConverter.GetBytes(value.Width));
            stream.AddBytes(BitConverter.GetBytes(value.Height));
            return stream;
        }
    }
}

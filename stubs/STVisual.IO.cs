// Stands in for the maker's STVisual.IO library (not published). Written from its callers in
// src/ (src/Utility/ReadingStream.cs and SavingStream.cs), only the members they use.
// Values are stored as their BitConverter bytes, bool as one byte, a string as an int byte
// length followed by its UTF-8 bytes, a Version as its Flags.
using System;
using System.IO;
using System.Text;

namespace STVisual.IO
{
	/// <summary>
	/// Reads the values back in the order a SavingStream wrote them; every conversion reads the
	/// next value.
	/// </summary>
	public class ReadingStream
	{
		protected byte[] data;
		protected int position;

		public ReadingStream(string filename) : this(File.ReadAllBytes(filename))
		{
		}
		public ReadingStream(byte[] data)
		{
			this.data = data;
		}
		public ReadingStream(Stream stream)
		{
			using MemoryStream memory = new();
			stream.CopyTo(memory);
			data = memory.ToArray();
		}

		int Next(int size)
		{
			if (position + size > data.Length)
				throw new EndOfStreamException();
			int start = position;
			position += size;
			return start;
		}

		public static implicit operator int(ReadingStream stream) => BitConverter.ToInt32(stream.data, stream.Next(4));
		public static implicit operator uint(ReadingStream stream) => BitConverter.ToUInt32(stream.data, stream.Next(4));
		public static implicit operator float(ReadingStream stream) => BitConverter.ToSingle(stream.data, stream.Next(4));
		public static implicit operator short(ReadingStream stream) => BitConverter.ToInt16(stream.data, stream.Next(2));
		public static implicit operator long(ReadingStream stream) => BitConverter.ToInt64(stream.data, stream.Next(8));
		public static implicit operator ulong(ReadingStream stream) => BitConverter.ToUInt64(stream.data, stream.Next(8));
		public static implicit operator double(ReadingStream stream) => BitConverter.ToDouble(stream.data, stream.Next(8));
		public static implicit operator byte(ReadingStream stream) => stream.data[stream.Next(1)];
		public static implicit operator bool(ReadingStream stream) => stream.data[stream.Next(1)] != 0;
		public static implicit operator string(ReadingStream stream)
		{
			int length = stream;
			return Encoding.UTF8.GetString(stream.data, stream.Next(length), length);
		}
		public static implicit operator Utility.Version(ReadingStream stream)
		{
			return new Utility.Version { Flags = stream };
		}
	}

	/// <summary>
	/// Appends values as bytes to a growing buffer; + returns the same stream.
	/// </summary>
	public class SavingStream
	{
		protected byte[] data;
		protected int length;

		public SavingStream(int size = 16)
		{
			data = new byte[Math.Max(size, 1)];
		}

		public void AddBytes(byte[] bytes)
		{
			if (length + bytes.Length > data.Length)
				Array.Resize(ref data, Math.Max(data.Length * 2, length + bytes.Length));
			Array.Copy(bytes, 0, data, length, bytes.Length);
			length += bytes.Length;
		}
		/// <summary>
		/// The bytes written so far.
		/// </summary>
		public byte[] ToArray()
		{
			byte[] result = new byte[length];
			Array.Copy(data, result, length);
			return result;
		}

		public static SavingStream operator +(SavingStream stream, int value) => stream.Add(BitConverter.GetBytes(value));
		public static SavingStream operator +(SavingStream stream, uint value) => stream.Add(BitConverter.GetBytes(value));
		public static SavingStream operator +(SavingStream stream, float value) => stream.Add(BitConverter.GetBytes(value));
		public static SavingStream operator +(SavingStream stream, short value) => stream.Add(BitConverter.GetBytes(value));
		public static SavingStream operator +(SavingStream stream, long value) => stream.Add(BitConverter.GetBytes(value));
		public static SavingStream operator +(SavingStream stream, ulong value) => stream.Add(BitConverter.GetBytes(value));
		public static SavingStream operator +(SavingStream stream, double value) => stream.Add(BitConverter.GetBytes(value));
		public static SavingStream operator +(SavingStream stream, byte value) => stream.Add(new byte[] { value });
		public static SavingStream operator +(SavingStream stream, bool value) => stream.Add(new byte[] { value ? (byte)1 : (byte)0 });
		public static SavingStream operator +(SavingStream stream, string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			return stream.Add(BitConverter.GetBytes(bytes.Length)).Add(bytes);
		}

		SavingStream Add(byte[] bytes)
		{
			AddBytes(bytes);
			return this;
		}
	}
}

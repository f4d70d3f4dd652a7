/*
 * Extends the STVisual reading stream with implicit conversions, so a value is read by assigning
 * the stream to a variable of the wanted type. Primitive and string conversions go through the
 * base class's own conversions. Point, Vector2, Vector3, Color and Rectangle are built from
 * several such reads, in the order SavingStream writes them. Each assignment takes the next value,
 * so assignments must follow the order in which the values were saved.
 */
using Microsoft.Xna.Framework;
using System.IO;

namespace JALVOTRO.Utility
{
    public class ReadingStream : STVisual.IO.ReadingStream
    {
        /// <summary>
        /// Constructs and reads the file at [path] into the stream.
        /// </summary>
        /// <param name="filename">The path to the file.</param>
        public ReadingStream(string filename) : base(filename)
        {

        }
        /// <summary>
        /// Constructs and writes to the stream, using the byte array.
        /// </summary>
        /// <param name="data">The new stream data</param>
        public ReadingStream(byte[] data) : base(data)
        {

        }
        /// <summary>
        /// Constructs and reads from streams, writing the data to this stream.
        /// </summary>
        /// <param name="stream">Stream to read from</param>
        public ReadingStream(Stream stream) : base(stream)
        {

        }

        /// <summary>
        /// Returns a separate ReadingStream built from the base's data, for a reader that must not
        /// share this instance.
        /// </summary>
        public ReadingStream GetThreadCopy()
        {
            return new ReadingStream(data);
        }

        /// <summary>
        /// Returns null when the file does not exist. Any exception from the check or the read
        /// restarts the attempt, so the call only returns once the file has been read or found
        /// missing.
        /// </summary>
        public static ReadingStream GetSafe(string path)
        {
            do
            {
                try
                {
                    return File.Exists(path) ? new ReadingStream(path) : null;
                }
                catch
                {

                }
            }
            while (true);
        }

        public static implicit operator int(ReadingStream stream)
        {
            // The cast to the base type selects the base class's conversion; returning the stream
            // uncast would pick this same operator and call itself.
            return (STVisual.IO.ReadingStream)stream;
        }
        public static implicit operator uint(ReadingStream stream)
        {
            return (STVisual.IO.ReadingStream)stream;
        }
        public static implicit operator float(ReadingStream stream)
        {
            return (STVisual.IO.ReadingStream)stream;
        }
        public static implicit operator short(ReadingStream stream)
        {
            return (STVisual.IO.ReadingStream)stream;
        }
        public static implicit operator long(ReadingStream stream)
        {
            return (STVisual.IO.ReadingStream)stream;
        }
        public static implicit operator ulong(ReadingStream stream)
        {
            return (STVisual.IO.ReadingStream)stream;
        }
        public static implicit operator double(ReadingStream stream)
        {
            return (STVisual.IO.ReadingStream)stream;
        }
        public static implicit operator byte(ReadingStream stream)
        {
            return (STVisual.IO.ReadingStream)stream;
        }
        public static implicit operator bool(ReadingStream stream)
        {
            return (STVisual.IO.ReadingStream)stream;
        }
        public static implicit operator string(ReadingStream stream)
        {
            return (STVisual.IO.ReadingStream)stream;
        }
        public static implicit operator STVisual.Utility.Version(ReadingStream stream)
        {
            return (STVisual.IO.ReadingStream)stream;
        }
        public static implicit operator Point(ReadingStream stream)
        {
            // C# evaluates constructor arguments left to right, so X is read before Y.
            return new Point(stream, stream);
        }
        public static implicit operator Vector2(ReadingStream stream)
        {
            return new Vector2(stream, stream);
        }
        public static implicit operator Vector3(ReadingStream stream)
        {
            // Reads X, Y, Z in that order, matching the three floats SavingStream writes.
            return new Vector3(stream, stream, stream);
        }
        public static implicit operator Color(ReadingStream stream)
        {
            // Reads the four components in R, G, B, A order, the order SavingStream writes them.
            return new Color(stream, stream, stream, stream);
        }
        public static implicit operator Rectangle(ReadingStream stream)
        {
            // Reads X, Y, Width, Height, the order SavingStream writes a Rectangle.
            return new Rectangle(stream, stream, stream, stream);
        }
    }
}

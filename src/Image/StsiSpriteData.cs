using Microsoft.Xna.Framework;
using System.IO;
using JALVOTRO.Utility;
using STVisual.Utility;

namespace JALVOTRO.Image
{
    /// <summary>
    /// Constructs stsi image data
    /// </summary>
    public class StsiSpriteData
    {
        /// <summary>
        /// Animation frame count <br/>
        /// Min 1.
        /// </summary>
        public int Frames { get; private set; }
        /// <summary>
        /// Animation variations count
        /// Min 1
        /// </summary>
        public int Directions { get; private set; }
        /// <summary>
        /// scale of images when drawn
        /// Min 1
        /// </summary>
        public float Scale { get; private set; }
        /// <summary>
        /// Rectangle data within atlas
        /// </summary>
        public Rectangle[] Rectangles { get; private set; }
        /// <summary>
        /// Offset data of rectangle, direction: to right, up
        /// </summary>
        public Vector2[] Offsets { get; private set; }


        /// <summary>
        /// Fields are read in fixed order: int, string, frames, directions, scale, then one record
        /// per frame.
        /// </summary>
        public StsiSpriteData(Stream stream) : this(new ReadingStream(stream)) { }
        public StsiSpriteData(ReadingStream stream) => Load(stream);


        /// <summary>
        /// Gets bounds data of a frame
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        public VectorRectangle GetBounds(int frame)
        {
            // The rectangle size is moved by the frame's offset.
            VectorRectangle rect = new(Rectangles[frame].Width, Rectangles[frame].Height);
            rect.Offset(Offsets[frame].X, Offsets[frame].Y);
            return rect;
        }

        /// <summary>
        /// Gets uv of rect of image <br/>
        /// </summary>
        /// <param name="width">width of texture</param>
        /// <param name="height">height of texture</param>
        /// <param name="frame"></param>
        /// <returns></returns>
        public VectorRectangle GetUV(float width, float height, int frame)
        {
            // Result is x, y, width, height divided by the texture size, e.g. X 64 on a 256 wide
            // texture gives 0.25.
            return new(
                Rectangles[frame].X / width, Rectangles[frame].Y / height,
                Rectangles[frame].Width / width, Rectangles[frame].Height / height);
        }

        private void Load(ReadingStream stream)
        {
            // The leading int and string are read only to get past them.
            _ = (int)stream;
            _ = (string)stream;

            Frames = (int)stream;
            Directions = (int)stream;
            Scale = (float)stream;

            // One entry per frame in every direction, e.g. 8 frames by 4 directions is 32.
            Offsets = new Vector2[Frames * Directions];
            Rectangles = new Rectangle[Offsets.Length];
            for (int i = 0; i < Offsets.Length; i++)
            {
                // Arguments are read left to right: x, y, width, height, then offset x and y.
                Rectangles[i] = new((int)stream, (int)stream, (int)stream, (int)stream);
                Offsets[i] = new((float)stream, (float)stream);
            }
        }
    }
}

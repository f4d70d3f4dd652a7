// Stands in for the maker's STVisual.Image library (not published). Written from its callers in
// src/ (Drawing/FreeType/FreeFontSystem.cs), only the members they use.
using SixLabors.ImageSharp.PixelFormats;

namespace STVisual.Image
{
	/// <summary>
	/// A rectangle of pixels within a texture atlas.
	/// </summary>
	public struct AtlasRectangle
	{
		public int X, Y, Width, Height;

		public AtlasRectangle(int x, int y, int width, int height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}
	}

	/// <summary>
	/// An image in memory: Colors holds Width * Height pixels, row by row from the top left.
	/// </summary>
	public class Texture
	{
		public int Width { get; }
		public int Height { get; }
		public Rgba32[] Colors { get; }

		public Texture(int width, int height)
		{
			Width = width;
			Height = height;
			Colors = new Rgba32[width * height];
		}
	}
}

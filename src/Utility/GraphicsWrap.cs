using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Utility
{
	/// <summary>
	/// Texture creation and uploads in one place.
	/// </summary>
	public static class GraphicsWrap
	{
		public static Texture2D Get(GraphicsDevice device, int size)
		{
			return Get(device, size, size, SurfaceFormat.Color);
		}
		public static Texture2D Get(GraphicsDevice device, int width, int height, SurfaceFormat format)
		{
			return new Texture2D(device, width, height, false, format);
		}
		/// <summary>
		/// Writes count elements of data, from start on, into the rectangle of the first mip level.
		/// </summary>
		public static void SetData<T>(Texture2D texture, Rectangle rectangle, T[] data, int start, int count) where T : struct
		{
			texture.SetData(0, rectangle, data, start, count);
		}
	}
}

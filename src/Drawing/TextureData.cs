using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SixLabors.ImageSharp.PixelFormats;

namespace JALVOTRO.Drawing
{
	/// <summary>
	/// A texture with its pixel data. Made from a Texture2D, or from a name that is a file path or
	/// an embedded resource; the pixels stay in memory until ClearData, the texture is made by
	/// GetTexture2D.
	/// </summary>
	public class TextureData : IDisposable
	{
		private Texture2D texture;
		private Color[] data;

		public int Width { get; private set; }
		public int Height { get; private set; }
		public float Texel_width => 1f / Width;
		public float Texel_height => 1f / Height;
		/// <summary>
		/// The texture; null until GetTexture2D made it when the data came from a name.
		/// </summary>
		public Texture2D Texture_safe => texture;

		public TextureData(Texture2D texture)
		{
			this.texture = texture;
			Width = texture.Width;
			Height = texture.Height;
		}
		public TextureData(string name)
		{
			using (Stream stream = File.Exists(name) ? File.OpenRead(name) : new MemoryStream(Utility.AssemblyLoading.LoadFile(name)))
			using (var image = SixLabors.ImageSharp.Image.Load<Rgba32>(stream))
			{
				Width = image.Width;
				Height = image.Height;
				data = new Color[Width * Height];
				image.CopyPixelDataTo(System.Runtime.InteropServices.MemoryMarshal.Cast<Color, Rgba32>(data.AsSpan()));
			}
		}

		/// <summary>
		/// The pixels, read back from the texture once the data was cleared.
		/// </summary>
		public Color[] GetData()
		{
			if (data == null)
			{
				data = new Color[Width * Height];
				texture.GetData(data);
			}
			return data;
		}
		public Texture2D GetTexture2D(GraphicsDevice device)
		{
			if (texture == null)
			{
				texture = new Texture2D(device, Width, Height);
				texture.SetData(data);
			}
			return texture;
		}
		public void ClearData()
		{
			data = null;
		}
		public void Dispose()
		{
			texture?.Dispose();
			texture = null;
			data = null;
		}
	}
}

/*
 * Checks the engine's DXT1 and DXT5 block encoders against the pixels they were fed, and then
 * against the GPU's own decoding of the uploaded textures. Source turns a pixel function into a
 * TextureData. Render draws a texture one texel per pixel into a render target and reads it back.
 * Close compares colours channel by channel within a tolerance. Render leaves the device's blend,
 * depth, rasterizer and first sampler states, and its texture slots, as it found them, so the
 * shared test game's next frame draws as before.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Image.DXT;
using Xunit;

namespace JALVOTRO.Tests
{
	public class DXTTests
	{
		/// <summary>
		/// Index i maps to x = i % width and y = i / width, so the function sees row-major
		/// coordinates; a 16x8 source calls it with x 0..15 and y 0..7.
		/// </summary>
		static TextureData Source(GraphicsDevice device, int width, int height, Func<int, int, Color> pixel)
		{
			Color[] pixels = new Color[width * height];
			for (int i = 0; i < pixels.Length; i++)
				pixels[i] = pixel(i % width, i / width);
			Texture2D texture = new Texture2D(device, width, height);
			texture.SetData(pixels);
			return new TextureData(texture);
		}

		/// <summary>
		/// The tolerance is per channel and inclusive: 16 allows for compression loss, and 3 for
		/// rounding between the CPU and GPU decoders.
		/// </summary>
		static void Close(Color expected, Color actual, int tolerance)
		{
			Assert.True(Math.Abs(expected.R - actual.R) <= tolerance && Math.Abs(expected.G - actual.G) <= tolerance
				&& Math.Abs(expected.B - actual.B) <= tolerance && Math.Abs(expected.A - actual.A) <= tolerance, $"{expected} vs {actual}");
		}

		/// <summary>
		/// The texture as the GPU decodes it, drawn texel for pixel.
		/// </summary>
		static Color[] Render(TestGame game, Texture2D texture)
		{
			GraphicsDevice device = game.GraphicsDevice;
			using RenderTarget2D target = new RenderTarget2D(device, texture.Width, texture.Height);
			using SpriteBatch batch = new SpriteBatch(device);
			// The sprite batch changes these states, so they are saved here and restored after
			// drawing.
			var states = (device.BlendState, device.DepthStencilState, device.RasterizerState, device.SamplerStates[0]);
			device.SetRenderTarget(target);
			device.Clear(Color.Transparent);
			// Opaque blending copies texels, alpha included, over the transparent clear, and
			// point-clamp sampling keeps each pixel equal to one texel without filtering.
			batch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp);
			batch.Draw(texture, Vector2.Zero, Color.White);
			batch.End();
			device.SetRenderTarget(null);
			(device.BlendState, device.DepthStencilState, device.RasterizerState, device.SamplerStates[0]) = states;
			// The engine's next pass must be applied anew after the sprite batch's.
			EffectPassUtility.last_effect = null;
			Color[] pixels = new Color[texture.Width * texture.Height];
			target.GetData(pixels);
			// Reading a texture back binds it behind the device's slots; emptied, they bind anew.
			device.Textures[0] = device.Textures[1] = null;
			return pixels;
		}

		[Fact]
		public void DXT1AndDXT5WriteDecodeUploadAndSave()
		{
			TestGame.Run(game =>
			{
				// Channels rise together inside each block, as block compression expects.
				using TextureData source = Source(game.GraphicsDevice, 16, 8, (x, y) =>
				{
					// With x at most 15 and y at most 7, v peaks at 15 * 14 + 7 * 6 = 252, so
					// every channel stays within a byte, alpha 255 - v included.
					int v = x * 14 + y * 6;
					return new Color(v, v / 2 + 60, v / 4 + 20, 255 - v);
				});
				Color[] src = source.GetData();
				DXT1 dxt1 = new DXT1(16, 8);
				dxt1.Write(source, new Rectangle(0, 0, 16, 8), Point.Zero);
				DXT5 dxt5 = new DXT5(16, 8);
				dxt5.Write(source, new Rectangle(0, 0, 16, 8), Point.Zero);
				Color[] pixels1 = dxt1.GetPixels(), pixels5 = dxt5.GetPixels();
				for (int i = 0; i < src.Length; i++)
				{
					// DXT1 is compared with the source made opaque, and DXT5 with its alpha kept.
					Close(new Color(src[i], 255), pixels1[i], 16);
					Close(src[i], pixels5[i], 16);
				}

				string path = Path.Combine(Path.GetTempPath(), "jalvotro_dxt.png");
				foreach (var (texture, pixels, format, save) in new (Texture2D, Color[], SurfaceFormat, Action<Texture2D, string>)[] {
					(dxt1.GetTexture(game.GraphicsDevice), pixels1, SurfaceFormat.Dxt1, DXT1.SaveAsPng),
					(dxt5.GetTexture(game.GraphicsDevice), pixels5, SurfaceFormat.Dxt5, DXT5.SaveAsPng) })
				{
					Assert.Equal(format, texture.Format);
					Color[] gpu = Render(game, texture);
					for (int i = 0; i < gpu.Length; i++)
						Close(pixels[i], gpu[i], 3);
					// The PNG holds the decoded pixels, so reading it back must equal the CPU
					// decode exactly.
					save(texture, path);
					texture.Dispose();
					using TextureData back = new TextureData(path);
					Assert.Equal(pixels, back.GetData());
				}
			});
		}

		[Fact]
		public void DXTShadowPredefinedColorsShapeFillAndOffsets()
		{
			TestGame.Run(game =>
			{
				byte[] alphas = { 0, 100, 180, 255 };
				using TextureData source = Source(game.GraphicsDevice, 4, 4, (x, y) =>
					x == 3 ? Color.Blue : new Color(255 - y * 80, 255, y * 80, alphas[x]));

				// Shadow: transparent gives the white first endpoint, opaque the unwritten black one.
				DXT1 shadow = new DXT1(4, 4);
				shadow.WriteShadow(source, new Rectangle(0, 0, 4, 4), Point.Zero);
				Color[] pixels = shadow.GetPixels();
				// Red falls as source alpha rises, so columns 1 and 2 land on the two steps
				// between the endpoints.
				Assert.Equal(new[] { 255, 170, 86, 0 }, new int[] { pixels[0].R, pixels[1].R, pixels[2].R, pixels[3].R });

				// Predefined colours into the second block; the source is 3 wide, so column 3 keeps
				// index 0, the first colour, and the first block stays zero.
				DXT1 predefined = new DXT1(8, 4);
				predefined.WriteWithPredefinedColors(source, new Rectangle(0, 0, 3, 4), new Point(4, 0), new Color(255, 0, 0), new Color(0, 0, 255));
				pixels = predefined.GetPixels();
				// The output is 8 wide, so index 4 is row 0 of the second block; its source (255,
				// 255, 0) lies nearer red than blue.
				Assert.Equal(new Color(255, 0, 0), pixels[4]);
				// Row 3 of the source is (15, 255, 240), which lies nearer blue.
				Assert.Equal(new Color(0, 0, 255), pixels[4 + 3 * 8]);
				Assert.Equal(new Color(255, 0, 0), pixels[7 + 3 * 8]);
				Assert.Equal(Color.Black, pixels[3 * 8]);
				// A destination x of 2 and a width of 6 are not multiples of 4, and both throw.
				Assert.Throws<Exception>(() => predefined.Write(source, new Rectangle(0, 0, 4, 4), new Point(2, 0)));
				Assert.Throws<Exception>(() => new DXT5(6, 4));

				// Shape keeps red, green and alpha and drops blue (the blue column left out).
				DXT5 shape = new DXT5(4, 4);
				shape.WriteShape(source, new Rectangle(0, 0, 3, 4), Point.Zero);
				pixels = shape.GetPixels();
				Color[] src = source.GetData();
				for (int i = 0; i < 16; i++)
					if (i % 4 != 3)
						Close(new Color(src[i].R, src[i].G, (byte)0, src[i].A), pixels[i], 16);

				// Tall textures go up in strips of 4096 rows.
				DXT1 tall1 = new DXT1(4, 8192);
				DXT5 tall5 = new DXT5(4, 8192);
				// Seeded random bytes fill the whole block data, which is then checked byte for
				// byte after the upload.
				new Random(1).NextBytes(tall1.Data);
				new Random(2).NextBytes(tall5.Data);
				foreach (var (data, texture) in new[] { (tall1.Data, tall1.GetTexture(game.GraphicsDevice)), (tall5.Data, tall5.GetTexture(game.GraphicsDevice)) })
				{
					byte[] back = new byte[data.Length];
					texture.GetData(back);
					texture.Dispose();
					Assert.Equal(data, back);
				}
				// As in Render, the slots are emptied after the read-backs.
				game.GraphicsDevice.Textures[0] = game.GraphicsDevice.Textures[1] = null;

				DXT1 filled = new DXT1(8, 4);
				filled.Fill(new Color(0, 255, 0));
				Assert.All(filled.GetPixels(), c => Assert.Equal(new Color(0, 255, 0), c));
				DXT5 alpha = new DXT5(8, 4);
				alpha.FillAlpha();
				Assert.All(alpha.GetPixels(), c => Assert.Equal(new Color(0, 0, 0, 1), c));
			});
		}
	}
}

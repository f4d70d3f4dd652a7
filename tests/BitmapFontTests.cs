using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.UI.Control;
using Xunit;

namespace JALVOTRO.Tests
{
	public class BitmapFontTests
	{
		// 6x8 white glyphs a, b, c, ? (the default) at x 0, 8, 16, 24 of a 32x8 atlas, and a blank
		// space; glyphs advance 7, spacing 1, lines 10 apart.
		internal static Font MakeFont(GraphicsDevice device)
		{
			Color[] pixels = new Color[32 * 8];
			for (int i = 0; i < pixels.Length; i++)
				pixels[i] = i % 8 < 6 ? Color.White : Color.Transparent;
			Texture2D texture = new Texture2D(device, 32, 8);
			texture.SetData(pixels);
			var glyphs = new List<SpriteFont.Glyph> { new() { Character = ' ', Width = 3, WidthIncludingBearings = 3 } };
			foreach (var (c, x) in new[] { ('?', 24), ('c', 16), ('a', 0), ('b', 8) })
				glyphs.Add(new() { Character = c, BoundsInTexture = new Rectangle(x, 0, 6, 8), Cropping = new Rectangle(0, 0, 6, 8), Width = 6, RightSideBearing = 1, WidthIncludingBearings = 7 });
			// 'd' draws as 'a' with a left bearing of 2
			glyphs.Add(new() { Character = 'd', BoundsInTexture = new Rectangle(0, 0, 6, 8), Cropping = new Rectangle(0, 0, 6, 8), LeftSideBearing = 2, Width = 6, RightSideBearing = 1, WidthIncludingBearings = 9 });
			return new Font(texture, glyphs.ToArray(), 1, 10, '?');
		}

		static List<VertexPositionColorTexture[]> quads = new();
		static void Add(DrawTexture texture, VertexPositionColorTexture[] v) => quads.Add((VertexPositionColorTexture[])v.Clone());

		[Fact]
		public void LabelDrawsBitmapTextWithMarkupColour()
		{
			TestGame.Run(game =>
			{
				Label label = new Label(MakeFont(game.GraphicsDevice)) { Text = "<!#00ff00>abc", Zoom_local = 2, Location_local = new Vector2(150, 200) };
				Assert.Equal(new Vector2(23, 10), label.Size_local);
				game.engine.UI.controls.Transfer(label);
				// Text split by letters fills a 20 px line with as many letters as fit: two.
				var box = new ControlCollection(new ContentRectangle(150, 300, 20, 40));
				box.Transfer(new LongText(MakeFont(game.GraphicsDevice)) { Text = "aaaaaa", split_letters = true, horizontal_alignment = HorizontalAlignment.Stretch, Color = new Color(0, 255, 0) });
				game.engine.UI.controls.Transfer(box);
				game.RunOneFrame();
				Color[] pixels = game.GetBackBuffer();
				int width = game.GraphicsDevice.PresentationParameters.BackBufferWidth;
				Color at(int x, int y) => pixels[(400 + y) * width + 300 + x];
				label.Close();
				box.Close();
				Assert.Equal(new Color(0, 255, 0), at(5, 8));   // inside 'a', drawn twice as large
				Assert.Equal(new Color(0, 255, 0), at(37, 8));  // inside 'c' at 2 * 16 + 5
				Assert.NotEqual(new Color(0, 255, 0), at(14, 8)); // gap between 'a' and 'b'
				Assert.Equal(new Color(0, 255, 0), pixels[304 * width + 158]); // the second 'a' of the first line
			});
		}

		[Fact]
		public void DrawWrapMeasureMarkupAndTextureChange()
		{
			TestGame.Run(game =>
			{
				Font font = MakeFont(game.GraphicsDevice);
				quads.Clear();
				Vector2 pen = font.DrawString(Add, "ab", new Vector2(10, 20), Color.White);
				Assert.Equal(new Vector2(15, 0), pen);
				Assert.Equal(new Vector2(15, 10), font.MeasureString("ab"));
				Assert.Equal(new Vector3(10, 20, 0), quads[0][0].Position);
				Assert.Equal(new Vector2(8 / 32f, 0), quads[1][0].TextureCoordinate);
				// a left bearing past the line's first glyph adds to the spacing
				Assert.Equal(new Vector2(17, 10), font.MeasureString("ad"));

				// A colour tag recolours what follows, a break starts a new line, a bad tag and an
				// unknown letter draw as '?'.
				quads.Clear();
				font.DrawString(Add, "a<!#ff0000>b<!brk>z<x", Vector2.Zero, Color.White, 2);
				Assert.Equal(5, quads.Count);
				Assert.Equal(new Color(255, 0, 0), quads[1][0].Color);
				Assert.Equal(new Vector3(0, 20, 0), quads[2][0].Position);
				Assert.Equal(new Vector2(24 / 32f, 0), quads[2][0].TextureCoordinate);
				Assert.Equal(new Vector2(15, 20), font.MeasureString("a<!#ff0000>b<!lbrk>z"));

				// Words that don't fit move to the next line, drawn where measuring says.
				quads.Clear();
				font.DrawLimitedString(Add, "abc abc abc", Vector2.Zero, Color.White, 60);
				Assert.Equal(new Vector2(55, 20), font.MeasureLimitedString("abc abc abc", 60));
				Assert.Equal(new float[] { 0, 0, 0, 0, 0, 0, 0, 0, 10, 10, 10 }, quads.Select(q => q[0].Position.Y).ToArray());
				Assert.Equal(0, quads[8][0].Position.X);
				Assert.Equal(new Vector2(27, 30), font.MeasureLimitedString("abc abc abc", 40));

				// Moving the glyphs into a larger atlas.
				TextureData atlas = new TextureData(new Texture2D(game.GraphicsDevice, 64, 8));
				font.ChangeTexture(atlas, new Vector2(32, 0));
				quads.Clear();
				font.DrawString((t, v) => { Assert.Same(atlas, t.Data); Add(t, v); }, "bz", Vector2.Zero, Color.White);
				Assert.Equal(new Vector2(40 / 64f, 0), quads[0][0].TextureCoordinate);
				Assert.Equal(new Vector2(56 / 64f, 0), quads[1][0].TextureCoordinate);
			});
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.FreeType;
using JALVOTRO.Utility;
using Xunit;
using Quad = JALVOTRO.Drawing.DrawSpriteSettings<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, JALVOTRO.Drawing.DrawTexture>;

namespace JALVOTRO.Tests
{
	public class FreeTypeTests
	{
		// From Debian's fonts-dejavu-core; it has APL symbols (U+2336..) that DejaVuSans lacks.
		const string mono_path = "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf";

		/// <summary>The quads with ink (a space adds an empty one), in drawing order.</summary>
		static List<Quad> Draw(Func<DrawSpriteCollection<VertexPositionColorTexture, DrawTexture>, Vector2> draw, out Vector2 end)
		{
			var collection = new DrawSpriteCollection<VertexPositionColorTexture, DrawTexture>();
			end = draw(collection);
			var array = collection.GetArray();
			return Enumerable.Range(0, array.Count).Select(i => array[i]).Where(q => q.vert_rb.Position.X > q.vert_lt.Position.X).ToList();
		}

		static FreeFontSystem NewFont(TestGame game, int atlas)
		{
			var font = new FreeFontSystem(AssemblyLoading.LoadFile("JALVOTRO.Engine.Assets.DejaVuSans.ttf"), 16);
			font.Load(game.GraphicsDevice, atlas);
			return font;
		}

		[Fact]
		public void DefaultFontDrawsGlyphsFromItsAtlas()
		{
			TestGame.Run(game =>
			{
				FreeFontSystem font = game.engine.Data.Font_default.Get(game.engine);
				string text = "Ab <!#ff0000>Éy";
				var quads = Draw(c => font.DrawString(c, text, new Vector2(10, 20), Color.White), out Vector2 end);

				Assert.Equal(new[] { Color.White, Color.White, Color.Red, Color.Red }, quads.Select(q => q.vert_lt.Color));
				Texture2D atlas = font.Atlas.Texture_safe;
				foreach (Quad q in quads)
				{
					// The quad shows its glyph's atlas rectangle at size 1, and that rectangle holds the glyph.
					Vector3 size = q.vert_rb.Position - q.vert_lt.Position;
					Rectangle r = new((int)Math.Round(q.vert_lt.TextureCoordinate.X * atlas.Width), (int)Math.Round(q.vert_lt.TextureCoordinate.Y * atlas.Height), (int)size.X, (int)size.Y);
					Assert.Equal(q.vert_rb.TextureCoordinate * new Vector2(atlas.Width, atlas.Height), new Vector2(r.Right, r.Bottom), new Vec2Near());
					Color[] pixels = new Color[r.Width * r.Height];
					atlas.GetData(0, r, pixels, 0, pixels.Length);
					Assert.Contains(pixels, p => p.A > 128);
					// No glyph, not even an accented capital, starts above the line.
					Assert.InRange(q.vert_lt.Position.Y, 20, 20 + font.Line_spacing);
				}
				// 'A' stands on the baseline, one line spacing below the top; 'y' hangs below it.
				Assert.Equal(20 + font.Line_spacing, quads[0].vert_rb.Position.Y);
				Assert.True(quads[3].vert_rb.Position.Y > 20 + font.Line_spacing);
				// The face's own line spacing is in pixels at its size: between one and two ems.
				Assert.InRange(font.Font.Line_spacing, font.Font.Scale, 2 * font.Font.Scale);

				// Each glyph after the first also steps over its left bearing, so a run of 'i' spans their advances.
				Assert.Equal(10 * font['i'].WidthIncludingBearings, font.MeasureString("iiiiiiiiii").X, 3);
				Vector2 measured = font.MeasureString(text);
				Assert.Equal(new Vector2(end.X, font.Line_spacing), measured);
				var centred = Draw(c => font.DrawStringCenter(c, text, new Vector2(100, 100), Color.White), out _);
				Vector2 shift = new Vector2(100, 100) - measured / 2 - new Vector2(10, 20);
				Assert.Equal(quads.Select(q => q.vert_lt.Position + new Vector3(shift, 0)), centred.Select(q => q.vert_lt.Position));
			});
		}

		[Fact]
		public void LimitedStringWrapsWholeWordsAtTheWidth()
		{
			TestGame.Run(game =>
			{
				FreeFontSystem font = game.engine.Data.Font_default.Get(game.engine);
				string text = "aaa bbb ccc ddd eeeeeeeeeeeeeeeeeeee";
				int width = (int)font.MeasureString("aaa bbb").X + 2;
				var quads = Draw(c => font.DrawLimitedString(c, text, Vector2.Zero, Color.White, width), out Vector2 end);

				// Two words fit a line; a word longer than the width gets a line of its own, unbroken.
				string glyphs = text.Replace(" ", "");
				Assert.Equal(glyphs.Length, quads.Count);
				for (int i = 0; i < glyphs.Length; i++)
					Assert.Equal("ab".Contains(glyphs[i]) ? 0 : "cd".Contains(glyphs[i]) ? 1 : 2, (int)(quads[i].vert_lt.Position.Y / font.Line_spacing));
				Assert.Equal(Math.Max(0, font['c'].LeftSideBearing), quads[6].vert_lt.Position.X);
				Assert.True(quads.Take(12).All(q => q.vert_rb.Position.X < width));
				Assert.True(quads[^1].vert_rb.Position.X > width);

				Assert.Equal(new Vector2(end.X, 3 * font.Line_spacing), font.MeasureLimitedString(text, width));
			});
		}

		[Fact]
		public void MarkupBreaksLinesAndOtherTagsStayText()
		{
			TestGame.Run(game =>
			{
				using FreeFontSystem font = NewFont(game, 256);
				font.paragraph_spacing = 5;
				float line = font.Line_spacing;

				// <!brk> and a newline add the paragraph spacing, <!lbrk> does not.
				string text = "x<!brk>x<!lbrk>x\nx";
				var quads = Draw(c => font.DrawString(c, text, Vector2.Zero, Color.White), out _);
				Assert.Equal(new[] { 0, line + 5, 2 * line + 5, 3 * line + 10 }, quads.Select(q => q.vert_lt.Position.Y - quads[0].vert_lt.Position.Y));
				Assert.Equal(4 * line + 10, font.MeasureString(text).Y);
				Assert.Equal(font.MeasureString("ab").X, font.MeasureString("<!#ff0000>ab").X);

				// Unknown, empty and unterminated tags, and any tag with markup off, are drawn as text.
				foreach ((string plain, bool markup) in new[] { ("<!xyz>a<!>", true), ("a<!brk", true), ("<!#ff0000>a", false) })
				{
					quads = Draw(c => font.DrawString(c, plain, Vector2.Zero, Color.White, 1, true, markup), out Vector2 end);
					Assert.Equal(plain.Length, quads.Count);
					Assert.All(quads, q => Assert.Equal(Color.White, q.vert_lt.Color));
					Assert.All(quads, q => Assert.InRange(q.vert_lt.Position.Y, 0, line));
					Assert.Equal(new Vector2(end.X, line), font.MeasureString(plain, 1, true, markup));
				}
			});
		}

		[Fact]
		public void MissingGlyphsComeFromFallbackOrDefault()
		{
			TestGame.Run(game =>
			{
				using FreeFontSystem font = NewFont(game, 256);
				Rectangle default_glyph = font['?'].BoundsInTexture;
				Assert.Equal(default_glyph, font['\u2339'].BoundsInTexture);
				font.AddFallback(mono_path, 16);
				SpriteFont.Glyph fallback = font['\u2338'];
				Assert.True(fallback.Width > 0);
				Assert.NotEqual(default_glyph, fallback.BoundsInTexture);
				// A glyph no font has shows the default character.
				Assert.Equal(default_glyph, font['\uE000'].BoundsInTexture);

				// With mono spacing every character advances by the width of mono_space's glyph
				// (glyphs hinted for mono, as PrototypeFont sets it).
				font.mono_space = '0';
				font.Font.load_target = SharpFont.LoadTarget.Mono;
				float step = font['0'].Width + font['0'].RightSideBearing;
				var quads = Draw(c => font.DrawString(c, "il0W", new Vector2(5, 0), Color.White), out Vector2 end);
				Assert.Equal(new[] { 5, 5 + step, 5 + 2 * step, 5 + 3 * step }, quads.Select(q => q.vert_lt.Position.X));
				Assert.Equal(4 * step, font.MeasureString("il0W").X);

				// Preload fills a range: in a small atlas the range takes all the room, so a glyph asked
				// for after it shows the default character.
				using FreeFontSystem small = NewFont(game, 64);
				default_glyph = small['?'].BoundsInTexture;
				small.Preload('A', 'z');
				Assert.Equal(default_glyph, small['@'].BoundsInTexture);
				Assert.NotEqual(default_glyph, small['A'].BoundsInTexture);
				Assert.Equal('A', small['A'].Character);
			});
		}

		class Vec2Near : IEqualityComparer<Vector2>
		{
			public bool Equals(Vector2 a, Vector2 b) => Vector2.Distance(a, b) < 0.01f;
			public int GetHashCode(Vector2 v) => 0;
		}
	}
}

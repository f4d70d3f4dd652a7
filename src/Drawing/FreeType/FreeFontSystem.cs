/*
 * Renders and measures text with FreeType fonts by rasterising glyphs on demand into a single GPU
 * atlas texture. Load creates the atlas, its rectangle packer and the glyph cache, and until it
 * runs the draw and measure methods return zero. Glyph lookups go through the indexer. It reads
 * the cache and otherwise rasterises the character from the main font, then from each fallback in
 * order, then substitutes char_default. The draw methods walk the text with a cursor, apply
 * '<!...>' markup for colour and line breaks, and hand one four-vertex quad per glyph to a
 * callback. The measure methods repeat the same cursor arithmetic without drawing.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SharpFont;

namespace JALVOTRO.Drawing.FreeType {
	public class FreeFontSystem : IFont, IDisposable {
		//Static
		public static bool TryLoadFreeType6() {
			char dch = Path.DirectorySeparatorChar;
			return JALVOTRO.Utility.SystemHelp.TryLoadLibrary($"freetype6{dch}freetype6.dll") ||
				JALVOTRO.Utility.SystemHelp.TryLoadLibrary($"freetype6{dch}26msvc12{dch}freetype6.dll") ||
				JALVOTRO.Utility.SystemHelp.TryLoadLibrary($"freetype6{dch}26msvc11{dch}freetype6.dll") ||
				JALVOTRO.Utility.SystemHelp.TryLoadLibrary($"freetype6{dch}26msvc10{dch}freetype6.dll") ||
				JALVOTRO.Utility.SystemHelp.TryLoadLibrary($"freetype6{dch}26msvc9{dch}freetype6.dll");
		}

		//Fields
		DrawTexture draw_texture;
		/// <summary>
		/// Packs glyph rectangles into the atlas texture. It is created in Load and cleared in
		/// Unload together with the atlas.
		/// </summary>
		STVisual.Utility.DynamicRectTree atlas_tree;
		/// <summary>
		/// Cache of rasterised glyphs keyed by character code. Its bounds point into the current
		/// atlas, so it is discarded whenever the atlas is.
		/// </summary>
		GlyphCollection glyphs;
		/// <summary>
		/// Added to the draw position after being multiplied by the draw scale.
		/// </summary>
		public Vector2 offset;
		public float line_spacing;
		public float paragraph_spacing;
		/// <summary>
		/// When set to anything other than ' ', every glyph advances by this character's width and
		/// right bearing, and left bearings are ignored, which gives fixed-width text.
		/// </summary>
		public char mono_space = ' ';
		/// <summary>
		/// Glyph substituted for characters that neither the main font nor any fallback contains.
		/// </summary>
		public char char_default = '?';

		//Properties
		public FreeFont Font { get; private set; }
		public FreeFont[] Fallback { get; private set; }
		public TextureData Atlas { get; private set; }
		public IFont New { get; set; }

		public float Line_spacing => line_spacing;
		/// <summary>
		/// Always zero, so the Spacing terms in the cursor arithmetic add nothing.
		/// </summary>
		public float Spacing => 0;
		public bool Loaded => Atlas != null;

		//Init
		public FreeFontSystem(string path, int size) {
			// Starts the line height at the requested pixel size. Callers can change it through
			// the public field.
			line_spacing = size;
			Font = new FreeFont(path, size);
		}

		public FreeFontSystem(byte[] file, int size) {
			line_spacing = size;
			Font = new FreeFont(file, size);
		}

		/// <summary>
		/// Calling it again while loaded does nothing. Preload needs the cache created here; before
		/// Load it is null.
		/// </summary>
		public void Load(GraphicsDevice device, int atlas_size) {
			if(Loaded)
				return;

			Texture2D texture = JALVOTRO.Utility.GraphicsWrap.Get(device, atlas_size);
			Atlas = new TextureData(texture);

			draw_texture = new DrawTexture(Atlas);
			atlas_tree = new STVisual.Utility.DynamicRectTree(new STVisual.Image.AtlasRectangle(0, 0, atlas_size, atlas_size));
			atlas_tree.block_size = 4;
			glyphs = new GlyphCollection();
		}

		/// <summary>
		/// Start and end are both inclusive. For example, Preload(32, 126) reserves one region of
		/// 95 slots and then rasterises each of those characters. If the range overlaps an existing
		/// region, no region is reserved, but the characters are still loaded one by one.
		/// </summary>
		public void Preload(int start, int end) {
			glyphs.PreloadRegion(start, end);

			for(; start <= end; start++)
				LoadGlyph((char)start);
		}

		/// <summary>
		/// Releases only the atlas-related state and keeps the fonts, so Load can be called again
		/// to rebuild everything from scratch.
		/// </summary>
		public void Unload() {
			Atlas?.Dispose();

			draw_texture = null;
			Atlas = null;
			atlas_tree = null;
			glyphs = null;
		}

		/// <summary>
		/// Appends to the end of the array. LoadGlyph searches fallbacks in this order, so fonts
		/// added earlier win.
		/// </summary>
		public void AddFallback(string path, int size) {
			if(Fallback == null)
				Fallback = new FreeFont[] { new FreeFont(path, size) };
			else {
				FreeFont[] new_fonts = new FreeFont[Fallback.Length + 1];
				Fallback.CopyTo(new_fonts, 0);
				new_fonts[Fallback.Length] = new FreeFont(path, size);
				Fallback = new_fonts;
			}
		}

		public void ClearFallback() {
			if(Fallback != null)
				for(int i = 0; i < Fallback.Length; i++)
					Fallback[i]?.Dispose();

			Fallback = null;
		}

		/// <summary>
		/// Unload runs first so the atlas is released before the main and fallback fonts are
		/// disposed.
		/// </summary>
		public void Dispose() {
			Unload();
			Font.Dispose();
			ClearFallback();
		}

		//Draw
		/// <summary>Warning! | Break lines can't be negative.</summary>
		public Vector2 DrawString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true) {
			// Forwards to the callback overload, passing the layer's Add method as the quad sink.
			return DrawString(layer.Add, text, position, color, scale, not_trimmed, markup);
		}

		public Vector2 DrawStringCenter(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true) {
			// Moves the start back by half the measured size. Because that size includes one
			// trailing line height, the block is centred vertically on the position.
			position -= MeasureString(text, scale, not_trimmed, markup) / 2;
			return DrawString(layer.Add, text, position, color, scale, not_trimmed, markup);
		}
		public Vector2 DrawString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true) {
			return DrawString(layer.Add, text, position, color, scale, not_trimmed, markup);
		}

		public Vector2 DrawStringCenter(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true) {
			position -= MeasureString(text, scale, not_trimmed, markup) / 2;
			return DrawString(layer.Add, text, position, color, scale, not_trimmed, markup);
		}

		/// <summary>
		/// Returns the final cursor relative to the start: X is the end of the last line and Y is
		/// the top of the last line, not the overall size.
		/// </summary>
		public Vector2 DrawString(Action<DrawTexture, VertexPositionColorTexture[]> add, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true) {
			if(!Loaded)
				return Vector2.Zero;

			// The offset is scaled so it stays proportional to the glyphs.
			position += offset * scale;
			Vector2 cursor = Vector2.Zero;
			// When true, the first glyph of each line has its left bearing clamped to zero or more
			// instead of added, so lines start flush at the left edge.
			bool new_line = not_trimmed;

			// The same four-vertex array is overwritten for every glyph before it is passed to
			// add.
			VertexPositionColorTexture[] v = new VertexPositionColorTexture[4];
			v[0].Color = v[1].Color = v[2].Color = v[3].Color = color;

			for(int pos = 0; pos < text.Length; pos++) {
				char character = text[pos];
				if(character == '\r')
					continue;
				if(character == '\n') {
					cursor.X = 0;
					// A real newline adds both line and paragraph spacing. Markup line breaks
					// choose between the two.
					cursor.Y += (line_spacing + paragraph_spacing) * scale;

					new_line = true;
					continue;
				}

				if(character == '<' && markup) {
					int old_pos = pos;
					// On success GetMarkup moves pos to the closing '>', and the loop's pos++ then
					// skips past it.
					MarkupCode markup_code = GetMarkup(text, ref pos);

					switch(markup_code.Code_type) {
						case MarkupCode.Type.Color: {
								// The colour stays in effect for the rest of the string, or until
								// another colour code.
								color = (Color)markup_code.Buffer;
								v[0].Color = v[1].Color = v[2].Color = v[3].Color = color;
								break;
							}
						case MarkupCode.Type.LineBreak: {
								cursor.X = 0;
								// The markup payload decides whether paragraph spacing is added on
								// top of the line spacing.
								if((bool)markup_code.Buffer)
									cursor.Y += (line_spacing + paragraph_spacing) * scale;
								else
									cursor.Y += line_spacing * scale;

								new_line = true;
								break;
							}
						// Not valid markup, so pos is restored and '<' is drawn as an ordinary
						// character.
						case MarkupCode.Type.None:
							pos = old_pos;
							goto default;
						default: {
								SpriteFont.Glyph glyph = this[character];
								// Example: at scale 2, a line-start glyph with left bearing -1 is
								// placed at max(0, -2) = 0, while one with bearing 3 is placed at
								// 6.
								if(new_line && mono_space == ' ') {
									cursor.X = Max(0, glyph.LeftSideBearing * scale);
									new_line = false;
								} else cursor.X += (Spacing + (mono_space == ' ' ? glyph.LeftSideBearing : 0)) * scale;

								Vector2 position_v2 = cursor;
								// Cropping.Y holds the vertical drop from the line top that
								// LoadGlyph computed from the font's y-bearing.
								position_v2.X += glyph.Cropping.X * scale;
								position_v2.Y += glyph.Cropping.Y * scale;
								position_v2 += position;

								// Converts the glyph's pixel bounds in the atlas into texture
								// coordinates by multiplying them by the atlas texel size.
								Vector4 rect = new Vector4(glyph.BoundsInTexture.Left * Atlas.Texel_width,
															glyph.BoundsInTexture.Top * Atlas.Texel_height,
															glyph.BoundsInTexture.Right * Atlas.Texel_width,
															glyph.BoundsInTexture.Bottom * Atlas.Texel_height);
								// Vertex order is top-left, top-right, bottom-left, bottom-right.
								// Positions below use the same order.
								v[0].TextureCoordinate.X = rect.X;
								v[0].TextureCoordinate.Y = rect.Y;
								v[1].TextureCoordinate.X = rect.Z;
								v[1].TextureCoordinate.Y = rect.Y;
								v[2].TextureCoordinate.X = rect.X;
								v[2].TextureCoordinate.Y = rect.W;
								v[3].TextureCoordinate.X = rect.Z;
								v[3].TextureCoordinate.Y = rect.W;

								v[0].Position.X = position_v2.X;
								v[0].Position.Y = position_v2.Y;
								v[1].Position.X = position_v2.X + glyph.BoundsInTexture.Width * scale;
								v[1].Position.Y = position_v2.Y;
								v[2].Position.X = position_v2.X;
								v[2].Position.Y = position_v2.Y + glyph.BoundsInTexture.Height * scale;
								v[3].Position.X = position_v2.X + glyph.BoundsInTexture.Width * scale;
								v[3].Position.Y = position_v2.Y + glyph.BoundsInTexture.Height * scale;

								add(draw_texture, v);

								// In fixed-width mode the advance comes from mono_space's glyph,
								// not from the glyph just drawn.
								if(mono_space != ' ')
									glyph = this[mono_space];

								// Example: with Width 10, right bearing 2 and scale 2, the cursor
								// moves 24 units right.
								cursor.X += (glyph.Width + glyph.RightSideBearing) * scale;
								break;
							}
					}
					continue;
				}

				// Ordinary characters take the same placement, quad and advance steps as the
				// markup default case.
				SpriteFont.Glyph pglyph = this[character];
				if(new_line && mono_space == ' ') {
					cursor.X = Max(0, pglyph.LeftSideBearing * scale);
					new_line = false;
				} else cursor.X += (Spacing + (mono_space == ' ' ? pglyph.LeftSideBearing : 0)) * scale;

				Vector2 p_position_v2 = cursor;
				p_position_v2.X += pglyph.Cropping.X * scale;
				p_position_v2.Y += pglyph.Cropping.Y * scale;
				p_position_v2 += position;

				Vector4 p_rect = new Vector4(pglyph.BoundsInTexture.Left * Atlas.Texel_width,
															pglyph.BoundsInTexture.Top * Atlas.Texel_height,
															pglyph.BoundsInTexture.Right * Atlas.Texel_width,
															pglyph.BoundsInTexture.Bottom * Atlas.Texel_height);
				v[0].TextureCoordinate.X = p_rect.X;
				v[0].TextureCoordinate.Y = p_rect.Y;
				v[1].TextureCoordinate.X = p_rect.Z;
				v[1].TextureCoordinate.Y = p_rect.Y;
				v[2].TextureCoordinate.X = p_rect.X;
				v[2].TextureCoordinate.Y = p_rect.W;
				v[3].TextureCoordinate.X = p_rect.Z;
				v[3].TextureCoordinate.Y = p_rect.W;

				v[0].Position.X = p_position_v2.X;
				v[0].Position.Y = p_position_v2.Y;
				v[1].Position.X = p_position_v2.X + pglyph.BoundsInTexture.Width * scale;
				v[1].Position.Y = p_position_v2.Y;
				v[2].Position.X = p_position_v2.X;
				v[2].Position.Y = p_position_v2.Y + pglyph.BoundsInTexture.Height * scale;
				v[3].Position.X = p_position_v2.X + pglyph.BoundsInTexture.Width * scale;
				v[3].Position.Y = p_position_v2.Y + pglyph.BoundsInTexture.Height * scale;

				add(draw_texture, v);

				if(mono_space != ' ')
					pglyph = this[mono_space];

				cursor.X += (pglyph.Width + pglyph.RightSideBearing) * scale;
			}
			return cursor;
		}

		/// <summary>
		/// Recognises only text starting with "&lt;!" and ending at the first '&gt;' with a
		/// non-empty payload. Example: for "&lt;!abc&gt;" at pos 0, i is 5 and MarkupCode.Get
		/// receives "abc". On success pos is moved to the '&gt;'. Otherwise pos is left unchanged
		/// and an empty MarkupCode is returned.
		/// </summary>
		public static MarkupCode GetMarkup(ReadOnlySpan<char> text, ref int pos) {
			if(pos == text.Length || pos + 1 >= text.Length || text[pos + 1] != '!')
				return new MarkupCode();

			int i = pos;
			for(; i < text.Length; i++)
				if(text[i] == '>')
					break;

			// Requiring i - pos > 2 rejects "<!>", because there are no payload characters between
			// "<!" and '>'.
			if(i < text.Length && i - pos > 2) {
				MarkupCode markup_code = MarkupCode.Get(text.Slice(pos + 2, i - pos - 2));
				if(markup_code.Code_type == MarkupCode.Type.None)
					return new MarkupCode();

				pos = i;
				return markup_code;
			} else return new MarkupCode();
		}
		/// <summary>Warning! | Break lines can't be negative.</summary>
		public Vector2 DrawLimitedString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1, bool not_trimmed = true, bool markup = true) {
			return DrawLimitedString(layer.Add, text, position, color, width, scale, not_trimmed, markup);
		}

		public Vector2 DrawLimitedString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1, bool not_trimmed = true, bool markup = true) {
			return DrawLimitedString(layer.Add, text, position, color, width, scale, not_trimmed, markup);
		}
		/// <summary>
		/// Works like DrawString but moves a word to a new line when WordFits says it would cross
		/// the width.
		/// </summary>
		public Vector2 DrawLimitedString(Action<DrawTexture, VertexPositionColorTexture[]> add, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1, bool not_trimmed = true, bool markup = true) {
			if(!Loaded)
				return Vector2.Zero;

			position += offset * scale;
			Vector2 cursor = Vector2.Zero;
			bool new_line = not_trimmed;
			bool apply_separation_rule = false;
			// The width is given in unscaled units and scaled here to match the cursor. Example:
			// width 200 at scale 1.5 becomes 300.
			width = (int)(scale * width);

			VertexPositionColorTexture[] v = new VertexPositionColorTexture[4];
			v[0].Color = v[1].Color = v[2].Color = v[3].Color = color;

			for(int pos = 0; pos < text.Length; pos++) {
				char character = text[pos];
				if(character == '\r')
					continue;
				if(character == '\n') {
					cursor.X = 0;
					cursor.Y += (line_spacing + paragraph_spacing) * scale;

					new_line = true;
					continue;
				}

				if(character == '<' && markup) {
					int old_pos = pos;
					MarkupCode markup_code = GetMarkup(text, ref pos);

					switch(markup_code.Code_type) {
						case MarkupCode.Type.Color: {
								color = (Color)markup_code.Buffer;
								v[0].Color = v[1].Color = v[2].Color = v[3].Color = color;
								// Colour and line-break codes use continue, so no glyph is drawn
								// and the word-splitting state is left untouched.
								continue;
							}
						case MarkupCode.Type.LineBreak: {
								cursor.X = 0;
								if((bool)markup_code.Buffer)
									cursor.Y += (line_spacing + paragraph_spacing) * scale;
								else
									cursor.Y += line_spacing * scale;

								new_line = true;
								continue;
							}
						case MarkupCode.Type.None:
							// Rewinds so that '<' is treated below as an ordinary character,
							// including in the split check.
							pos = old_pos;
							break;
						default: break;
					}
				}

				// A split point sets apply_separation_rule, and the first non-split character after
				// it triggers the check on whether the following word fits. Characters after the
				// first one of a word never re-check, so a single word longer than the width is not
				// broken.
				if(CanSplitAfter(character))
					apply_separation_rule = true;
				else if(apply_separation_rule) {
					apply_separation_rule = false;

					// A word that does not fit moves to a new line with plain line spacing and no
					// paragraph spacing, and its first glyph then takes the line-start bearing
					// rule.
					if(!WordFits(text, width, pos, cursor.X, scale, markup)) {
						cursor.X = 0;
						cursor.Y += line_spacing * scale;

						new_line = true;
					}
				}

				SpriteFont.Glyph glyph = this[character];
				if(new_line && mono_space == ' ') {
					cursor.X = Max(0, glyph.LeftSideBearing * scale);
					new_line = false;
				} else cursor.X += (Spacing + (mono_space == ' ' ? glyph.LeftSideBearing : 0)) * scale;

				Vector2 glyph_position = cursor;
				glyph_position.X += glyph.Cropping.X * scale;
				glyph_position.Y += glyph.Cropping.Y * scale;
				glyph_position += position;

				Vector4 rect = new Vector4(glyph.BoundsInTexture.Left * Atlas.Texel_width,
											glyph.BoundsInTexture.Top * Atlas.Texel_height,
											glyph.BoundsInTexture.Right * Atlas.Texel_width,
											glyph.BoundsInTexture.Bottom * Atlas.Texel_height);
				v[0].TextureCoordinate.X = rect.X;
				v[0].TextureCoordinate.Y = rect.Y;
				v[1].TextureCoordinate.X = rect.Z;
				v[1].TextureCoordinate.Y = rect.Y;
				v[2].TextureCoordinate.X = rect.X;
				v[2].TextureCoordinate.Y = rect.W;
				v[3].TextureCoordinate.X = rect.Z;
				v[3].TextureCoordinate.Y = rect.W;

				v[0].Position.X = glyph_position.X;
				v[0].Position.Y = glyph_position.Y;
				v[1].Position.X = glyph_position.X + glyph.BoundsInTexture.Width * scale;
				v[1].Position.Y = glyph_position.Y;
				v[2].Position.X = glyph_position.X;
				v[2].Position.Y = glyph_position.Y + glyph.BoundsInTexture.Height * scale;
				v[3].Position.X = glyph_position.X + glyph.BoundsInTexture.Width * scale;
				v[3].Position.Y = glyph_position.Y + glyph.BoundsInTexture.Height * scale;

				add(draw_texture, v);

				if(mono_space != ' ')
					glyph = this[mono_space];

				cursor.X += (glyph.Width + glyph.RightSideBearing) * scale;
			}
			return cursor;
		}

		//Measure
		public Vector2 MeasureString(ReadOnlySpan<char> text, float scale = 1, bool not_trimmed = true, bool markup = true) {
			if(!Loaded)
				return Vector2.Zero;

			Vector2 size = Vector2.Zero;
			Vector2 cursor = Vector2.Zero;
			bool new_line = not_trimmed;

			for(int pos = 0; pos < text.Length; pos++) {
				char character = text[pos];
				if(character == '\r')
					continue;
				if(character == '\n') {
					cursor.X = 0;
					cursor.Y += (line_spacing + paragraph_spacing) * scale;

					new_line = true;
					// Each newline pushes the height down to the new line's top. The final line's
					// own height is added after the loop.
					size.Y = Max(size.Y, cursor.Y);
					continue;
				}

				if(character == '<' && markup) {
					int old_pos = pos;
					MarkupCode markup_code = GetMarkup(text, ref pos);

					switch(markup_code.Code_type) {
						case MarkupCode.Type.LineBreak: {
								cursor.X = 0;
								if((bool)markup_code.Buffer)
									cursor.Y += (line_spacing + paragraph_spacing) * scale;
								else
									cursor.Y += line_spacing * scale;

								new_line = true;
								size.Y = Max(size.Y, cursor.Y);
								continue;
							}
						case MarkupCode.Type.None:
							pos = old_pos;
							break;
						// Colour and any other recognised code add no width. pos already points at
						// the closing '>'.
						default:
							continue;
					}
				}

				SpriteFont.Glyph glyph = this[character];
				if(new_line && mono_space == ' ') {
					cursor.X = Max(0, glyph.LeftSideBearing * scale);
					new_line = false;
				} else cursor.X += (Spacing + (mono_space == ' ' ? glyph.LeftSideBearing : 0)) * scale;

				if(mono_space != ' ')
					glyph = this[mono_space];

				cursor.X += (glyph.Width + glyph.RightSideBearing) * scale;
				size.X = Max(size.X, cursor.X);
			}
			// Adds the height of the last line, so an empty string still measures one line tall.
			size.Y += line_spacing * scale;
			return size;
		}

		/// <summary>
		/// Measures exactly as DrawLimitedString lays out, so the wrapping decisions match given
		/// the same width, scale and flags.
		/// </summary>
		public Vector2 MeasureLimitedString(ReadOnlySpan<char> text, int width, float scale = 1, bool not_trimmed = true, bool markup = true) {
			if(!Loaded)
				return Vector2.Zero;

			Vector2 size = Vector2.Zero;
			Vector2 cursor = Vector2.Zero;
			bool new_line = not_trimmed;
			bool apply_separation_rule = false;
			width = (int)(scale * width);

			for(int pos = 0; pos < text.Length; pos++) {
				char character = text[pos];
				if(character == '\r')
					continue;
				if(character == '\n') {
					cursor.X = 0;
					cursor.Y += (line_spacing + paragraph_spacing) * scale;

					new_line = true;
					size.Y = Max(size.Y, cursor.Y);
					continue;
				}

				if(character == '<' && markup) {
					int old_pos = pos;
					MarkupCode markup_code = GetMarkup(text, ref pos);

					switch(markup_code.Code_type) {
						case MarkupCode.Type.LineBreak: {
								cursor.X = 0;
								if((bool)markup_code.Buffer)
									cursor.Y += (line_spacing + paragraph_spacing) * scale;
								else
									cursor.Y += line_spacing * scale;

								new_line = true;
								size.Y = Max(size.Y, cursor.Y);
								continue;
							}
						case MarkupCode.Type.None:
							pos = old_pos;
							break;
						default:
							continue;
					}
				}

				// Follows the same split-point rule as DrawLimitedString.
				if(CanSplitAfter(character))
					apply_separation_rule = true;
				else if(apply_separation_rule) {
					apply_separation_rule = false;

					if(!WordFits(text, width, pos, cursor.X, scale, markup)) {
						cursor.X = 0;
						cursor.Y += line_spacing * scale;

						new_line = true;
						size.Y = Max(size.Y, cursor.Y);
					}
				}

				SpriteFont.Glyph glyph = this[character];
				if(new_line && mono_space == ' ') {
					cursor.X = Max(0, glyph.LeftSideBearing * scale);
					new_line = false;
				} else cursor.X += (Spacing + (mono_space == ' ' ? glyph.LeftSideBearing : 0)) * scale;

				if(mono_space != ' ')
					glyph = this[mono_space];

				cursor.X += (glyph.Width + glyph.RightSideBearing) * scale;
				size.X = Max(size.X, cursor.X);
			}
			size.Y += line_spacing * scale;
			return size;
		}

		public static bool CanSplitAfter(char character) {
			// Besides Unicode whitespace and separators, the fullwidth comma '，' and the
			// ideographic comma '、' also allow a break after them.
			return char.IsWhiteSpace(character) || char.IsSeparator(character) || character == '，' || character == '、';
		}

		/// <summary>
		/// Estimates where the word starting at id would end, beginning from the current cursor X
		/// truncated to an integer. It stops at '\n', a plain space or a valid markup code, so
		/// other split characters such as '、' are counted as part of the word. Each glyph adds its
		/// own left bearing, width and right bearing, whatever mono_space is set to.
		/// </summary>
		private bool WordFits(ReadOnlySpan<char> text, int width, int id, float x, float scale, bool markup) {
			x = (int)x;

			for(;id < text.Length; id++) {
				char character = text[id];
				if(character == '\r')
					continue;
				if(character == '\n' || character == ' ')
					break;

				if(character == '<' && markup) {
					int old_pos = id;
					// Parses from a copy of the index so the scan position is not moved past the
					// markup.
					var code = GetMarkup(text, ref old_pos);
					if(code.Code_type != MarkupCode.Type.None)
						break;
				}

				SpriteFont.Glyph glyph = this[character];
				x += (Spacing + glyph.LeftSideBearing) * scale;
				x += (glyph.Width + glyph.RightSideBearing) * scale;
			}
			// The comparison is strict. Example: with width 300, a word ending at exactly x = 300
			// is treated as not fitting.
			return x < width;
		}

		//Internal
		private SpriteFont.Glyph GetGlypth(char letter) {
			SpriteFont.Glyph result = glyphs.Get(letter);
			if(result.Character != default)
				return result;

			return LoadGlyph(letter);
		}

		/// <summary>
		/// Falls back through the main font, then each fallback in order, then a copy of the
		/// char_default glyph. That copy is relabelled with the requested character and cached
		/// under it, so later lookups hit the cache directly.
		/// </summary>
		private SpriteFont.Glyph LoadGlyph(char letter) {
			FreeGlyph free_glyph = Font.GetGlyph(letter);

			//If no character exists in font
			if(free_glyph == null && Fallback != null)
				for(int i = 0; i < Fallback.Length; i++) {
					free_glyph = Fallback[i].GetGlyph(letter);
					if(free_glyph != null)
						break;
				}

			//If no character found in font and fallback font
			if(free_glyph == null) {
				SpriteFont.Glyph load_glyph = GetGlypth(char_default);
				load_glyph.Character = letter;

				glyphs.Insert(load_glyph);
				return load_glyph;
			}

			//Preparing Data
			SpriteFont.Glyph glyph = new() {
				Character = letter,
				LeftSideBearing = free_glyph.Horizontal_x_bearing,
				RightSideBearing = free_glyph.Horizontal_advance - free_glyph.Width - free_glyph.Horizontal_x_bearing,
				Width = free_glyph.Width,
				WidthIncludingBearings = free_glyph.Horizontal_advance,
				Cropping = new Rectangle(0, (int)(Font.Scale - free_glyph.Horizontal_y_bearing), 0, 0)
			};

			//If it is space character, nothing to do.
			if(free_glyph.Width == 0) {
				glyphs.Insert(glyph);
				return glyph;
			}

			//Getting Bitmap from Atlas_tree
			STVisual.Utility.DynamicRectTree? node = atlas_tree.Insert(free_glyph.Width + 2, free_glyph.Height + 2);
			//No more space in Atlas_tree? Just show default character.
			if(node is null)
				return GetGlypth(char_default);

			Rectangle rect = new(node.X + 1, node.Y + 1, free_glyph.Width, free_glyph.Height);
			// Uploads the glyph at the inset rectangle. GetRGBA returns four bytes per coverage
			// byte, which matches the element count passed here.
			JALVOTRO.Utility.GraphicsWrap.SetData(Atlas.Texture_safe, rect, free_glyph.GetRGBA(), 0, free_glyph.Data.Length * 4);
			glyph.BoundsInTexture = rect;

			glyphs.Insert(glyph);
			return glyph;
		}

		private float Max(float a, float b) => a > b ? a : b;

		//Query
		public SpriteFont.Glyph this[char letter] => GetGlypth(letter);
		
		//GlyphCollection
		class GlyphCollection {
			public STVisual.Utility.GrowArray<GlyphRegion> Regions { get; private set; }

			public GlyphCollection() {
				Regions = new STVisual.Utility.GrowArray<GlyphRegion>(8);
			}

			/// <summary>
			/// Scans regions linearly. It returns a default glyph both when no region covers the
			/// character and when a preloaded slot is still empty.
			/// </summary>
			public SpriteFont.Glyph Get(char letter) {
				int character = letter;
				for(int i = 0; i < Regions.Count; i++)
					if(Regions[i].Region_start <= character && Regions[i].Region_end >= character)
						return Regions[i].Glyphs[character - Regions[i].Region_start];

				return default;
			}

			/// <summary>
			/// A region that overlaps an existing one is skipped entirely. Otherwise the new region
			/// is added at the end.
			/// </summary>
			public void PreloadRegion(int start, int end) {
				for(int i = 0; i < Regions.Count; i++)
					if(Regions[i].Region_start < end && Regions[i].Region_end > start)
						return;

				Regions.Add(new GlyphRegion(start, end));
			}

			/// <summary>
			/// Assumes the regions are in ascending order. Example: with regions [65..70] and
			/// [80..90], inserting 71 extends the first region to [65..71]. Inserting 75 instead
			/// adds a one-glyph region after it. With only [80..90], inserting 79 extends that
			/// region to [79..90]. A character beyond the last region's end falls through to the
			/// final Add.
			/// </summary>
			public void Insert(SpriteFont.Glyph glyph) {
				int character = glyph.Character;
				for(int i = 0; i < Regions.Count; i++) {
					//If Char exists
					if(Regions[i].Region_start <= character && Regions[i].Region_end >= character) {
						// An existing slot is overwritten, including an empty preloaded one.
						Regions[i].Glyphs[character - Regions[i].Region_start] = glyph;
						return;
					}
					//Else if char <= first char of next region
					else if(Regions[i].Region_start > character) {
						// The character sits just before region i, so that region grows left. If
						// that growth makes it touch the previous region, the two are joined into
						// one.
						if(Regions[i].Region_start == character + 1) { //If part of next region
							Regions[i].InsertLeft(glyph);
							if(i > 0 && Regions[i - 1].Region_end == Regions[i].Region_start - 1) { //And can merge with previous
								Regions[i - 1].Merge(Regions[i]);
								Regions.RemoveAt(i);
							}
							return;
						} else {
							Regions.Add(new GlyphRegion(new SpriteFont.Glyph[] { glyph }), i);
							return;
						}
					}
					//Else if not last, and char is >= last char of previous region and <= first char of next region
					else if(Regions[i].Region_end < character && i < Regions.Count - 1 &&
									Regions[i + 1].Region_start > character) {
						// The character sits just after region i, so that region grows right. If
						// it then touches region i + 1, the two are joined.
						if(Regions[i].Region_end == character - 1) { //If part of previous region
							Regions[i].InsertRight(glyph);
							if(i < Regions.Count - 1 && Regions[i].Region_end == Regions[i + 1].Region_start - 1) { //And can merge with next
								Regions[i].Merge(Regions[i + 1]);
								Regions.RemoveAt(i + 1);
							}
							return;
						} else {
							Regions.Add(new GlyphRegion(new SpriteFont.Glyph[] { glyph }), i + 1);
							return;
						}
					}
				}

				//Default
				Regions.Add(new GlyphRegion(new SpriteFont.Glyph[] { glyph }));
			}
		}
		class GlyphRegion {
			public SpriteFont.Glyph[] Glyphs { get; private set; }
			public int Region_start { get; private set; }
			public int Region_end { get; private set; }

			/// <summary>
			/// Takes its range from the first and last characters, so the array must hold
			/// consecutive codes in order.
			/// </summary>
			public GlyphRegion(SpriteFont.Glyph[] glyphs) {
				Glyphs = glyphs;
				Region_start = glyphs[0].Character;
				Region_end = glyphs[^1].Character;
			}
			/// <summary>
			/// Every slot starts as a default glyph and is filled later by GlyphCollection.Insert.
			/// </summary>
			public GlyphRegion(int start, int end) {
				Glyphs = new SpriteFont.Glyph[end - start + 1];
				Region_start = start;
				Region_end = end;
			}

			/// <summary>
			/// Appends next's glyphs, so next must start at Region_end + 1 for the indexing to stay
			/// correct.
			/// </summary>
			public void Merge(GlyphRegion next) {
				SpriteFont.Glyph[] new_array = new SpriteFont.Glyph[Glyphs.Length + next.Glyphs.Length];
				Glyphs.CopyTo(new_array, 0);
				next.Glyphs.CopyTo(new_array, Glyphs.Length);
				Glyphs = new_array;
				Region_end = next.Region_end;
			}

			/// <summary>
			/// Each single-glyph growth copies the whole array into a new one that is one element
			/// longer.
			/// </summary>
			public void InsertLeft(SpriteFont.Glyph glyph) {
				SpriteFont.Glyph[] new_array = new SpriteFont.Glyph[Glyphs.Length + 1];
				Glyphs.CopyTo(new_array, 1);
				new_array[0] = glyph;
				Glyphs = new_array;
				Region_start--;
			}

			public void InsertRight(SpriteFont.Glyph glyph) {
				SpriteFont.Glyph[] new_array = new SpriteFont.Glyph[Glyphs.Length + 1];
				Glyphs.CopyTo(new_array, 0);
				new_array[^1] = glyph;
				Glyphs = new_array;
				Region_end++;
			}
		}
	}

	/// <summary>
	/// Holds a copy of one FreeType glyph bitmap, one byte per pixel, together with its metrics
	/// converted to floats.
	/// </summary>
	public class FreeGlyph {
		public byte[] Data { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public float Horizontal_x_bearing { get; private set; }
		public float Horizontal_y_bearing { get; private set; }
		public float Horizontal_advance { get; private set; }

		internal FreeGlyph(GlyphSlot slot, FTBitmap bitmap) {
			// A zero-width bitmap gets an empty array, and no buffer is read from it.
			if(bitmap.Width == 0)
				Data = new byte[0];
			else {
				Data = new byte[bitmap.BufferData.Length];
				Array.Copy(bitmap.BufferData, Data, Data.Length);
			}

			Width = bitmap.Width;
			Height = bitmap.Rows;
			// The glyph-slot metrics are FreeType fixed-point values, cast here to float.
			Horizontal_x_bearing = (float)slot.Metrics.HorizontalBearingX;
			Horizontal_y_bearing = (float)slot.Metrics.HorizontalBearingY;
			Horizontal_advance = (float)slot.Metrics.HorizontalAdvance;

			// The bitmap is disposed after its data is copied, so the caller must not use it
			// again.
			bitmap.Dispose();
		}

		/// <summary>
		/// Writes the same coverage byte to all four channels, giving premultiplied white. Example:
		/// coverage 128 becomes (128, 128, 128, 128).
		/// </summary>
		public byte[] GetRGBA() {
			byte[] data = new byte[Data.Length * 4];
			for(int i = 0; i < Data.Length; i++) {
				data[i * 4] = Data[i];
				data[i * 4 + 1] = Data[i];
				data[i * 4 + 2] = Data[i];
				data[i * 4 + 3] = Data[i];
			}

			return data;
		}

		/// <summary>
		/// Unlike GetRGBA, this keeps full-white colour and puts the coverage only in alpha. Pixels
		/// are filled in order by index.
		/// </summary>
		public STVisual.Image.Texture GetTexture() {
			STVisual.Image.Texture texture = new(Width, Height);
			for(int i = 0; i < Data.Length; i++)
				texture.Colors[i] = new SixLabors.ImageSharp.PixelFormats.Rgba32(255, 255, 255, Data[i]);

			return texture;
		}
	}
}

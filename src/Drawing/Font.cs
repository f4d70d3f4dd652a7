/*
 * Lays text out as one textured quad per glyph from a single atlas and passes each quad to a
 * caller-supplied add callback or a batch. Glyphs are grouped into runs of consecutive character
 * codes, so a lookup scans the runs and indexes into one of them; codes outside every run fall
 * back to a default glyph. Drawing and measuring share the same pen rules. A carriage return is
 * ignored, a newline or a break tag starts a new line, and colour tags change the vertex colour.
 * The Limited variants also wrap before a word that would cross a width. After Unload every draw
 * and measure returns zero.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing.FreeType;
using System;
using System.Collections.Generic;
using STVisual.Utility;

namespace JALVOTRO.Drawing
{
    public class Font : IFont
    {
        public TextureData Texture { get; private set; }
        public float Line_spacing { get; private set; }
        public float Spacing { get; private set; }
        /// <summary>
        /// Shares the TextureData held in Texture; ChangeTexture rebuilds it.
        /// </summary>
        private DrawTexture draw_texture;
        /// <summary>
        /// Added to the drawn position after being multiplied by scale; the measure methods ignore
        /// it.
        /// </summary>
        public Vector2 offset;
        public IFont New { get; set; }

        /// <summary>
        /// Runs of glyphs with consecutive codes, ascending by code, as built by
        /// GlyphRegion.GetRegions.
        /// </summary>
        private GlyphRegion[] regions;
        /// <summary>
        /// Holds a copy of a glyph struct, so OffsetGlyphsInAtlas has to shift it separately from
        /// the runs.
        /// </summary>
        private SpriteFont.Glyph glyph_default;

        public bool Loaded => Texture != null;

        public Font(SpriteFont font)
        {
            Texture = new TextureData(font.Texture);
            draw_texture = new DrawTexture(Texture);
            Line_spacing = font.LineSpacing;
            Spacing = font.Spacing;

            regions = GlyphRegion.GetRegions(font.Glyphs);
            // Without a default character, the fallback is the first glyph of the first run, which
            // is the lowest code.
            if (font.DefaultCharacter == null)
                glyph_default = regions[0].Glyphs[0];
            else
                glyph_default = this[(char)font.DefaultCharacter];
        }
        public Font(Texture2D texture, SpriteFont.Glyph[] glyphs, float spacing, float line_spacing, char? default_char = null)
        {
            this.Texture = new TextureData(texture);
            this.draw_texture = new DrawTexture(Texture);
            Spacing = spacing;
            Line_spacing = line_spacing;
            regions = GlyphRegion.GetRegions(glyphs);
            if (default_char == null)
                glyph_default = regions[0].Glyphs[0];
            else
                glyph_default = this[(char)default_char];
        }
        /// <summary>
        /// Setting Texture to null makes Loaded false, so the draw and measure methods return
        /// Vector2.Zero from then on.
        /// </summary>
        public void Unload()
        {
            Texture.Dispose();
            Texture = null;
        }

        public Vector2 DrawString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true)
            => DrawString(layer.Add, text, position, color, scale, not_trimmed, markup);
        /// <summary>
        /// Centres the text by moving position back by half of MeasureString's size. The size is
        /// measured with the same scale, trimming and markup flags, so the box matches what is
        /// drawn.
        /// </summary>
        public Vector2 DrawStringCenter(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1f, bool not_trimmed = true, bool markup = true)
        {
            position -= MeasureString(text, scale, not_trimmed, markup) / 2f;
            return DrawString(layer.Add, text, position, color, scale, not_trimmed, markup);
        }
        public Vector2 DrawString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true) 
            => DrawString(layer.Add, text, position, color, scale, not_trimmed, markup);
        public Vector2 DrawStringCenter(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1f, bool not_trimmed = true, bool markup = true)
        {
            position -= MeasureString(text, scale, not_trimmed, markup) / 2f;
            return DrawString(layer.Add, text, position, color, scale, not_trimmed, markup);
        }
        /// <summary>
        /// Returns the pen position after the last glyph, relative to position. X is the end of the
        /// last line and Y is the top of that line, not the full block size that MeasureString
        /// gives.
        /// </summary>
        public Vector2 DrawString(Action<DrawTexture, VertexPositionColorTexture[]> add, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1f, bool not_trimmed = true, bool markup = true)
        {
            if (!Loaded)
                return Vector2.Zero;

            Vector2 current = Vector2.Zero;
            // With not_trimmed true, the first glyph of each line starts at its left bearing
            // clamped to 0 and gets no Spacing. With false, the first line's first glyph is
            // advanced like any other glyph, so Spacing and a negative bearing apply. Later lines
            // always use the clamp.
            bool first_character = not_trimmed;

            position += offset * scale;

            // One four-vertex array is reused for every glyph, so each add must take the values
            // before the next glyph overwrites them; DrawSpriteCollection.Add copies them into a
            // DrawSpriteSettings.
            var vert = new VertexPositionColorTexture[4];
            vert[0].Color = vert[1].Color = vert[2].Color = vert[3].Color = color;

            for (int i = 0; i < text.Length; i++)
            {
                var character = text[i];
                if (character == '\r') continue;
                if (character == '\n')
                {
                    current.X = 0;
                    current.Y += Line_spacing * scale;
                    first_character = true;
                    continue;
                }
                if (character == '<' && markup)
                {
                    var start = i;
                    // GetMarkup takes i by ref and may move it. When the text is not a recognised
                    // tag, i goes back to start and the '<' is drawn as an ordinary glyph.
                    var markup_code = FreeFontSystem.GetMarkup(text, ref i);
                    if (markup_code.Code_type == MarkupCode.Type.Color)
                    {
                        // The colour stays in effect for the rest of the string, including later
                        // lines.
                        color = (Color)markup_code.Buffer;
                        vert[0].Color = vert[1].Color = vert[2].Color = vert[3].Color = color;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.LineBreak)
                    {
                        current.X = 0;
                        current.Y += Line_spacing * scale;
                        first_character = true;
                        continue;
                    }
                    if(markup_code.Code_type == MarkupCode.Type.None)
                    {
                        i = start;
                    }
                }

                var glyph = this[character];

                if (first_character)
                {
                    // Example: a bearing of -2 at scale 1 gives X 0, and a bearing of 3 gives X 3.
                    current.X = Max(0, glyph.LeftSideBearing * scale);
                    first_character = false;
                }
                else
                    current.X += (Spacing + glyph.LeftSideBearing) * scale;

                // The quad's top-left is the pen position plus the glyph's Cropping offset, both
                // scaled, then moved by position, which already includes offset.
                Vector2 char_position = current;
                char_position.X += glyph.Cropping.X * scale;
                char_position.Y += glyph.Cropping.Y * scale;
                char_position += position;

                // The glyph's pixel bounds in the atlas, multiplied by Texel_width and
                // Texel_height, give texture coordinates: X and Y are the top-left and Z and W the
                // bottom-right.
                Vector4 uv = new Vector4(
                        glyph.BoundsInTexture.Left * Texture.Texel_width,
                        glyph.BoundsInTexture.Top * Texture.Texel_height,
                        glyph.BoundsInTexture.Right * Texture.Texel_width,
                        glyph.BoundsInTexture.Bottom * Texture.Texel_height);

                vert[0].TextureCoordinate.X = uv.X;
                vert[0].TextureCoordinate.Y = uv.Y;
                vert[1].TextureCoordinate.X = uv.Z;
                vert[1].TextureCoordinate.Y = uv.Y;
                vert[2].TextureCoordinate.X = uv.X;
                vert[2].TextureCoordinate.Y = uv.W;
                vert[3].TextureCoordinate.X = uv.Z;
                vert[3].TextureCoordinate.Y = uv.W;

                // Vertex 0 is at the top-left, 1 at the top-right, 2 at the bottom-left and 3 at
                // the bottom-right, matching the texture coordinates above; the quad's size is the
                // glyph's atlas bounds times scale.
                vert[0].Position.X = char_position.X;
                vert[0].Position.Y = char_position.Y;
                vert[1].Position.X = char_position.X + glyph.BoundsInTexture.Width * scale;
                vert[1].Position.Y = char_position.Y;
                vert[2].Position.X = char_position.X;
                vert[2].Position.Y = char_position.Y + glyph.BoundsInTexture.Height * scale;
                vert[3].Position.X = char_position.X + glyph.BoundsInTexture.Width * scale;
                vert[3].Position.Y = char_position.Y + glyph.BoundsInTexture.Height * scale;

                // Add quad on batch
                add(draw_texture, vert);

                // Advance past the glyph; the Spacing and the next glyph's left bearing are added
                // before that glyph, not here.
                current.X += (glyph.Width + glyph.RightSideBearing) * scale;
            }
            return current;
        }

        public Vector2 DrawLimitedString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1f, bool not_trimmed = true, bool markup = true)
            => DrawLimitedString(layer.Add, text, position, color, width, scale, not_trimmed, markup);
        public Vector2 DrawLimitedString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1f, bool not_trimmed = true, bool markup = true)
            => DrawLimitedString(layer.Add, text, position, color, width, scale, not_trimmed, markup);
        /// <summary>
        /// Uses the same layout as DrawString, plus wrapping. width is scaled by scale and
        /// truncated to an int. Before the first character of each word that follows a split
        /// character, the rest of the word is tested with WordFits, and the pen moves to a new line
        /// if it does not fit. The first word is never tested, and words are never broken inside,
        /// so a word wider than width overflows.
        /// </summary>
        public Vector2 DrawLimitedString(Action<DrawTexture, VertexPositionColorTexture[]> add, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1f, bool not_trimmed = true, bool markup = true)
        {
            if (!Loaded)
                return Vector2.Zero;

            Vector2 current = Vector2.Zero;
            bool first_character = not_trimmed;
            // Set after a character that CanSplitAfter accepts and consumed at the next character
            // it does not accept; the split character itself is drawn on the current line before
            // any wrap.
            bool apply_separation_rule = false;

            position += offset * scale;
            width = (int)(scale * width);

            var vert = new VertexPositionColorTexture[4];
            vert[0].Color = vert[1].Color = vert[2].Color = vert[3].Color = color;

            for (int i = 0; i < text.Length; i++)
            {
                var character = text[i];
                if (character == '\r') continue;
                if (character == '\n')
                {
                    current.X = 0;
                    current.Y += Line_spacing * scale;
                    first_character = true;
                    continue;
                }
                if (character == '<' && markup)
                {
                    var start = i;
                    var markup_code = FreeFontSystem.GetMarkup(text, ref i);
                    if (markup_code.Code_type == MarkupCode.Type.Color)
                    {
                        color = (Color)markup_code.Buffer;
                        vert[0].Color = vert[1].Color = vert[2].Color = vert[3].Color = color;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.LineBreak)
                    {
                        current.X = 0;
                        current.Y += Line_spacing * scale;
                        first_character = true;
                        continue;
                    }
                    if (markup_code.Code_type == MarkupCode.Type.None)
                    {
                        i = start;
                    }
                }

                // Cut line
                if (FreeFontSystem.CanSplitAfter(character))
                    apply_separation_rule = true;
                else if (apply_separation_rule)
                {
                    apply_separation_rule = false;
                    // Example: with width 100, a pen at 80 and a word adding 30, the total is 110,
                    // which is not below 100, so the word starts a new line.
                    if (!WordFits(text, width, i, current.X, scale, markup))
                    {
                        current.X = 0;
                        current.Y += Line_spacing * scale;
                        first_character = true;
                    }
                }

                var glyph = this[character];

                if (first_character)
                {
                    current.X = Max(0, glyph.LeftSideBearing * scale);
                    first_character = false;
                }
                else
                    current.X += (Spacing + glyph.LeftSideBearing) * scale;

                Vector2 char_position = current;
                char_position.X += glyph.Cropping.X * scale;
                char_position.Y += glyph.Cropping.Y * scale;
                char_position += position;

                Vector4 uv = new Vector4(
                        glyph.BoundsInTexture.Left * Texture.Texel_width,
                        glyph.BoundsInTexture.Top * Texture.Texel_height,
                        glyph.BoundsInTexture.Right * Texture.Texel_width,
                        glyph.BoundsInTexture.Bottom * Texture.Texel_height);

                vert[0].TextureCoordinate.X = uv.X;
                vert[0].TextureCoordinate.Y = uv.Y;
                vert[1].TextureCoordinate.X = uv.Z;
                vert[1].TextureCoordinate.Y = uv.Y;
                vert[2].TextureCoordinate.X = uv.X;
                vert[2].TextureCoordinate.Y = uv.W;
                vert[3].TextureCoordinate.X = uv.Z;
                vert[3].TextureCoordinate.Y = uv.W;

                vert[0].Position.X = char_position.X;
                vert[0].Position.Y = char_position.Y;
                vert[1].Position.X = char_position.X + glyph.BoundsInTexture.Width * scale;
                vert[1].Position.Y = char_position.Y;
                vert[2].Position.X = char_position.X;
                vert[2].Position.Y = char_position.Y + glyph.BoundsInTexture.Height * scale;
                vert[3].Position.X = char_position.X + glyph.BoundsInTexture.Width * scale;
                vert[3].Position.Y = char_position.Y + glyph.BoundsInTexture.Height * scale;

                // Add quad on batch
                add(draw_texture, vert);

                current.X += (glyph.Width + glyph.RightSideBearing) * scale;
            }
            return current;
        }
        /// <summary>
        /// Width is the largest pen X reached on any line. Height is the Y of the last line start
        /// plus one Line_spacing. Example at scale 1 with Line_spacing 20: "ab", a newline, then
        /// "cd" gives a height of 40, and empty text gives (0, 20). Colour tags, offset and
        /// position play no part.
        /// </summary>
        public Vector2 MeasureString(ReadOnlySpan<char> text, float scale = 1, bool not_trimmed = true, bool markup = true)
        {
            if (!Loaded)
                return Vector2.Zero;

            Vector2 size = Vector2.Zero, current = Vector2.Zero;
            bool first_in_line = not_trimmed;

            for (int i = 0; i < text.Length; i++)
            {
                var character = text[i];
                if (character == '\r') continue;
                if (character == '\n')
                {
                    current.X = 0;
                    current.Y += Line_spacing * scale;
                    first_in_line = true;
                    size.Y = Max(size.Y, current.Y);
                    continue;
                }
                if (character == '<' && markup)
                {
                    var start = i;
                    var markup_code = FreeFontSystem.GetMarkup(text, ref i);
                    if (markup_code.Code_type == MarkupCode.Type.LineBreak)
                    {
                        current.X = 0;
                        current.Y += Line_spacing * scale;
                        first_in_line = true;
                        size.Y = Max(size.Y, current.Y);
                        continue;
                    }
                    // Colour tags take no space and are skipped. Unrecognised text falls through
                    // with i restored, so the '<' is measured as a glyph.
                    if (markup_code.Code_type != MarkupCode.Type.None)
                        continue;
                    i = start;
                }
                var glyph = this[character];
                if (first_in_line)
                {
                    current.X = Max(0, glyph.LeftSideBearing * scale);
                    first_in_line = false;
                }
                else
                    current.X += (Spacing + glyph.LeftSideBearing) * scale;

                current.X += (glyph.Width + glyph.RightSideBearing) * scale;
                size.X = Max(size.X, current.X);
            }
            // Adds the height of the last line, which no break has counted.
            size.Y += Line_spacing * scale;
            return size;
        }

        /// <summary>
        /// Mirrors DrawLimitedString's wrap decisions, with width scaled the same way, so the
        /// returned size matches the drawn block; each wrap also raises size.Y.
        /// </summary>
        public Vector2 MeasureLimitedString(ReadOnlySpan<char> text, int width, float scale = 1, bool not_trimmed = true, bool markup = true)
        {
            if (!Loaded)
                return Vector2.Zero;

            Vector2 size = Vector2.Zero, current = Vector2.Zero;
            bool first_in_line = not_trimmed;
            bool apply_separation_rule = false;

            width = (int)(scale * width);

            for (int i = 0; i < text.Length; i++)
            {
                var character = text[i];
                if (character == '\r') continue;
                if (character == '\n')
                {
                    current.X = 0;
                    current.Y += Line_spacing * scale;
                    first_in_line = true;
                    size.Y = Max(size.Y, current.Y);
                    continue;
                }
                if (character == '<' && markup)
                {
                    var start = i;
                    var markup_code = FreeFontSystem.GetMarkup(text, ref i);
                    if (markup_code.Code_type == MarkupCode.Type.LineBreak)
                    {
                        current.X = 0;
                        current.Y += Line_spacing * scale;
                        first_in_line = true;
                        size.Y = Max(size.Y, current.Y);
                        continue;
                    }
                    if (markup_code.Code_type != MarkupCode.Type.None)
                        continue;
                    i = start;
                }

                // Cut line
                if (FreeFontSystem.CanSplitAfter(character))
                    apply_separation_rule = true;
                else if (apply_separation_rule)
                {
                    apply_separation_rule = false;
                    if (!WordFits(text, width, i, current.X, scale, markup))
                    {
                        current.X = 0;
                        current.Y += Line_spacing * scale;
                        first_in_line = true;
                        size.Y = Max(size.Y, current.Y);
                    }
                }

                var glyph = this[character];
                if (first_in_line)
                {
                    current.X = Max(0, glyph.LeftSideBearing * scale);
                    first_in_line = false;
                }
                else
                    current.X += (Spacing + glyph.LeftSideBearing) * scale;

                current.X += (glyph.Width + glyph.RightSideBearing) * scale;
                size.X = Max(size.X, current.X);
            }
            size.Y += Line_spacing * scale;
            return size;
        }
        /// <summary>
        /// Adds up the width from id up to the next space, newline or recognised tag and checks
        /// that it stays under width. The start x is truncated to whole units, and Spacing and the
        /// left bearing are added before every glyph, including the first.
        /// </summary>
        private bool WordFits(ReadOnlySpan<char> text, int width, int id, float x, float scale, bool markup)
        {
            x = (int)x;
            while (id < text.Length)
            {
                var character = text[id];
                if (character == '\r') { id++; continue; }
                if (character == '\n' || character == ' ') break;
                if (character == '<' && markup)
                {
                    var start = id;
                    // A copy of id goes to GetMarkup so the scan position stays where it is. A
                    // recognised tag ends the word, and an unrecognised '<' is counted as a glyph.
                    var markup_code = FreeFontSystem.GetMarkup(text, ref start);
                    if (markup_code.Code_type != MarkupCode.Type.None)
                        break;
                }
                var glyph = this[character];

                x += (Spacing + glyph.LeftSideBearing) * scale;
                x += (glyph.Width + glyph.RightSideBearing) * scale;
                id++;
            }
            // The comparison is strict, so a word ending exactly at width does not fit.
            return x < width;
        }
        /// <summary>
        /// Shifts the atlas bounds of every glyph in every run, and of the default glyph copy, by
        /// amount.
        /// </summary>
        private void OffsetGlyphsInAtlas(Vector2 amount)
        {
            for (int i = 0; i < regions.Length; i++)
            {
                regions[i].OffsetGlyphsInAtlas(amount);
            }
            glyph_default.BoundsInTexture.Offset(amount);
        }
        /// <summary>
        /// Points the font at a different atlas and shifts every glyph's bounds by glyph_offset, so
        /// the glyphs must sit at that offset in the new texture. Offsets add up over repeated
        /// calls, because the bounds are changed in place.
        /// </summary>
        public void ChangeTexture(TextureData texture, Vector2 glyph_offset)
        {
            this.Texture = texture;
            this.draw_texture = new DrawTexture(texture);
            OffsetGlyphsInAtlas(glyph_offset);
        }
        private float Max(float a, float b)
        {
            if (a > b)
                return a;
            return b;
        }

        /// <summary>
        /// Scans the runs in order and indexes into the first run whose code range contains the
        /// letter; a code in no run returns glyph_default. Example: with runs a-b and d, 'c' gives
        /// the default glyph.
        /// </summary>
        public SpriteFont.Glyph this[char letter]
        {
            get
            {
                var code = (int)letter;
                for (int i = 0; i < regions.Length; i++)
                {
                    if (code >= regions[i].Region_start && code <= regions[i].Region_end)
                    {
                        return regions[i][letter];
                    }
                }
                return glyph_default;
            }
        }

        /// <summary>
        /// One run of glyphs with consecutive character codes. Region_start and Region_end are its
        /// first and last codes, so the array must not be empty.
        /// </summary>
        private class GlyphRegion
        {
            public SpriteFont.Glyph[] Glyphs { get; private set; }
            public int Region_start { get; private set; }
            public int Region_end { get; private set; }
            public GlyphRegion(SpriteFont.Glyph[] glyphs)
            {
                this.Glyphs = glyphs;
                Region_start = glyphs[0].Character;
                Region_end = glyphs[glyphs.Length - 1].Character;
            }

            /// <summary>
            /// Sorts the given array with QuickSort by Smaller, then splits it into runs. An empty
            /// array throws at glyphs[0]. A duplicate code starts a new run, because next_code is
            /// already one past it, and the indexer then finds only the first run that holds that
            /// code.
            /// </summary>
            public static GlyphRegion[] GetRegions(SpriteFont.Glyph[] glyphs)
            {
                QuickSort.Sort(glyphs, 0, glyphs.Length - 1, Smaller);
                var regions = new List<GlyphRegion>();
                var glyph_list = new List<SpriteFont.Glyph>();
                int next_code = glyphs[0].Character;
                for (int i = 0; i < glyphs.Length; i++)
                {
                    // next_code holds the next code expected in the current run; a gap in the
                    // codes closes the run. Example: 'a','b','d' gives the runs a-b and d.
                    if (next_code != glyphs[i].Character)
                    {
                        regions.Add(new GlyphRegion(glyph_list.ToArray()));
                        glyph_list.Clear();
                    }
                    glyph_list.Add(glyphs[i]);
                    next_code = glyphs[i].Character + 1;
                }
                // Closes the last run, which the loop itself never closes.
                regions.Add(new GlyphRegion(glyph_list.ToArray()));
                return regions.ToArray();
            }
            private static bool Smaller(SpriteFont.Glyph a, SpriteFont.Glyph b)
            {
                return a.Character < b.Character;
            }
            public void OffsetGlyphsInAtlas(Vector2 amount)
            {
                for (int i = 0; i < Glyphs.Length; i++)
                {
                    Glyphs[i].BoundsInTexture.Offset(amount);
                }
            }
            /// <summary>
            /// The index is the code minus Region_start. It is valid only for codes already checked
            /// against the run's range, which the outer indexer does.
            /// </summary>
            public SpriteFont.Glyph this[char letter]
            {
                get
                {
                    var index = (int)letter;
                    index -= Region_start;
                    return Glyphs[index];
                }
            }
        }
    }
}

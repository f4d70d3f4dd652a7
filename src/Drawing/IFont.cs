/*
 * Declares a font that lays text from a character span into one of three sinks: a DrawBatchLayer,
 * a DrawSpriteCollection, or a callback that receives a DrawTexture with its
 * VertexPositionColorTexture array. Every draw and measure method takes the same scale,
 * not_trimmed and markup options, each defaulting to 1, true and true. The limited variants add an
 * integer width, and MeasureString and MeasureLimitedString take the same inputs without any sink.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace JALVOTRO.Drawing;

public interface IFont
{
    public float Line_spacing { get; }

    public float Spacing { get; }
    /// <summary>
    /// Per-character lookup returns the framework's SpriteFont.Glyph for the given char.
    /// </summary>
    public SpriteFont.Glyph this[char letter] { get; }

    bool Loaded { get; }
    public IFont New { get; set; }

    Vector2 DrawString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1f, bool not_trimmed = true, bool markup = true);
    Vector2 DrawStringCenter(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1f, bool not_trimmed = true, bool markup = true);

    Vector2 DrawString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1f, bool not_trimmed = true, bool markup = true);
    Vector2 DrawStringCenter(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1f, bool not_trimmed = true, bool markup = true);

    /// <summary>
    /// The callback overload needs no layer type; each call hands the texture together with its
    /// vertex array to the delegate.
    /// </summary>
    Vector2 DrawString(Action<DrawTexture, VertexPositionColorTexture[]> add, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1f, bool not_trimmed = true, bool markup = true);

    /// <summary>
    /// Limited draws take an integer width next to the usual options, matching
    /// MeasureLimitedString.
    /// </summary>
    Vector2 DrawLimitedString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1f, bool not_trimmed = true, bool markup = true);
    Vector2 DrawLimitedString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1f, bool not_trimmed = true, bool markup = true);

    Vector2 DrawLimitedString(Action<DrawTexture, VertexPositionColorTexture[]> add, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1f, bool not_trimmed = true, bool markup = true);

    Vector2 MeasureString(ReadOnlySpan<char> text, float scale = 1f, bool not_trimmed = true, bool markup = true);
    Vector2 MeasureLimitedString(ReadOnlySpan<char> text, int width, float scale = 1f, bool not_trimmed = true, bool markup = true);
}

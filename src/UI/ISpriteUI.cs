/*
 * Describes a sprite held in a TextureData atlas, with integer Width and Height. It draws into a
 * VectorRectangle, either on a single-texture layer or, with an extra Vector2 offset, on a
 * two-texture layer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using STVisual.Utility;

namespace JALVOTRO.UI;

public interface ISpriteUI
{
    public TextureData Atlas { get; }

    public int Width { get; }
    public int Height { get; }

    public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1);
    public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1);
}

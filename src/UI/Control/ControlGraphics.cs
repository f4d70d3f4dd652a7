/*
 * Draws a sprite into a destination rectangle, with its color scaled by the given opacity and its
 * own zoom multiplied by the given one.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using STVisual.Utility;

namespace JALVOTRO.UI.Control
{
    public class ControlGraphics
    {
        public ISpriteUI sprite;
        public Color color;
        public float zoom;

        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, float opacity, float zoom)
        {
            sprite.Draw(layer, destination, color * opacity, zoom * this.zoom);
        }
    }
}

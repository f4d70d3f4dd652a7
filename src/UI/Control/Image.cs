/*
 * Control that draws a single sprite across its rectangle. The sprite is tinted by the control
 * color times both the inherited opacity and the control's own opacity. Mouse_visible is off, so
 * the mouse passes through it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using STVisual.Utility;

namespace JALVOTRO.UI.Control
{
    public class Image : IControl
    {
        private ISpriteUI graphics;

        public ISpriteUI Graphics
        {
            get { return graphics; }
            set
            {
                if (graphics == value) { return; }
                graphics = value;
                MakeDirtyDraw();
            }
        }

        public Image(ContentRectangle rectangle, ISpriteUI graphics) : base(rectangle)
        {
            this.graphics = graphics;
            Mouse_visible = false;
        }

        /// <summary>
        /// The rectangle takes its size from the sprite's width and height, at location (0, 0).
        /// </summary>
        public Image(ISpriteUI graphics) : this(new ContentRectangle(0, 0, graphics.Width, graphics.Height), graphics)
        {

        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);
            graphics.Draw(layer, rectangle.GetDrawRectangle(offset), color * opacity * this.opacity, rectangle.global.zoom);
        }
    }
}

/*
 * Container control that draws a background sprite before its base drawing. Without an effect, the
 * sprite goes into the given layer, or into the UI's multi-texture batch when use_multi_texture is
 * set. With an effect, the pending UI batch is flushed first. The effect is then set on the
 * batch's first layer just for this sprite, which is drawn and flushed at once, and the previous
 * effect is put back.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using STVisual.Utility;

namespace JALVOTRO.UI.Control
{
    public class Panel : ControlContainer
    {
        private ISpriteUI graphics;

        public bool use_multi_texture;
        public Vector2 multi_texture_offset;

        private Effect effect;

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

        public Effect Effect
        {
            get { return effect; }
            set
            {
                if (effect == value) { return; }
                effect = value;
                MakeDirtyDraw();
            }
        }

        public Panel(ISpriteUI graphics) : this(new ContentRectangle(0, 0, graphics.Width, graphics.Height), graphics)
        {

        }

        public Panel(ContentRectangle rectangle, ISpriteUI graphics) : base(rectangle)
        {
            this.graphics = graphics;
            use_draw_base = false;
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            // A fully transparent panel returns before its base drawing runs, so nothing of it is
            // drawn.
            if (opacity <= 0) { return; }
            if (graphics != null)
            {
                if (effect != null)
                {
                    // Flushes sprites queued so far so that the effect does not apply to them and
                    // they stay underneath this panel.
                    Ui.DrawBatch();
                    if (use_multi_texture)
                    {
                        var temp = Ui.Multi_batch.Layers[0].effect;
                        Ui.Multi_batch.Layers[0].effect = effect;
                        graphics.Draw(Ui.Multi_batch.Layers[0], rectangle.GetDrawRectangle(offset), color * opacity * this.opacity, multi_texture_offset, rectangle.global.zoom);
                        // Flushed before restoring the previous effect, otherwise later
                        // sprites in the same batch would use this shader.
                        Ui.Multi_batch.Draw();
                        Ui.Multi_batch.Clear();
                        Ui.Multi_batch.Layers[0].effect = temp;
                    }
                    else
                    {
                        var temp = Ui.Batch.Layers[0].effect;
                        Ui.Batch.Layers[0].effect = effect;
                        graphics.Draw(Ui.Batch.Layers[0], rectangle.GetDrawRectangle(offset), color * opacity * this.opacity, rectangle.global.zoom);
                        // Flushed before restoring the previous effect, so that only this sprite
                        // uses the shader.
                        Ui.DrawBatch();
                        Ui.Batch.Layers[0].effect = temp;
                    }
                }
                else
                {
                    if (use_multi_texture)
                    {
                        // Flushes the normal batch first so that earlier sprites are still drawn
                        // before this multi-texture sprite, which is drawn at once.
                        Ui.DrawBatch();
                        graphics.Draw(Ui.Multi_batch.Layers[0], rectangle.GetDrawRectangle(offset), color * opacity * this.opacity, multi_texture_offset, rectangle.global.zoom);
                        Ui.Multi_batch.Draw();
                        Ui.Multi_batch.Clear();
                    }
                    else
                    {
                        graphics.Draw(layer, rectangle.GetDrawRectangle(offset), color * opacity * this.opacity, rectangle.global.zoom);
                    }
                }
            }
            // Runs after the background sprite has been queued or drawn, so the base drawing
            // follows it in order.
            base.Draw(layer, opacity, offset);
        }
    }
}

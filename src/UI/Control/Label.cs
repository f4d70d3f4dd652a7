/*
 * Single-line text control. Its local size is set to the text measured at zoom 1 whenever the text
 * or font changes. Each draw swaps in a font's replacement once that font is not loaded, and
 * centres the text when an axis is stretched. OnTextChange fires after each accepted text change.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using STVisual.Utility;
using System.Runtime.CompilerServices;

namespace JALVOTRO.UI.Control
{
    public class Label:IControl
    {
        protected IFont font;

        protected string text;

        protected bool markup = true;

        public IFont Font
        {
            get { return font; }
            set
            {
                if (font == value) { return; }
                font = value;
                CalculateSize();
            }
        }

        public string Text
        {
            get { return text; }
            set
            {
                // Null is ignored, so the text is never null and measuring stays valid.
                if (text == value || value == null) { return; }
                text = value;
                CalculateSize();
                OnTextChange?.Invoke();
            }
        }

        public Vector2 GetSizeTextAbs { get { return font.MeasureString(text, 1, true, markup); } }
        public Vector2 GetSizeText { get { return font.MeasureString(text, Zoom_local, true, markup); } }

        public Label(IFont font):base(ContentRectangle.Zero)
        {
            this.font = font;
            text = "";
            Mouse_visible = false;
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);
            if(!Font.Loaded && Font.New != null)
            {
                Font = Font.New;
            }
            var drawrectangle = rectangle.GetDrawRectangle(offset);
            // The start point is truncated to whole pixels.
            Vector2 location = new Vector2((int)drawrectangle.x1, (int)drawrectangle.y1);

            var size = GetSizeTextAbs * Zoom;
            // Stretch centres the text in the computed rectangle. Example: a width of 200 and a
            // text width of 80 shift the start by 100 − 40 = 60.
            if (horizontal_alignment == HorizontalAlignment.Stretch)
            {
                location.X += rectangle.global.Size.X / 2 - size.X / 2;
            }

            if (vertical_alignment == VerticalAlignment.Stretch)
            {
                location.Y += rectangle.global.Size.Y / 2 - size.Y / 2;
            }

            font.DrawString(layer, text, location, color * opacity * this.opacity, rectangle.global.zoom, true, markup);
        }

        protected virtual void CalculateSize()
        {
            // The size is measured at zoom 1 because zoom is applied later from Zoom_local. The
            // Size_local setter clamps it and marks the size dirty.
            Size_local = GetSizeTextAbs;
        }

        public event System.Action OnTextChange;
    }
}

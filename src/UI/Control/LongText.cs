/*
 * Multi-line text control that wraps at desired_width through the font's limited measuring and
 * drawing. Its local size is the wrapped text measured at zoom 1, rounded to whole pixels when
 * snapping is on. Under Stretch, CalculateSize takes the wrap width from the parent's inner width.
 * UpdateSize and Draw recompute that width so it follows the parent. With split_letters, Draw
 * breaks lines itself at character positions instead of leaving wrapping to the font.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using STVisual;
using STVisual.Utility;
using System;

namespace JALVOTRO.UI.Control
{
    public class LongText:IControl
    {
        protected IFont font;

        protected string text;

        protected int desired_width;

        public bool split_letters;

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
                if (text == value) { return; }
                text = value;
                CalculateSize();
                OnTextChange?.Invoke();
            }
        }

        public int Desired_width
        {
            get { return desired_width; }
            set
            {
                if (desired_width == value) { return; }
                desired_width = value;
                CalculateSize();
            }
        }

        public Vector2 GetSizeTextAbs {
            get
            {
                var measurement = font.MeasureLimitedString(text, desired_width, 1, true, true);

                if (snaps_to_pixel)
                {
                    // Adding 0.5 before truncating rounds positive sizes to the nearest pixel, for
                    // example 12.6 to 13.
                    measurement.X = (int)(measurement.X + 0.5f);
                    measurement.Y = (int)(measurement.Y + 0.5f);
                }

                return measurement;
            }
        }
        public Vector2 GetSizeText
        {
            get 
            {
                var measurement = font.MeasureLimitedString(text, desired_width, Zoom_local, true, true);

                if (snaps_to_pixel)
                {
                    measurement.X = (int)(measurement.X + 0.5f);
                    measurement.Y = (int)(measurement.Y + 0.5f);
                }

                return measurement;
            }
        }

        public LongText(IFont font) : base(ContentRectangle.Zero)
        {
            this.font = font;
            text = "";
            Mouse_visible = false;
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);
            if (!Font.Loaded && Font.New != null)
            {
                Font = Font.New;
            }
            if (horizontal_alignment == HorizontalAlignment.Stretch)
            {
                CalculateSize();
            }
            var drawrectangle = rectangle.GetDrawRectangle(offset);

            Vector2 location = new Vector2((int)drawrectangle.x1, (int)drawrectangle.y1);


            // Characters are added to a line while the running width fits the control's width. At
            // the first one that does not fit, the characters since line_start are drawn and the
            // next line starts one sample line height lower. Drawing stops once a line would start
            // below the draw rectangle.
            if (split_letters)
            {
                char[] sample = new char[] { 'A' };
                var line_size = font.MeasureLimitedString(sample, desired_width, rectangle.global.zoom, true, true);

                float offset_x = 0;
                int line_start = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    var size = font.MeasureLimitedString(sample, desired_width, rectangle.global.zoom, true, true);

                    if (offset_x + size.X > Size.X)
                    {
                        font.DrawLimitedString(layer, text.AsSpan(line_start, i - line_start), location, color * opacity * this.opacity, desired_width, rectangle.global.zoom, true, true);
                        line_start = i;
                        location.Y += line_size.Y;
                        offset_x = 0;
                        if (location.Y > drawrectangle.y2) { return; }
                    }

                    offset_x += size.X;
                }
                // Draws whatever is left after the last break, or the whole text if no break
                // happened.
                font.DrawLimitedString(layer, text.AsSpan(line_start), location, color * opacity * this.opacity, desired_width, rectangle.global.zoom, true, true);
            }
            else
            {
                font.DrawLimitedString(layer, text, location, color * opacity * this.opacity, desired_width, rectangle.global.zoom, true, true);
            }
        }

        /// <summary>
        /// Recalculates the text size first, so a parent's new width reaches desired_width before
        /// the base layout runs.
        /// </summary>
        public override void UpdateSize(ContentRectangle? reference = null)
        {
            CalculateSize();
            base.UpdateSize(reference);
        }

        protected virtual void CalculateSize()
        {
            if (horizontal_alignment == HorizontalAlignment.Stretch && Parent != null)
            {
                // Parent's outer width minus margin and padding, converted back to unzoomed units
                // of this control and rounded. Example: a width of 420, margin and padding widths
                // of 20, and both zooms at 2 give (420 − 40) / 2 / 2 + 0.5 = 95.5, which truncates
                // to 95.
                desired_width =(int)((Parent.Size.X - Parent.Margin.Width - Parent.Padding.Width) / Parent.Zoom / Zoom_local + 0.5f);
            }
            Size_local = GetSizeTextAbs;
        }

        protected override void DoUpdateSize(ContentRectangle? reference = null)
        {
            base.DoUpdateSize(reference);
        }

        public event System.Action OnTextChange;
    }
}

/*
 * Keeps a control's layout twice. The local values are the unzoomed values set by the user. The
 * global values are the zoomed, aligned values that Calculate derives from the parent's global
 * size, padding and zoom. Global positions are relative to the parent's origin, and
 * GetDrawRectangle and GetScissors add the accumulated offset unless absolute_position is set.
 * Some helpers write back into local, divided by zoom, so a later Calculate reproduces the change.
 * Others touch only global, and their change lasts until the next Calculate.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;

namespace JALVOTRO.UI.Control
{
    public struct ContentRectangle
    {
        public ContentSize local;
        public ContentSize global;
        public HorizontalAlignment horizontal_alignment;
        public VerticalAlignment vertical_alignment;
        public bool absolute_zoom;
        public bool absolute_position;

        /// <summary>
        /// The hit area grows outward by the margin on every side. It spans from x minus the left
        /// margin to x plus width plus the right margin, and likewise vertically.
        /// </summary>
        public VectorRectangle CollisionRectangle => new(global.x - global.margin.left, global.y - global.margin.top, global.x + global.width + global.margin.right, global.y + global.height + global.margin.bottom);

        /// <summary>
        /// The clip area is the inner box: it starts past the left and top padding, shrinks by
        /// padding.Width and padding.Height, and is truncated to whole pixels.
        /// </summary>
        private Rectangle Scissors => new((int)(global.x + global.padding.left), (int)(global.y + global.padding.top), (int)(global.width - global.padding.Width), (int)(global.height - global.padding.Height));

        public static ContentRectangle Zero => new(0, 0, 0, 0, 1);

        /// <summary>
        /// Once Calculate runs, this preset fills the parent's inner area whatever zero size it was
        /// given here.
        /// </summary>
        public static ContentRectangle Stretched => new(0, 0, 0, 0, 1)
        {
            horizontal_alignment = HorizontalAlignment.Stretch,
            vertical_alignment = VerticalAlignment.Stretch
        };

        /// <summary>
        /// Starts Left/Top aligned, with relative zoom and position. Global is seeded from local
        /// through GetCalculated before any parent is known.
        /// </summary>
        public ContentRectangle(float x, float y, float width, float height, float zoom = 1)
        {
            local = new ContentSize
            {
                x = x,
                y = y,
                width = width,
                height = height,
                zoom = zoom
            };
            global = local.GetCalculated();
            absolute_zoom = false;
            absolute_position = false;
            horizontal_alignment = HorizontalAlignment.Left;
            vertical_alignment = VerticalAlignment.Top;
        }

        /// <summary>
        /// Sets the pixel width and back-computes local, so Calculate at the same zoom gives it
        /// again; for example, 120 at zoom 1.5 stores a local width of 80. A new_zoom of 0 or below
        /// keeps the current zoom, and with no positive zoom both widths become 0 instead of
        /// dividing.
        /// </summary>
        public void OverrideWidth(float value, float new_zoom = 0)
        {
            if (new_zoom > 0)
            {
                global.zoom = new_zoom;
            }
            if (global.zoom > 0)
            {
                local.width = value / global.zoom;
                global.width = value;
            }
            else
            {
                local.width = 0;
                global.width = 0;
            }
        }

        /// <summary>
        /// Height counterpart of OverrideWidth. When the zoom is not positive, local height becomes
        /// 0 while global height still takes value.
        /// </summary>
        public void OverrideHeight(float value, float new_zoom = 0)
        {
            if (new_zoom > 0)
            {
                global.zoom = new_zoom;
            }
            if (global.zoom > 0)
            {
                local.height = value / global.zoom;
                global.height = value;
            }
            else
            {
                local.height = 0;
                global.height = value;
            }
        }

        /// <summary>
        /// Zoom is settled first because margin, padding, size and position are all scaled by it.
        /// </summary>
        public void Calculate(ContentRectangle parent)
        {
            if (absolute_zoom)
            {
                global.zoom = local.zoom;
            }
            else
            {
                // Relative zoom compounds down the tree, so a local zoom of 2 under a parent at
                // 1.5 yields 3.
                global.zoom = local.zoom * parent.global.zoom;
            }
            global.margin = local.margin * global.zoom;
            global.padding = local.padding * global.zoom;
            CalculateHorizontal(parent);
            CalculateVertical(parent);
            // Absolute position replaces x and y with the raw local values, unscaled and
            // unaligned, while the size from alignment is kept.
            if (absolute_position)
            {
                global.x = local.x;
                global.y = local.y;
            }
        }

        public void SnapToPixel()
        {
            global.SnapToPixel();
        }

        public void Offset(ContentRectangle rectangle)
        {
            local.Offset(rectangle.local);
            global.Offset(rectangle.global);
        }

        /// <summary>
        /// Offsets are in pixels, and local moves by the pixel amount divided by zoom, so 30 pixels
        /// at zoom 2 moves local by 15.
        /// </summary>
        public void Offset(float x, float y)
        {
            local.Offset(x / global.zoom, y / global.zoom);
            global.Offset(x, y);
        }

        /// <summary>
        /// Places this rectangle relative to another's global position and sets its pixel size.
        /// Only global changes, so the next Calculate replaces it.
        /// </summary>
        internal void OverrideSize(ContentRectangle reference, float offset_x, float offset_y, float new_width, float new_height)
        {
            global.x = reference.global.x + offset_x;
            global.y = reference.global.y + offset_y;
            global.width = new_width;
            global.height = new_height;
        }

        /// <summary>
        /// These four edit global only: Top and Left move the origin by amount, while Right and
        /// Bottom reduce width and height.
        /// </summary>
        internal void OffsetTop(float amount)
        {
            global.y += amount;
        }

        internal void OffsetLeft(float amount)
        {
            global.x += amount;
        }

        internal void OffsetRight(float amount)
        {
            global.width -= amount;
        }

        internal void OffsetBottom(float amount)
        {
            global.height -= amount;
        }

        /// <summary>
        /// Example for Left: local x 10, zoom 2, parent left padding 4 and global left margin 6
        /// give x = 20 + 4 + 6 = 30. Center ignores margin and padding: local x 0, parent width 200
        /// and width 50 give 75.
        /// </summary>
        private void CalculateHorizontal(ContentRectangle parent)
        {
            global.width = local.width * global.zoom;
            switch (horizontal_alignment)
            {
                case HorizontalAlignment.Left:
                    global.x = (local.x * global.zoom) + parent.global.padding.left + global.margin.left;
                    break;
                case HorizontalAlignment.Center:
                    global.x = (local.x * global.zoom) + (parent.global.width / 2f) - (global.width / 2f);
                    break;
                case HorizontalAlignment.Right:
                    global.x = (local.x * global.zoom) + parent.global.width - global.width - global.margin.right - parent.global.padding.right;
                    break;
                // Stretch fills the parent's width minus its own margins and the parent's padding,
                // then writes the result back into local so local stays in step with the zoomed
                // values.
                case HorizontalAlignment.Stretch:
                    global.x = global.margin.left + parent.global.padding.left;
                    global.width = parent.global.width - global.margin.Width - parent.global.padding.Width;
                    local.x = global.x / global.zoom;
                    local.width = global.width / global.zoom;
                    break;
            }
        }

        /// <summary>
        /// Vertical mirror of CalculateHorizontal: Top, Center, Bottom and Stretch follow the same
        /// formulas on y and height.
        /// </summary>
        private void CalculateVertical(ContentRectangle parent)
        {
            global.height = local.height * global.zoom;
            switch (vertical_alignment)
            {
                case VerticalAlignment.Top:
                    global.y = (local.y * global.zoom) + parent.global.padding.top + global.margin.top;
                    break;
                case VerticalAlignment.Center:
                    global.y = (local.y * global.zoom) + (parent.global.height / 2f) - (global.height / 2f);
                    break;
                case VerticalAlignment.Bottom:
                    global.y = (local.y * global.zoom) + parent.global.height - global.height - global.margin.bottom - parent.global.padding.bottom;
                    break;
                case VerticalAlignment.Stretch:
                    global.y = global.margin.top + parent.global.padding.top;
                    global.height = parent.global.height - global.margin.Height - parent.global.padding.Height;
                    local.y = global.y / global.zoom;
                    local.height = global.height / global.zoom;
                    break;
            }
        }

        /// <summary>
        /// Copies local into global unchanged, with no zoom or alignment applied.
        /// </summary>
        public void ApplyLocal()
        {
            global = local;
        }

        /// <summary>
        /// Absolute rectangles already sit in screen space, so the parent offset is added only to
        /// relative ones; GetDrawRectangle follows the same rule.
        /// </summary>
        public Rectangle GetScissors(Vector2 offset)
        {
            Rectangle scissors = Scissors;
            if (!absolute_position)
            {
                scissors.Offset(offset);
            }
            return scissors;
        }

        public VectorRectangle GetDrawRectangle(Vector2 offset)
        {
            if (absolute_position)
            {
                return new VectorRectangle(global.x, global.y, global.x + global.width, global.y + global.height);
            }
            offset.X += global.x;
            offset.Y += global.y;
            return new VectorRectangle(offset.X, offset.Y, offset.X + global.width, offset.Y + global.height);
        }

        /// <summary>
        /// Only local is blended toward rect, and global follows at the next Calculate.
        /// </summary>
        public void Interpolate(ContentRectangle rect, float percent)
        {
            local.Interpolate(rect.local, percent);
        }
    }
}

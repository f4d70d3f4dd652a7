/*
 * Turns up to three optional parts (a start button, a draggable slider and an end button) into one
 * scroll strip, laid out in a Grid of three cells along its axis. Scrolling state lives in two
 * shared Vector2Link objects, offset and max offset. The constructor builds and fills the Grid.
 * Connect must then run once with the links. Holding start or end nudges the offset by
 * sensitivity, dragging the slider maps mouse travel to offset, and any change to either link
 * moves the slider. ScrollAutoSize and AutoHide resize the slider and strip later. Dispose unhooks
 * the slider listeners and closes the Grid.
 */
using System;
using Microsoft.Xna.Framework;
using JALVOTRO.Utility;

namespace JALVOTRO.UI.Control
{
    public class ScrollControl : IDisposable
    {
        public enum Direction
        {
            Vertical,
            Horizontal
        }

        /// <summary>
        /// Axis of the strip; it picks which offset component is changed and whether parts go into
        /// rows or columns.
        /// </summary>
        public readonly Direction direction;

        private readonly IControl start;
        private readonly IControl end;
        private readonly IControl slider;
        /// <summary>
        /// Offset change per OnMouseHold event. Start adds it and end subtracts it.
        /// </summary>
        private readonly float sensitivity;
        /// <summary>
        /// Offset captured when a slider press or release happens, or after a button scroll; slider
        /// drags are measured from it, not from the offset of the previous frame.
        /// </summary>
        private Vector2 last_scroll_offset;
        /// <summary>
        /// Null until Connect runs, and Connect uses a non-null value to detect a second call;
        /// Dispose sets it back to null.
        /// </summary>
        private Vector2Link offset;
        private Vector2Link max_offset;

        /// <summary>
        /// Container holding the parts; ScrollPanel moves it into a cell of its own grid.
        /// </summary>
        internal Grid Grid { get; private set; }

        /// <summary>
        /// Any of the three parts may be null. The Grid is built right away, but nothing scrolls
        /// until Connect.
        /// </summary>
        public ScrollControl(Direction direction, IControl start, IControl end, IControl slider, float sensitivity)
        {
            this.direction = direction;

            this.start = start;
            this.end = end;
            this.slider = slider;
            this.sensitivity = sensitivity;

            GetGrid();
            TransferControls();
        }

        /// <summary>
        /// Builds the strip's Grid, or only resizes it when it already exists (AutoHide calls this
        /// again). Its size is the largest part on each axis, so 20x10 and 5x30 give 20x30; the strip
        /// is stretched along its axis anyway, so only the size across it counts.
        /// </summary>
        private void GetGrid()
        {
            // Starts from zero, so a strip with no parts gets a 0x0 Grid.
            Vector2 size = default;

            if (start != null)
                size = GetMax(size, start.Size_local);

            if (slider != null)
                size = GetMax(size, slider.Size_local);

            if (end != null)
                size = GetMax(size, end.Size_local);

            // A repeat call changes only the size; the tracks and the parts already in them are
            // kept.
            if (Grid != null)
            {
                Grid.Size_local = size;
                return;
            }

            // One track set to Auto plus two added tracks gives three: start sized to content,
            // slider taking all remaining weight, end sized to content.
            Grid = new Grid(new ContentRectangle(0, 0, size.X, size.Y), 1, 1);

            if (direction == Direction.Vertical)
            {
                Grid.vertical_alignment = VerticalAlignment.Stretch;

                Grid.SetRow(SizeType.Auto);
                Grid.AddRow(SizeType.Weight, 1);
                Grid.AddRow(SizeType.Auto, 1);
                return;
            }

            Grid.horizontal_alignment = HorizontalAlignment.Stretch;

            Grid.SetColumn(SizeType.Auto);
            Grid.AddColumn(SizeType.Weight, 1);
            Grid.AddColumn(SizeType.Auto, 1);
        }

        private void TransferControls()
        {
            // Cells are given as (column, row), so vertical parts fill rows 0 to 2 of column 0 and
            // horizontal parts fill columns 0 to 2 of row 0, matching the tracks from GetGrid.
            if (direction == Direction.Vertical)
            {
                if (start != null)
                    Grid.Transfer(start, 0, 0);

                if (slider != null)
                    Grid.Transfer(slider, 0, 1);

                if (end != null)
                    Grid.Transfer(end, 0, 2);

                return;
            }

            if (start != null)
                Grid.Transfer(start, 0, 0);

            if (slider != null)
                Grid.Transfer(slider, 1, 0);

            if (end != null)
                Grid.Transfer(end, 2, 0);
        }

        internal void Connect(Vector2Link offset, Vector2Link max_offset)
        {
            // Each part's handlers are added with +=, so a second connection is refused rather
            // than doubling every scroll.
            if (this.offset != null)
                throw new Exception("Scroll control is already connected.");

            this.offset = offset;
            this.max_offset = max_offset;

            if (direction == Direction.Vertical)
            {
                // Each hold event moves the offset once, so holding keeps scrolling. Example with
                // sensitivity 5 and offset y -20: holding start gives -15, then -10; ScrollPanel's
                // Check stops it at 0.
                if (start != null)
                    start.OnMouseHold += () => Scroll(new Vector2(0, sensitivity));

                if (end != null)
                    end.OnMouseHold += () => Scroll(new Vector2(0, -sensitivity));
            }
            else
            {
                if (start != null)
                    start.OnMouseHold += () => Scroll(new Vector2(sensitivity, 0));

                if (end != null)
                    end.OnMouseHold += () => Scroll(new Vector2(-sensitivity, 0));
            }

            if (slider != null)
            {
                // The slider follows every change to either link, whether it comes from buttons,
                // dragging, panning or a new max.
                offset.OnSet += UpdateSliderLocation;
                max_offset.OnSet += UpdateSliderLocation;

                SetUpSliderScroll();
            }
        }

        public void Dispose()
        {
            // After this, offset is cleared so the links can be handed to Connect again.
            Grid.CloseWithAnimation(true);

            if (slider != null)
            {
                offset.OnSet -= UpdateSliderLocation;
                max_offset.OnSet -= UpdateSliderLocation;
            }

            offset = null;
        }

        /// <summary>
        /// Slider length is the free track divided by the slider's zoom, minus max offset times
        /// factor, and never below min. Example: vertical Grid 200, start and end 20 each at zoom
        /// 1, slider zoom 1, max 100, factor 0.5, min 10 gives 160 - 50 = 110; with max 400 the
        /// result -40 becomes 10.
        /// </summary>
        public void ScrollAutoSize(float min, float factor)
        {
            if (slider == null)
                return;

            if (direction == Direction.Vertical)
            {
                float new_height = Grid.Size_local.Y;

                if (start != null)
                    new_height -= start.Size_local.Y * start.Zoom_local;

                if (end != null)
                    new_height -= end.Size_local.Y * end.Zoom_local;

                new_height = new_height / slider.Zoom_local - max_offset.Vector.Y * factor;
                new_height = new_height < min ? min : new_height;

                slider.Size_local = new(slider.Size_local.X, new_height);
            }
            else
            {
                float new_width = Grid.Size_local.X;

                if (start != null)
                    new_width -= start.Size_local.X * start.Zoom_local;

                if (end != null)
                    new_width -= end.Size_local.X * end.Zoom_local;

                new_width = new_width / slider.Zoom_local - max_offset.Vector.X * factor;
                new_width = new_width < min ? min : new_width;

                slider.Size_local = new(new_width, slider.Size_local.Y);
            }

            UpdateSliderLocation();
        }

        /// <summary>
        /// Collapses the strip to 0x0 while the slider has no length on the axis, and otherwise
        /// restores the size computed by GetGrid.
        /// </summary>
        public void AutoHide()
        {
            if (direction == Direction.Vertical)
            {
                if (slider.Size_local.Y == 0)
                {
                    Grid.Size_local = new(0, 0);
                    return;
                }

                GetGrid();
                return;
            }

            if (slider.Size_local.X == 0)
            {
                Grid.Size_local = Vector2.Zero;
                return;
            }

            GetGrid();
        }

        private void SetUpSliderScroll()
        {
            // Both press and release take a snapshot, so each drag starts from the offset as it
            // stands at that moment.
            slider.OnMousePress += () => last_scroll_offset = offset.Vector;
            slider.OnMouseRelease += () => last_scroll_offset = offset.Vector;

            if (direction == Direction.Vertical)
            {
                slider.OnMouseHold += () =>
                {
                    // Offset units per screen pixel. Example: max 300, free track 150, zoom 1
                    // gives 2. Dragging 10 px down makes pressed minus current equal to -10, so
                    // the offset becomes last - 20, and UpdateSliderLocation moves the slider 10
                    // down, keeping it under the pointer.
                    float pixels_to_offset = max_offset.Vector.Y / GetScrollSize().Y / slider.Zoom;

                    offset.Vector = new(last_scroll_offset.X, last_scroll_offset.Y + (slider.Ui.Mouse.Pressed_position.Y - slider.Ui.Mouse.Position.Y) * pixels_to_offset);
                };
            }
            else
            {
                slider.OnMouseHold += () =>
                {
                    float pixels_to_offset = max_offset.Vector.X / GetScrollSize().X / slider.Zoom;

                    offset.Vector = new(last_scroll_offset.X + (slider.Ui.Mouse.Pressed_position.X - slider.Ui.Mouse.Position.X) * pixels_to_offset, last_scroll_offset.Y);
                };
            }
        }

        private void Scroll(Vector2 amount)
        {
            offset.Vector += amount;
            // Keeps a later slider drag from jumping back to the position before this button
            // scroll.
            last_scroll_offset = offset.Vector;
        }

        /// <summary>
        /// Offsets lie in [-max, 0], so -offset/max is in 0..1 and scales the bar across the free
        /// track. When max is 0 the bar stays at the start.
        /// </summary>
        private void UpdateSliderLocation()
        {
            if (direction == Direction.Vertical)
            {
                slider.Location_local = new(0, max_offset.Vector.Y == 0 ? 0 : GetScrollSize().Y * (-offset.Vector.Y / max_offset.Vector.Y));
                return;
            }

            slider.Location_local = new(max_offset.Vector.X == 0 ? 0 : GetScrollSize().X * (-offset.Vector.X / max_offset.Vector.X), 0);
        }

        /// <summary>
        /// Per-component maximum; a is a struct copy, so the caller's value is left as it was.
        /// </summary>
        private static Vector2 GetMax(Vector2 a, Vector2 b)
        {
            a.X = a.X > b.X ? a.X : b.X;
            a.Y = a.Y > b.Y ? a.Y : b.Y;

            return a;
        }

        /// <summary>
        /// Free track length: strip minus all three parts. Both axes are subtracted, but callers
        /// read only the one along the strip. Example: 200 - 20 - 50 - 20 = 110.
        /// </summary>
        private Vector2 GetScrollSize()
        {
            Vector2 size = Grid.Size_local;

            if (start != null)
                size -= start.Size_local;

            size -= slider.Size_local;

            if (end != null)
                size -= end.Size_local;

            return size;
        }
    }
}

/*
 * Lays children one after another down, up, right or left. Each child's position comes from the
 * sizes of those before it rather than being stored. A size update first sets the stack's length
 * along its axis from padding plus the children's zoomed lengths, then sizes each child with its
 * alignment briefly forced to the starting edge. Drawing, hit testing and GetOffset walk the same
 * running offset. With Optimized set, every child is taken to be the size of the first, so the
 * first visible or hit child comes from a division instead of a walk. Children can't update their
 * own size while they are in the stack.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using STVisual.Utility;
using Sweet_Transit.Helper;

namespace JALVOTRO.UI.Control
{
    public class Stack : ControlCollection
    {
        public enum Direction { TopDown, DownTop, LeftRight, RightLeft }

        /// <summary>
        /// Changing it raises OnContentDirectionChange and marks the size dirty for relayout.
        /// </summary>
        public Direction Content_direction { get => direction; set {
                if (direction == value)
                    return;

                direction = value;
                OnContentDirectionChange?.Invoke();

                dirty_size = true;
                }
        }

        private Direction direction;
        /// <summary>
        /// Set when all children share items[0]'s size; culling, hit tests and stack length then
        /// use index arithmetic.
        /// </summary>
        public bool Optimized;

        public event Action OnContentDirectionChange;

        public Stack(ContentRectangle rectangle) : base(rectangle)
        {
            // The stack sizes its children itself in UpdateSizeVertical and UpdateHorizontal.
            update_children_size = false;
        }

        public override void Transfer(IControl item)
        {
            base.Transfer(item);

            dirty_size = true;
            // The new child, Last, can't size itself; the stack unlocks it briefly during its own
            // layout.
            Last.can_update_size = false;
        }

        public override bool Remove(IControl control)
        {
            if (!base.Remove(control))
                return false;

            dirty_size = true;
            // Runs only after a successful removal, handing size updates back to the control.
            control.can_update_size = true;

            return true;
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            if (Count == 0)
                return;

            // An absolute stack draws from its own global location, ignoring the offset it was
            // given.
            if (rectangle.absolute_position)
                offset = rectangle.@global.Location;

            if (draw_only_on_parent)
            {
                // Draws only children that meet the parent's draw rectangle.
                DrawCulled(layer, opacity, offset, Parent.GetRectangle().GetDrawRectangle(offset - Parent.GetRectangle().@global.Location));
                return;
            }

            if (!rectangle.absolute_position)
                offset += rectangle.@global.Location;

            for (int i = 0; i < Count; i++)
            {
                // Each child draws at the running offset, which then moves by that child's size,
                // backward for DownTop and RightLeft.
                items[i].Draw(layer, this.opacity * opacity, offset);

                switch (direction)
                {
                    case Direction.DownTop:
                        offset.Y -= items[i].Size.Y;
                        break;
                    case Direction.TopDown:
                        offset.Y += items[i].Size.Y;
                        break;
                    case Direction.RightLeft:
                        offset.X -= items[i].Size.X;
                        break;
                    case Direction.LeftRight:
                        offset.X += items[i].Size.X;
                        break;
                }
            }
        }

        private void DrawCulled(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset, VectorRectangle cull)
        {
            // An absolute stack's offset already holds its location.
            if (!rectangle.absolute_position)
                offset += rectangle.@global.Location;
            // Kept so a negative first index can fall back to the stack's start.
            Vector2 start = offset;

            int first = 0;
            bool drawn = false;

            if (Optimized)
            {
                switch (direction)
                {
                    // Skips children that lie wholly before the cull area. Example with 30-tall
                    // children and the cull top 100 below the stack origin: first = (int)(100 /
                    // 30) = 3, and the offset moves 90.
                    case Direction.TopDown:
                        float y = items[0].Size.Y;

                        first = (int)((cull.y1 - offset.Y) / y);
                        offset.Y += y * first;
                        break;

                    case Direction.DownTop:
                        float y2 = items[0].Size.Y;

                        // Counts from the stack's inner bottom edge up to the cull bottom. Example
                        // with stack at 0, height 300, no bottom padding, cull y2 250 and size 30:
                        // (300 - 250) / 30 = 1.
                        first = (int)((offset.Y + rectangle.@global.Size.Y - rectangle.@global.padding.bottom - cull.y2) / y2);
                        offset.Y -= y2 * first;

                        break;

                    case Direction.LeftRight:
                        float x = items[0].Size.X;

                        first = (int)((cull.x1 - offset.X) / x);
                        offset.X += x * first;
                        break;

                    case Direction.RightLeft:
                        float x2 = items[0].Size.X;

                        first = (int)((offset.X + rectangle.@global.Size.X - rectangle.@global.padding.right - cull.x2) / x2);
                        offset.X -= x2 * first;
                        break;
                }
            }

            // A negative first means the cull area begins before the stack, so drawing starts at
            // the first child.
            if (first < 0)
            {
                first = 0;
                offset = start;
            }

            // Once a visible child is followed by one outside the cull area, the loop stops, since
            // the rest lie further along the axis.
            for (int i = first; i < Count; i++)
            {
                if (items[i].GetRectangle().GetDrawRectangle(offset).Intersects(cull))
                {
                    drawn = true;
                    items[i].Draw(layer, this.opacity * opacity, offset);
                }
                else if (drawn)
                    break;

                switch (direction)
                {
                    case Direction.DownTop:
                        offset.Y -= items[i].Size.Y;
                        break;
                    case Direction.TopDown:
                        offset.Y += items[i].Size.Y;
                        break;
                    case Direction.RightLeft:
                        offset.X -= items[i].Size.X;
                        break;
                    case Direction.LeftRight:
                        offset.X += items[i].Size.X;
                        break;
                }
            }

        }

        /// <summary>
        /// Returns the deepest child that was hit. Otherwise it returns the stack itself unless
        /// mouse_pass is set, and null when the point is outside or the stack is mouse-invisible.
        /// </summary>
        internal override IControl GetCollision(Vector2 location, Vector2 global)
        {
            if (rectangle.absolute_position)
                location = global;

            if (!Mouse_visible || !rectangle.CollisionRectangle.Intersects(location))
                return null;

            location -= rectangle.@global.Location;
            IControl item = null;

            if (Optimized && Count > 0)
            {
                int index = -1;

                switch (direction)
                {
                    case Direction.TopDown:
                        {
                            // Example with size 30 and location.Y 95: index 3, and the location
                            // becomes 5 inside that child.
                            var h = items[0].Size.Y;
                            index = (int)(location.Y / h);
                            location.Y -= h * index;
                        }
                        break;
                    case Direction.DownTop:
                        {
                            var h = items[0].Size.Y;
                            // Measured from the inner bottom edge, and the location moves back by
                            // whole children, mirroring the upward placement in Draw.
                            index = (int)((rectangle.@global.Size.Y - rectangle.@global.padding.bottom - location.Y) / h);
                            location.Y += h * index;
                        }
                        break;
                    case Direction.LeftRight:
                        {
                            var w = items[0].Size.X;
                            index = (int)(location.X / w);
                            location.X -= w * index;
                        }
                        break;
                    case Direction.RightLeft:
                        {
                            var w = items[0].Size.X;
                            index = (int)((rectangle.@global.Size.X - rectangle.@global.padding.right - location.X) / w);
                            location.X += w * index;
                        }
                        break;
                }

                // An index outside the children, such as one from a point in padding, yields no
                // child hit.
                if (index >= 0 && index < Count)
                    item = items[index].GetCollision(location, global);
            }
            else
            {
                for (int i = 0; i < Count; i++)
                {
                    // Every child is tested, so when children overlap, a later hit replaces an
                    // earlier one.
                    IControl control = items[i].GetCollision(location, global);

                    if (control != null)
                        item = control;

                    // Shifts the location into the next child's frame by the size of the current
                    // one.
                    switch (direction)
                    {
                        case Direction.TopDown:
                            location.Y -= items[i].Size.Y;
                            break;
                        case Direction.DownTop:
                            location.Y += items[i].Size.Y;
                            break;
                        case Direction.RightLeft:
                            location.X += items[i].Size.X;
                            break;
                        case Direction.LeftRight:
                            location.X -= items[i].Size.X;
                            break;
                    }

                }
            }

            if (item != null)
                return item;

            if (!mouse_pass)
                return this;

            return null;
        }

        /// <summary>
        /// Sum of the sizes of the children before control; heights 20 and 30 give (0,50) for the
        /// third child when TopDown. A control not in the stack gets the sum of all children.
        /// </summary>
        internal Vector2 GetOffset(IControl control)
        {
            Vector2 location = Vector2.Zero;

            for (int i = 0; i < Count; i++)
            {
                if (items[i] == control)
                    break;

                switch (direction)
                {
                    case Direction.TopDown:
                        location.Y += items[i].Size.Y;
                        break;
                    case Direction.DownTop:
                        location.Y -= items[i].Size.Y;
                        break;
                    case Direction.RightLeft:
                        location.X -= items[i].Size.X;
                        break;
                    case Direction.LeftRight:
                        location.X += items[i].Size.X;
                        break;
                }
            }

            return location;
        }

        protected override void DoUpdateSize(ContentRectangle? reference = null)
        {
            // The stack's own length is set first so the base sizing sees it, and the children are
            // laid out after it.
            GetStackSize();

            base.DoUpdateSize(reference);

            UpdateSizeChildren();
        }

        private void GetStackSize()
        {
            // The parent's zoom, or else the UI's, makes the total global; each child adds its
            // total local size times its zoom, the stack's zoom and this factor.
            float partialZoom = 1;

            if (Parent != null)
                partialZoom = Parent.Zoom;
            else if (Ui != null)
                partialZoom = Ui.Zoom;

            switch (direction)
            {
                case Direction.TopDown:
                case Direction.DownTop:

                    // Example with padding 10 and children 20 and 30 tall, all zooms 1: 10 + 50 =
                    // 60.
                    float totalY = rectangle.@global.padding.Height;

                    if (Optimized && Count > 0)
                    {
                        // Count times the first child's length, as Optimized assumes equal sizes.
                        totalY += items[0].Size_local_total.Y * items[0].Zoom_local * Zoom_local * partialZoom * Count;
                    }

                    else for (int i = 0; i < Count; i++)
                        totalY += items[i].Size_local_total.Y * items[i].Zoom_local * Zoom_local * partialZoom;


                    rectangle.OverrideHeight(totalY, rectangle.local.zoom * partialZoom);
                    break;

                case Direction.LeftRight:
                case Direction.RightLeft:
                    float totalX = rectangle.@global.padding.Width;

                    if (Optimized && Count > 0)
                    {
                        totalX += items[0].Size_local_total.X * items[0].Zoom_local * Zoom_local * partialZoom * Count;
                    }
                    else for (int i = 0; i < Count; i++)
                            totalX += items[i].Size_local_total.X * items[i].Zoom_local * Zoom_local * partialZoom;

                    rectangle.OverrideWidth(totalX, rectangle.local.zoom * partialZoom);
                    break;
            }

        }

        private void UpdateSizeChildren()
        {
            switch (direction)
            {
                case Direction.TopDown:
                case Direction.DownTop:
                    UpdateSizeVertical();
                    break;
                case Direction.LeftRight:
                case Direction.RightLeft:
                    UpdateHorizontal();
                    break;
            }
        }

        private void UpdateSizeVertical()
        {
            // The stack's rectangle is saved here and written back afterward, undoing any change
            // the children's updates make to it.
            ContentRectangle rectangle = this.rectangle;

            for (int i = 0; i < Count; i++)
            {
                var alignment = items[i].vertical_alignment;

                if (Content_direction == Direction.TopDown)
                    items[i].vertical_alignment = VerticalAlignment.Top;
                else
                    items[i].vertical_alignment = VerticalAlignment.Bottom;

                // The child is unlocked only for this call. Its alignment is then restored and its
                // dirty flag cleared, so it isn't resized on its own later.
                items[i].can_update_size = true;
                items[i].UpdateSize();
                items[i].can_update_size = false;

                items[i].vertical_alignment = alignment;
                items[i].dirty_size = false;
            }

            this.rectangle = rectangle;
        }

        private void UpdateHorizontal()
        {
            ContentRectangle rectangle = this.rectangle;

            for (int i = 0; i < Count; i++)
            {
                var alignment = items[i].horizontal_alignment;

                // Forced to left or right so every child sizes from the stack's starting edge.
                if (Content_direction == Direction.LeftRight)
                    items[i].horizontal_alignment = HorizontalAlignment.Left;
                else
                    items[i].horizontal_alignment = HorizontalAlignment.Right;

                items[i].can_update_size = true;
                items[i].UpdateSize();
                items[i].can_update_size = false;

                items[i].horizontal_alignment = alignment;
                items[i].dirty_size = false;
            }

            this.rectangle = rectangle;
        }

        /// <summary>
        /// Layout places each child at the running sum from GetOffset.
        /// </summary>
        protected override Vector2 GetPositionOffset(IControl item)
        {
            return GetOffset(item);
        }
    }
}

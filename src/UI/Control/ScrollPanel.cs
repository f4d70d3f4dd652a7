/*
 * A scrollable viewport. One content control sits in the top-left cell of an inner 2x2 grid, a
 * vertical scroll strip goes in the right column, a horizontal one goes in the bottom row, and the
 * content cell takes the rest of the space. Scrolling is the offset link: every set is clamped per
 * axis to [-max_offset, 0] and becomes the content's local location. AddScrollControls connects
 * each strip to the same two links, so buttons, slider drags, panning and the Offset property all
 * move one shared value. Drawing the grid can be clipped to the panel with a scissor rectangle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using STVisual.Utility;

namespace JALVOTRO.UI.Control
{
    public class ScrollPanel : IControl
    {
        #region Fields

        /// <summary>
        /// Inner layout holding the content and strips; the panel forwards attach, detach, update,
        /// size, draw and hit tests to it.
        /// </summary>
        private Grid grid;
        private Vector2Link max_offset;
        private Vector2Link offset;
        private ScrollControl horizontal_control;
        private ScrollControl vertical_control;

        /// <summary>
        /// Current scrolled control, or null.
        /// </summary>
        protected IControl content;
        protected bool use_scissors;

        #endregion Fields

        #region Properties

        /// <summary>
        /// A redraw is requested only when the value actually changes.
        /// </summary>
        public bool Use_scissors { 
            get => use_scissors;
            set {
                if (use_scissors == value)
                    return;

                use_scissors = value;

                MakeDirtyDraw();
            }
        }

        public Vector2 Offset { get => offset.Vector; set => offset.Vector = value; }

        public Vector2 Max_offset { get => max_offset.Vector; set => max_offset.Vector = value; }
        #endregion Properties

        #region Events

        public ControlEvent OnContentSet;
        public ControlEvent OnContentUnset;

        #endregion Events

        #region Public Methods

        public ScrollPanel(ContentRectangle rectangle) : base(rectangle)
        {
            grid = new(ContentRectangle.Zero, 2, 2);
            grid.horizontal_alignment = HorizontalAlignment.Stretch;
            grid.vertical_alignment = VerticalAlignment.Stretch;
            // With mouse_pass, empty grid space reports no hit, so GetCollision falls back to the
            // panel itself.
            grid.mouse_pass = true;

            // Column 0 and row 0 take weight 1, so the content cell gets everything left after the
            // auto-sized strip column and row.
            grid.SetColumn(0, SizeType.Weight, 1);
            grid.SetColumn(1, SizeType.Auto, 1);
            grid.SetRow(0, SizeType.Weight, 1);
            grid.SetRow(1, SizeType.Auto, 1);

            grid.Parent = this;

            grid.AttachUI(Ui);
            use_scissors = true;

            max_offset = new();
            offset = new();

            // Content follows offset directly: an offset of (0,-120) puts the content 120 units
            // above the top of its cell.
            offset.OnSet += () =>
            {
                if (content != null)
                    content.Location_local = offset.Vector;
            };

            // Example with max (0,300): (15,-450) becomes (0,-300). The upper bound 0 stops
            // content from moving past the start of its cell.
            offset.Check += (vector) =>
            {
                vector.X = MathHelper.Clamp(vector.X, -Max_offset.X, 0);
                vector.Y = MathHelper.Clamp(vector.Y, -Max_offset.Y, 0);

                return vector;
            };

            // When max shrinks, offset is raised to the new lower bound. For example, -250 with a
            // new max of 100 becomes -100, and values already in range are set again unchanged.
            max_offset.OnSet += () =>

            offset.Vector = new(
                offset.Vector.X < -max_offset.Vector.X ? -max_offset.Vector.X : offset.Vector.X,
                offset.Vector.Y < -max_offset.Vector.Y ? -max_offset.Vector.Y : offset.Vector.Y
                );
        }

        /// <summary>
        /// Any previous content is removed first through RemoveItem, which raises OnContentUnset,
        /// and then OnContentSet fires for the new control.
        /// </summary>
        public virtual void TransferContent(IControl control)
        {
            if (content != null)
                RemoveItem(content);

            grid.Transfer(control, 0, 0);
            content = control;

            OnContentSet.Invoke();
        }

        protected virtual void AddHorizontalScrollControls(ScrollControl control)
        {
            // An existing strip is disposed, which closes its Grid and unhooks its slider, before
            // the new one takes column 0, row 1, under the content.
            if (horizontal_control != null)
                horizontal_control.Dispose();

            horizontal_control = control;

            grid.Transfer(control.Grid, 0, 1);
        }

        protected virtual void AddVerticalScrollControls(ScrollControl control)
        {
            // The new strip takes column 1, row 0, right of the content.
            if (vertical_control != null)
                vertical_control.Dispose();

            vertical_control = control;

            grid.Transfer(control.Grid, 1, 0);
        }

        public void AddScrollControls(ScrollControl control)
        {
            if (control.direction == ScrollControl.Direction.Vertical)
                AddVerticalScrollControls(control);
            else
                AddHorizontalScrollControls(control);

            // Placed before connecting. A ScrollControl can be connected only once, so it can
            // serve one panel.
            control.Connect(offset, max_offset);

        }

        /// <summary>
        /// Only detaches the content; it isn't closed.
        /// </summary>
        public virtual void RemoveContent()
        {
            if (content == null)
                return;

            RemoveItem(content);
        }

        public override void CloseWithAnimation(bool close_if_no_animation)
        {
            base.CloseWithAnimation(close_if_no_animation);

            // Content is closed along with the panel: with animation if it has one, and
            // Close(true) keeps its parent link.
            content?.CloseWithAnimation(false);
        }

        public override void Close(bool keep_parent = false)
        {
            base.Close(keep_parent);
            content?.Close(true);
        }

        /// <summary>
        /// Resizes the sliders of whichever strips exist, with the same min and factor for both.
        /// </summary>
        public void GetScrollSize(float min, float factor)
        {
            horizontal_control?.ScrollAutoSize(min, factor);
            vertical_control?.ScrollAutoSize(min, factor);
        }

        /// <summary>
        /// Dragging the panel sets offset to the value at press plus mouse travel divided by
        /// content zoom, so the content follows the pointer. For example, 40 px left at zoom 2
        /// gives last.X - 20, then Check clamps it. Content must be set while dragging.
        /// </summary>
        public void SetUpPaning()
        {
            Vector2 _last_offset = Vector2.Zero;

            OnMousePress += () => _last_offset = Offset;
            OnMouseHold += () => { Offset = _last_offset + (Ui.Mouse.Position.ToVector2() - Ui.Mouse.Pressed_position.ToVector2()) / content.Zoom; };
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);

            if (use_scissors)
            {
                // The pending batch is flushed before narrowing the scissor rectangle and again
                // before restoring it, so only the grid's draws are clipped to the panel.
                Ui.DrawBatch();

                Rectangle original = Ui.Device.ScissorRectangle;
                Ui.Device.ScissorRectangle = rectangle.GetScissors(offset);

                grid.Draw(layer, opacity * this.opacity, rectangle.@global.Location + offset);

                Ui.DrawBatch();

                Ui.Device.ScissorRectangle = original;
                return;
            }

            grid.Draw(layer, opacity * this.opacity, rectangle.@global.Location + offset);

        }

        #endregion Public Methods

        #region Internal Methods

        internal override void AttachUI(UIHandler ui)
        {
            base.AttachUI(ui);
            grid.AttachUI(ui);
        }

        protected override void DoUpdateSize(ContentRectangle? reference = null)
        {
            base.DoUpdateSize(reference);
            grid.UpdateSize();
        }

        internal override void RemoveItem(IControl control)
        {
            // Only the content is handled here; other controls are ignored.
            if (control == content)
            {
                grid.RemoveItem(control);
                content = null;
                OnContentUnset.Invoke();
            }
        }

        public override void MakeDirtyDraw()
        {
            base.MakeDirtyDraw();
            grid.MakeDirtyDraw();
        }

        internal override void DetatchUI()
        {
            base.DetatchUI();
            grid.DetatchUI();
        }

        internal override void EndDraw()
        {
            base.EndDraw();
            grid.EndDraw();
        }

        internal override void Update()
        {
            base.Update();
            grid.Update();

        }

        /// <summary>
        /// No hit from base means null. Otherwise the location is made panel-local (starting from
        /// global for absolute panels) and tested against the grid, and the panel itself is
        /// returned when no grid child is hit.
        /// </summary>
        internal override IControl GetCollision(Vector2 location, Vector2 global)
        {
            IControl control = base.GetCollision(location, global);

            if (control != null)
            {
                if (rectangle.absolute_position)
                    location = global;

                location -= rectangle.@global.Location;
                var collision = grid.GetCollision(location, global);

                if (collision != null)
                    return collision;

                return this;

            }

            return null;
        }

        #endregion Internal Methods
    }
}

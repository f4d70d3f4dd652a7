/*
 * Holds at most one child control, the content, and passes update, sizing, drawing, hit testing,
 * UI attach and detach, dirty marking and closing on to it. TransferContent replaces the current
 * content, closing the old one through RemoveItem. RemoveItem is also the path other parents use
 * to take the content away. When Use_scissors is set, the content is drawn inside a scissor
 * rectangle cut to both this control's area and the scissor already in force, and the earlier
 * scissor is restored afterwards.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using STVisual.Utility;

namespace JALVOTRO.UI.Control
{
    public class ControlContainer : IControl
    {
        public bool mouse_pass;
        protected Control.IControl content;
        protected bool use_scissors;
        /// <summary>
        /// Changing the flag marks the drawing dirty; setting the same value again does nothing.
        /// </summary>
        public bool Use_scissors
        {
            get
            {
                return use_scissors;
            }
            set
            {
                if (use_scissors == value)
                    return;
                use_scissors = value;
                MakeDirtyDraw();
            }
        }
        public Control.IControl Content => content;

        /// <summary>
        /// OnContentSet is raised at the end of TransferContent, and OnContentUnset when RemoveItem
        /// drops the content.
        /// </summary>
        public ControlEvent OnContentSet;
        public ControlEvent OnContentUnset;

        /// <summary>
        /// When false, Draw skips this control's own base drawing and draws only the content.
        /// </summary>
        protected bool use_draw_base = true;

        public ControlContainer(ContentRectangle rectangle) : base(rectangle) { }

        /// <summary>
        /// Takes the control from its old parent, closes and drops the current content, then adopts
        /// the control. The control's UI is detached first and then attached to this container's
        /// UI.
        /// </summary>
        public virtual void TransferContent(Control.IControl control)
        {
            if (control.Parent != null)
                control.Parent.RemoveItem(control);
            RemoveContent();
            content = control;

            content.DetatchUI();
            content.Parent = this;
            content.dirty_size = true;
            content.AttachUI(Ui);
            OnContentSet.Invoke();
        }
        public virtual void RemoveContent()
        {
            if (content == null)
                return;

            RemoveItem(content);
        }
        public override void CloseWithAnimation(bool close_if_no_animation)
        {
            base.CloseWithAnimation(close_if_no_animation);
            content?.CloseWithAnimation(false);
        }
        public override void Close(bool keep_parent = false)
        {
            content?.Close(true);
            base.Close(keep_parent);
        }
        public void CloseContent()
        {
            content?.Close();
        }
        /// <summary>
        /// Nothing is drawn, not even this control's own base, when there is no content or the
        /// inherited opacity is zero or less.
        /// </summary>
        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            if (content == null || opacity <= 0)
                return;
            if (rectangle.absolute_position)
                offset = rectangle.global.Location;
            if (use_draw_base)
                base.Draw(layer, opacity, offset);

            if (use_scissors)
            {
                // The batch is flushed before the scissor changes, so geometry queued earlier is
                // drawn under the old rectangle.
                Ui.DrawBatch();
                Rectangle scissors = Ui.Device.ScissorRectangle;
                // The new scissor is this control's area cut to the one already set, so nested
                // containers can only narrow it.
                Rectangle new_scissors = GetIntersection(rectangle.GetScissors(offset), scissors);
                if (!rectangle.absolute_position)
                    offset += rectangle.global.Location;
                // Rectangles that do not overlap leave a zero or negative size, and the content is
                // then not drawn.
                if (new_scissors.Width <= 0 || new_scissors.Height <= 0)
                    return;

                Ui.Device.ScissorRectangle = new_scissors;
                content.Draw(layer, this.opacity * opacity, offset);
                // Flushed again so the content is drawn under the narrowed scissor before the old
                // one is put back.
                Ui.DrawBatch();
                Ui.Device.ScissorRectangle = scissors;
            }
            else
            {
                if (!rectangle.absolute_position)
                    offset += rectangle.global.Location;

                content.Draw(layer, this.opacity * opacity, offset);
            }
        }
        /// <summary>
        /// Clips a to b one edge at a time. Example: a (0,0,100,100) and b (20,10,50,50): the left
        /// edge moves to 20 with width 80, the top to 10 with height 90, the right edge at 100 is
        /// past 70 so width becomes 50, and the bottom at 100 is past 60 so height becomes 50,
        /// giving (20,10,50,50).
        /// </summary>
        Rectangle GetIntersection(Rectangle a, Rectangle b)
        {
            if (a.X < b.X)
            {
                int x = b.X - a.X;
                a.X += x;
                a.Width -= x;
            }
            if (a.Y < b.Y)
            {
                int y = b.Y - a.Y;
                a.Y += y;
                a.Height -= y;
            }
            if (a.Right > b.Right)
            {
                int r = a.Right - b.Right;
                a.Width -= r;
            }
            if (a.Bottom > b.Bottom)
            {
                int d = a.Bottom - b.Bottom;
                a.Height -= d;
            }
            return a;
        }
        internal override void AttachUI(UIHandler ui)
        {
            base.AttachUI(ui);
            content?.AttachUI(ui);
        }
        protected override void DoUpdateSize(ContentRectangle? reference = null)
        {
            base.DoUpdateSize(reference);
            content?.UpdateSize();
        }
        /// <summary>
        /// Acts only on the current content, which is unparented and closed, and then
        /// OnContentUnset is raised. Any other control is ignored.
        /// </summary>
        internal override void RemoveItem(IControl control)
        {
            if (control == content)
            {
                content = null;
                control.Parent = null;
                control.Close();
                OnContentUnset.Invoke();
            }
        }
        public override void MakeDirtyDraw()
        {
            base.MakeDirtyDraw();
            content?.MakeDirtyDraw();
        }
        internal override void DetatchUI()
        {
            base.DetatchUI();
            content?.DetatchUI();
        }
        internal override void EndDraw()
        {
            base.EndDraw();
            content?.EndDraw();
        }
        internal override void Update()
        {
            base.Update();
            content?.Update();
        }
        /// <summary>
        /// The point must first hit this control. It is then made local and offered to the content,
        /// and this control is returned only when mouse_pass is false.
        /// </summary>
        internal override IControl? GetCollision(Vector2 location, Vector2 global)
        {
            if (base.GetCollision(location, global) != null)
            {
                if (rectangle.absolute_position)
                    location = global;
                location -= rectangle.global.Location;
                if (content != null)
                {
                    IControl? hit = content.GetCollision(location, global);
                    if (hit != null)
                        return hit;
                }
                if (!mouse_pass)
                    return this;
            }
            return null;
        }
    }
}

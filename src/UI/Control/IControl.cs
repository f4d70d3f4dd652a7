/*
 * Base class for UI controls. Each control keeps a ContentRectangle whose local values are the
 * requested layout and whose global values are computed from a parent, a UIHandler or an explicit
 * reference. Setters only raise the dirty_size, dirty_location or dirty_draw flags; TryUpdateSize,
 * called from Update and Draw, does the layout work later. Update also steps the current
 * animation, moves focus with Tab and raises OnUpdate. AttachUI and DetatchUI bind the control to
 * a UIHandler and keep its tagged list in step. Close detaches the control and removes it from its
 * parent or from the UI.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Utility;
using STVisual.Utility;
using Sweet_Transit.Helper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALVOTRO.UI.Control
{
    public abstract class IControl
    {
        protected Color color = Color.White;
        protected float opacity = 1f;
        /// <summary>
        /// Private flag behind Mouse_visible, which also reports false while the control is
        /// closing.
        /// </summary>
        private bool mouse_visible = true;
        /// <summary>
        /// When false, UpdateSize asks the parent to recompute instead of laying out this control.
        /// </summary>
        internal bool can_update_size = true;
        protected bool dirty_draw;

        /// <summary>
        /// -1 means untagged. SetTag only changes a tag that is still -1, and only tagged controls
        /// are added to Ui.tagged on attach.
        /// </summary>
        public short Tag { get; private set; }
        public IControl Parent { get; internal set; }
        public UIHandler Ui { get; private set; }

        /// <summary>
        /// The local part holds requested location, size, zoom, margin and padding; the global part
        /// is what Calculate derives from them.
        /// </summary>
        protected ContentRectangle rectangle;
        public MouseButton button = MouseButton.Left;
        /// <summary>
        /// dirty_size forces a full recalculation with OnSizeChange. dirty_location only re-places
        /// the control and keeps its computed size.
        /// </summary>
        public bool dirty_size = true;
        public bool dirty_location = true;
        protected bool mouse_over;
        public float mouse_still_time = 0.2f;

        public Animation Current_animation { get { return animation; } }
        public bool Closing { get { return closing; } }
        /// <summary>
        /// Gives 0 when no UI is attached, so an animation run without a UI does not advance.
        /// </summary>
        protected float Frame_time { get { return Ui != null ? Ui.Frame_time : 0; } }

        protected Animation animation;
        protected Animation close_animation;
        internal bool closing;

        public bool require_collision_for_mouse_release;

        /// <summary>
        /// When set, both the computed rectangle and the global rectangle are snapped after
        /// calculation.
        /// </summary>
        public bool snaps_to_pixel;

        /// <summary>
        /// Bounds that the Size_local setter clamps to; by default the minimum is zero and the
        /// maximum is float.MaxValue.
        /// </summary>
        private Vector2 size_min;
        private Vector2 size_max = new Vector2(float.MaxValue, float.MaxValue);
        public IControl(ContentRectangle rectangle)
        {
            this.rectangle = rectangle;
            Tag = -1;
        }

        /// <summary>
        /// Ignored while closing, so the close animation cannot be replaced. A null argument
        /// finishes the current animation at once. Otherwise the new animation first blends from
        /// the old one, then GetFirstKeys takes its starting values from this control.
        /// </summary>
        public virtual void SetAnimation(Animation animation)
        {
            if (closing) { return; }
            if (animation == null)
            {
                if (this.animation != null)
                {
                    this.animation.Finish(this, null);
                    this.animation = null;
                }
                return;
            }
            if (this.animation != null) { animation.BlendWithLastAnimation(this, this.animation); }
            this.animation = animation;
            animation.GetFirstKeys(this);
        }

        public virtual void SetCloseAnimation(Animation animation)
        {
            close_animation = animation;
        }

        /// <summary>
        /// With no close animation, the control closes at once only if asked to. Otherwise closing
        /// is set after SetAnimation, because SetAnimation returns early while closing. All earlier
        /// OnAnimationEnd handlers are dropped, so the end of the close animation only runs Close.
        /// </summary>
        public virtual void CloseWithAnimation(bool close_if_no_animation)
        {
            if (close_animation == null)
            {
                if (close_if_no_animation)
                {
                    Close();
                }
                return;
            }
            SetAnimation(close_animation);
            closing = true;
            OnAnimationEnd.Clear();
            OnAnimationEnd += () => { Close(); };
        }

        /// <summary>
        /// Returns at once when already detached, so a second call does nothing. Ui is copied first
        /// because DetatchUI sets it to null. With keep_parent, or with no parent, the control is
        /// removed from the UI directly and Parent is left as it is. OnClose fires last, after all
        /// state is reset.
        /// </summary>
        public virtual void Close(bool keep_parent = false)
        {
            if (Ui == null) { return; }
            var temp_ui = Ui;
            DetatchUI();
            if (Parent != null && !keep_parent)
            {
                Parent.RemoveItem(this);
                Parent = null;
            }
            else
            {
                temp_ui.RemoveControl(this);
            }
            closing = false;
            if (animation != null)
            {
                animation = null;
            }
            OnAnimationEnd.Clear();
            OnClose.Invoke();
        }

        public virtual void ClearAnimation()
        {
            if (animation == null) { return; }
            // Unlike a natural finish in Update, this forces the final state first, then fires the
            // end event, then applies any pending size change. The animation is cleared before the
            // event, so a handler may start the next one.
            animation.Finish(this, null);
            animation = null;
            OnAnimationEnd.Invoke();
            TryUpdateSize();
        }

        public virtual void OverrideRectangle(ContentRectangle rectangle)
        {
            this.rectangle = rectangle;
            dirty_size = true;
            MakeDirtyDraw();
        }

        public ContentRectangle GetRectangle()
        {
            return rectangle;
        }

        /// <summary>
        /// An absolute-position rectangle is returned unchanged. Otherwise it is offset by the
        /// first that applies: the given reference, the parent, or the UI rectangle. Under a parent
        /// it is also offset by the parent's own global rectangle, which recurses up the tree. The
        /// Grid and Stack checks compare exact types, so a subclass of either gets no cell or stack
        /// offset.
        /// </summary>
        public ContentRectangle GetRectangleGlobal(ContentRectangle? reference = null)
        {
            var r = rectangle;

            if (r.absolute_position)
            {
                return r;
            }

            if (reference != null)
            {
                r.Offset(reference.Value);
            }
            else if (Parent != null)
            {
                if (Parent.GetType() == typeof(Grid))
                {
                    var control = ((Grid)Parent).GetGridControl(this);

                    r.Offset(control.location.X, control.location.Y);
                }
                else if (Parent.GetType() == typeof(Stack))
                {
                    var position = ((Stack)Parent).GetOffset(this);
                    r.Offset(position.X, position.Y);
                }

                r.Offset(Parent.GetRectangleGlobal());
            }
            else if (Ui != null)
            {
                r.Offset(Ui.Rectangle);
            }

            // Snapping happens only on this returned copy; the stored rectangle is not changed.
            if(snaps_to_pixel) { r.SnapToPixel(); }

            return r;
        }

        /// <summary>
        /// Unlike OverrideRectangle, this does not mark the drawing dirty, and the caller may leave
        /// dirty_size clear to skip recalculation.
        /// </summary>
        public void SetRectangle(ContentRectangle rectangle, bool dirty_size = true)
        {
            this.rectangle = rectangle;
            this.dirty_size = dirty_size;
        }

        /// <summary>
        /// Under instant_animation the animation jumps straight to its end through ClearAnimation.
        /// Otherwise the field is cleared before OnAnimationEnd fires, so a handler can start a new
        /// animation without it being dropped.
        /// </summary>
        internal virtual void Update()
        {
            if (animation != null)
            {
                if (Ui != null && Ui.instant_animation)
                {
                    ClearAnimation();
                }
                else
                {
                    animation.Run(this, Frame_time);
                    if (animation.Finished())
                    {
                        animation = null;
                        OnAnimationEnd.Invoke();
                    }
                }
            }

            // Runs after the animation step, so sizes changed by this frame's keys are laid out in
            // the same update.
            TryUpdateSize();

            // Tab is handled only if the control was focused both before and after this update.
            // Focus therefore moves only from a control that already held it when the update
            // began. Shift+Tab follows focus_previous, Tab follows focus_next.
            if (Ui != null && Ui.Focused == this && Ui.focused_before_update == this)
            {
                if (Ui.input_key.GetKey(Microsoft.Xna.Framework.Input.Keys.Tab, KeyState.Pressed))
                {
                    if (Ui.input_key.Shift) { Ui.Focus(focus_previous); } else { Ui.Focus(focus_next); }
                }
            }

            OnUpdate.Invoke();
        }

        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            Draw(layer, 1, Vector2.Zero);
        }

        /// <summary>
        /// The base version only brings the layout up to date, so overrides that read the rectangle
        /// must call it first.
        /// </summary>
        public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            TryUpdateSize();
        }

        internal virtual void EndDraw()
        {
            dirty_draw = false;
        }

        public void SetTag(short tag)
        {
            if (Tag == -1)
            {
                Tag = tag;
            }
        }

        /// <summary>
        /// Ignored when already attached; attaching also clears a leftover closing flag.
        /// </summary>
        internal virtual void AttachUI(UIHandler ui)
        {
            if (Ui != null) { return; }

            if (ui != null)
            {
                Ui = ui;
                closing = false;
                OnUiAttach.Invoke();
                if (Tag != -1)
                {
                    Ui.tagged.Add(this);
                }
            }
        }

        /// <summary>
        /// OnUiDettach fires while Ui is still set, so handlers can still reach the UI.
        /// </summary>
        internal virtual void DetatchUI()
        {
            if (Ui == null) { return; }

            OnUiDettach.Invoke();
            if (Tag != -1)
            {
                Ui.tagged.Remove(this);
            }
            Ui = null;
        }

        /// <summary>
        /// No-op in the base class; Close calls it on the parent to unlink a child.
        /// </summary>
        internal virtual void RemoveItem(IControl control)
        {

        }

        /// <summary>
        /// When forwarding to the parent, this control's own dirty_size is not cleared here.
        /// </summary>
        public virtual void UpdateSize(ContentRectangle? reference = null)
        {
            if (can_update_size)
            {
                DoUpdateSize(reference);
            }
            else
            {
                Parent?.UpdateSize();
            }
        }

        /// <summary>
        /// The location-only path recalculates the rectangle but puts back the old global width and
        /// height. A move therefore never changes the computed size or raises OnSizeChange. The
        /// parent's GetPositionOffset is then applied by alignment: all of it for Right or Bottom,
        /// half for Center. Example: an offset of (40, 20) with Center horizontal alignment and Top
        /// vertical alignment adds 20 to x and nothing to y.
        /// </summary>
        public void TryUpdateSize()
        {
            if (dirty_size)
            {
                UpdateSize();
            }
            if (dirty_location)
            {
                dirty_location = false;
                var old_size = rectangle.global.Size;
                DoUpdateSizeLocal();

                rectangle.global.width = old_size.X;
                rectangle.global.height = old_size.Y;

                if (Parent != null)
                {
                    var offset = Parent.GetPositionOffset(this);

                    if (horizontal_alignment == HorizontalAlignment.Right)
                    {
                        rectangle.global.x += offset.X;
                    }
                    else if (horizontal_alignment == HorizontalAlignment.Center)
                    {
                        rectangle.global.x += offset.X / 2;
                    }

                    if (vertical_alignment == VerticalAlignment.Bottom)
                    {
                        rectangle.global.y += offset.Y;
                    }
                    else if (vertical_alignment == VerticalAlignment.Center)
                    {
                        rectangle.global.y += offset.Y / 2;
                    }
                }
            }
        }

        /// <summary>
        /// Both flags are cleared before the calculation, so an OnSizeChange handler that marks the
        /// control dirty again keeps that flag for the next pass.
        /// </summary>
        protected virtual void DoUpdateSize(ContentRectangle? reference = null)
        {
            dirty_size = false;
            dirty_location = false;
            DoUpdateSizeLocal(reference);
            MakeDirtyDraw();
            OnSizeChange.Invoke();
        }

        /// <summary>
        /// Picks the layout basis in order: explicit reference, the parent's whole rectangle, the
        /// UI rectangle, then ContentRectangle.Zero when detached.
        /// </summary>
        private void DoUpdateSizeLocal(ContentRectangle? reference = null)
        {
            if (reference != null)
            {
                rectangle.Calculate(reference.Value);
            }
            else if (Parent != null)
            {
                rectangle.Calculate(Parent.rectangle);
            }
            else if (Ui != null)
            {
                rectangle.Calculate(Ui.Rectangle);
            }
            else
            {
                rectangle.Calculate(ContentRectangle.Zero);
            }

            if(snaps_to_pixel) { rectangle.SnapToPixel(); }
        }

        /// <summary>
        /// The base gives no slack, so alignment offsets have no effect under a plain parent.
        /// </summary>
        protected virtual Vector2 GetPositionOffset(IControl item)
        {
            return Vector2.Zero;
        }

        /// <summary>
        /// Example: a local width of 200 fitted to 100 gives a local zoom of 0.5.
        /// </summary>
        public void ZoomFitWidth(float width)
        {
            Zoom_local = width / Size_local.X;
        }

        /// <summary>
        /// Only ever lowers the zoom. Example: zoom 1, width 300 and local width 200 give min(1.5,
        /// 1) = 1, which is unchanged.
        /// </summary>
        public void ZoomFitMaxWidth(float width)
        {
            Zoom_local = MathHelper.Min(width / Size_local.X, Zoom_local);
        }

        public void ZoomFitHeight(float height)
        {
            Zoom_local = height / Size_local.Y;
        }

        /// <summary>
        /// The smaller ratio wins, so both sides fit. Example: 400×100 fitted into 200×200 gives
        /// min(0.5, 2) = 0.5.
        /// </summary>
        public void ZoomFit(float width, float height)
        {
            Zoom_local = MathHelper.Min(width / Size_local.X, height / Size_local.Y);
        }

        public void ZoomFit(float size)
        {
            Zoom_local = MathHelper.Min(size / Size_local.X, size / Size_local.Y);
        }

        #region Getters/Setters
        public float Opacity
        {
            get { return opacity; }
            set
            {
                if (opacity == value) { return; }
                opacity = value;
                MakeDirtyDraw();
            }
        }

        public Vector2 Size { get { return rectangle.global.Size_total; } }

        public Vector2 Size_local_total { get { return rectangle.local.Size_total; } }

        /// <summary>
        /// size without zoom & margin & padding
        /// </summary>
        public Vector2 Size_local
        {
            get { return rectangle.local.Size; }
            set
            {
                // The value is clamped before it is compared. Example: with a minimum of (10, 10),
                // setting (5, 50) stores (10, 50).
                value = Vector2.Clamp(value, size_min, size_max);
                if (rectangle.local.Size == value) { return; }
                rectangle.local.width = value.X;
                rectangle.local.height = value.Y;
                dirty_size = true;
            }
        }

        public Vector2 Size_local_min
        {
            get { return size_min; }
            set
            {
                if (size_min == value) { return; }
                size_min = value;
                // Goes through the Size_local setter, so an already stored size that falls outside
                // the new bounds is clamped and marked dirty.
                Size_local = Vector2.Clamp(Size_local, size_min, size_max);
            }
        }

        public Vector2 Size_local_max
        {
            get { return size_max; }
            set
            {
                if (size_max == value) { return; }
                size_max = value;
                Size_local = Vector2.Clamp(Size_local, size_min, size_max);
            }
        }

        public Vector2 Location
        {
            get { return rectangle.global.Location; }
        }

        /// <summary>
        /// relative to parent, does not include zooming or margins
        /// </summary>
        public Vector2 Location_local
        {
            get { return rectangle.local.Location; }
            set
            {
                if (rectangle.local.Location == value) { return; }
                // Only dirty_location is raised, so the next TryUpdateSize moves the control
                // without a full size pass.
                rectangle.local.x = value.X; rectangle.local.y = value.Y; dirty_location = true;
            }
        }

        public float Zoom
        {
            get { return rectangle.global.zoom; }
        }

        public float Zoom_local
        {
            get { return rectangle.local.zoom; }
            set { if (rectangle.local.zoom == value) { return; } rectangle.local.zoom = value; dirty_size = true; }
        }

        public bool Absolute_zoom 
        { 
            get { return rectangle.absolute_zoom; } 
            set { if (rectangle.absolute_zoom == value) { return; } rectangle.absolute_zoom = value; dirty_size = true; } 
        }

        public bool Absolute_position
        {
            get { return rectangle.absolute_position; }
            set { if (rectangle.absolute_position == value) { return; } rectangle.absolute_position = value; dirty_size = true; }
        }

        public HorizontalAlignment horizontal_alignment
        {
            get { return rectangle.horizontal_alignment; }
            set { if (rectangle.horizontal_alignment == value) { return; } rectangle.horizontal_alignment = value; dirty_size = true; }
        }

        public VerticalAlignment vertical_alignment
        {
            get { return rectangle.vertical_alignment; }
            set { if (rectangle.vertical_alignment == value) { return; } rectangle.vertical_alignment = value; dirty_size = true; }
        }

        public FloatSpace Margin
        {
            get { return rectangle.global.margin; }
        }

        public FloatSpace Margin_local
        {
            get { return rectangle.local.margin; }
            set { if (rectangle.local.margin.Equals(value)) { return; } rectangle.local.margin = value; dirty_size = true; }
        }

        public FloatSpace Padding
        {
            get { return rectangle.global.padding; }
        }

        public FloatSpace Padding_local
        {
            get { return rectangle.local.padding; }
            set { if (rectangle.local.padding.Equals(value)) { return; } rectangle.local.padding = value; dirty_size = true; }
        }

        public Color Color
        {
            get { return color; }
            set
            {
                if (color == value) { return; }
                color = value;
                MakeDirtyDraw();
            }
        }

        public bool Mouse_visible
        {
            get { return mouse_visible && !closing; }
            set
            {
                if (mouse_visible == value) { return; }
                mouse_visible = value;
                // Hiding the control that is under the mouse makes the UI test collisions again,
                // so the mouse can move on to whatever lies beneath.
                if (!mouse_visible && Ui != null && Ui.Mouse.Control == this)
                {
                    Ui.UpdateMouseCollision();
                }
            }
        }

        public VectorRectangle CollisionRectangle { get { return rectangle.CollisionRectangle; } }

        public VectorRectangle DrawRectangle { get { return rectangle.GetDrawRectangle(Vector2.Zero); } }

        public float Local_zoom
        {
            get { return rectangle.local.zoom; }
        }
        #endregion

        #region EventHandlers
        /// <summary>
        /// Called each frame when UI attached
        /// </summary>
        public ControlEvent OnUpdate;
        public ControlEvent OnSizeChange;
        public ControlEvent OnUiAttach;
        public ControlEvent OnUiDettach;
        public ControlEvent OnMouseEnter;
        public ControlEvent OnMouseLeave;
        public ControlEvent OnMousePress;
        public ControlEvent OnMouseHold;
        public ControlEvent OnMouseRelease;
        public ControlEvent OnMouseWheel;
        public ControlEvent OnMouseStillTime;
        public ControlEvent OnMouseMove;
        public ControlEvent OnMouseActionPress;
        public ControlEvent OnAnimationEnd;
        public ControlEvent OnClose;

        public ControlEvent OnGetFocus;
        public ControlEvent OnLoseFocus;
        #endregion

        #region Focus
        /// <summary>
        /// can_focus and the previous/next links form the Tab chain used in Update.
        /// </summary>
        public bool can_focus;
        public IControl focus_previous;
        public IControl focus_next;
        #endregion

        #region Draw_methods
        public virtual void MakeDirtyDraw()
        {
            dirty_draw = true;
        }
        #endregion

        #region UI_methods
        /// <summary>
        /// Absolute-position controls are tested against the global mouse point instead of the
        /// parent-relative one. A hidden or closing control never collides.
        /// </summary>
        internal virtual IControl GetCollision(Vector2 location, Vector2 global)
        {
            if (rectangle.absolute_position) { location = global; }
            return Mouse_visible && VectorRectangleUtility.Intersects(rectangle.CollisionRectangle, location) ? this : null;
        }

        /// <summary>
        /// mouse_over is set before OnMouseEnter fires, so handlers already see the new state.
        /// </summary>
        internal virtual void MouseEnter(Mouse mouse)
        {
            mouse_over = true;
            OnMouseEnter.Invoke();
        }

        internal virtual void MouseLeave(Mouse mouse)
        {
            mouse_over = false;
            OnMouseLeave.Invoke();
        }

        internal virtual void MousePress(Mouse mouse)
        {
            OnMousePress.Invoke();
        }

        internal virtual void MouseHold(Mouse mouse)
        {
            OnMouseHold.Invoke();
        }

        internal virtual void MouseRelease(Mouse mouse)
        {
            OnMouseRelease.Invoke();
        }

        internal virtual void MouseWheel(Mouse mouse)
        {
            OnMouseWheel.Invoke();
        }

        internal virtual void GetFocus()
        {
            OnGetFocus.Invoke();
        }

        internal virtual void LoseFocus()
        {
            OnLoseFocus.Invoke();
        }
        #endregion
    }
}

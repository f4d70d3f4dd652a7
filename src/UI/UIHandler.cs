/*
 * Runs one UI surface. It owns the root control collection stretched over its rectangle, the
 * mouse, keyboard focus, tagged controls and the sprite batches used to draw. Update records the
 * frame's mouse input and hit-tests it to find the hovered control. It then advances the mouse
 * state, updates the control tree, and prunes closed popups and tags. Draw applies pending size
 * changes, draws the tree into batch layer 0 and flushes it. Popups and tooltips are tracked as
 * NestedControl entries chained through Parent and grouped by Main_parent; the root rectangle
 * stays at zero size until SizeChange sets it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using STVisual.Utility;
using System;

namespace JALVOTRO.UI
{
    public class UIHandler : IDisposable
    {
        /// <summary>
        /// With a null device, input and the control tree are still built, but the batches, buffer
        /// and scissor-enabled rasterizer state stay unset.
        /// </summary>
        public UIHandler(GraphicsDevice device, InputKey input_key)
        {
            this.tagged = new STVisual.Utility.GrowArray<IControl>(8);
            this.nested_controls = new STVisual.Utility.GrowArray<NestedControl>(8);
            if (device != null)
            {
                Device = device;
                Batch = new DrawBatchSystem<VertexPositionColorTexture, DrawTexture>(1);
                Multi_batch = new DrawBatchSystem<VertexPositionColor2Texture, DrawMultiTexture>(1);
                buffer = new DrawBuffer<VertexPositionColorTexture, DrawTexture>();
                rasterizer_state = new RasterizerState() { ScissorTestEnable = true };
            }
            Mouse = new Mouse();
            // Every mouse press lets open popups react before closed entries are pruned.
            Mouse.OnMousePress += UpdateOnMousePress;
            controls = new ControlCollection(ContentRectangle.Zero);
            controls.AttachUI(this);
            // The root stretches to fill the handler's rectangle, which is zero until SizeChange
            // gives it a size.
            controls.horizontal_alignment = HorizontalAlignment.Stretch;
            controls.vertical_alignment = VerticalAlignment.Stretch;
            rectangle = ContentRectangle.Zero;
            this.input_key = input_key;
        }

        #region Draw
        private DrawBuffer<VertexPositionColorTexture, DrawTexture> buffer;

        private RasterizerState rasterizer_state;

        /// <summary>
        /// Linear filtering with clamped edges stays in use until SetSamplerState swaps it.
        /// </summary>
        private SamplerState sampler_state = SamplerState.LinearClamp;

        internal GraphicsDevice Device { get; private set; }

        internal DrawBatchSystem<VertexPositionColorTexture, DrawTexture> Batch { get; private set; }

        internal DrawBatchSystem<VertexPositionColor2Texture, DrawMultiTexture> Multi_batch { get; private set; }

        public readonly ControlCollection controls;
        private ContentRectangle rectangle;

        internal ContentRectangle Rectangle { get => rectangle; }

        internal InputKey input_key;

        internal IControl focused_before_update;

        /// <summary>
        /// When this is set, Draw resizes the tree before drawing and then clears the flag.
        /// </summary>
        internal bool Update_size { get; private set; }

        public IControl Focused { get; private set; }

        public Mouse Mouse { get; private set; }

        public float Frame_time { get; private set; }

        /// <summary>
        /// Holds the open popups and tooltips, each linked through Parent to the entry it was
        /// opened from. Entries whose Control is null are removed at the next prune.
        /// </summary>
        private GrowArray<NestedControl> nested_controls;

        /// <summary>
        /// Holds controls registered by tag. Entries that move to another handler or start closing
        /// are removed at the end of each Update.
        /// </summary>
        internal GrowArray<IControl> tagged { get; private set; }

        public bool instant_animation;

        /// <summary>
        /// Zoom is read from local because SetZoom writes there and ApplyLocal mirrors it into
        /// global.
        /// </summary>
        public float Zoom => rectangle.local.zoom;

        public bool Mouse_on => Mouse.Control != null;

        public void Update(InputMouse mouse, GameTime game_time, bool update_mouse = true)
        {
            // A focused control that now belongs to another handler is dropped here without
            // LoseFocus being called.
            if (Focused != null && Focused.Ui != this)
            {
                Focused = null;
            }
            last_mouse_input = mouse;
            // Elapsed time in seconds, passed to the mouse state and readable by controls through
            // Frame_time.
            Frame_time = (float)game_time.ElapsedGameTime.TotalSeconds;
            OnUpdateBegin?.Invoke();
            Mouse.Position = mouse.mouse_screen.ToPoint();
            if (update_mouse)
            {
                UpdateMouseCollision();
            }
            else
            {
                // Skipping collision clears the hovered control, so nothing is under the mouse
                // this frame.
                Mouse.UpdateControl(null);
            }
            Mouse.UpdateState(mouse, Frame_time, this, update_mouse);
            // Controls update after the mouse state, so they see this frame's press and release;
            // popups and tags are then pruned of anything closed along the way.
            // Only the control focused before the pass reacts to Tab, so one press moves focus once.
            focused_before_update = Focused;
            controls.Update();
            UpdateNestedControls();
            UpdateTagged();
            OnUpdateEnd?.Invoke();
        }

        /// <summary>
        /// Kept so UpdateMouseCollision can re-run the hit test outside Update.
        /// </summary>
        private InputMouse last_mouse_input;

        public void UpdateMouseCollision()
        {
            // There is nothing to test until the first Update has stored an input.
            if (last_mouse_input != null)
            {
                Mouse.UpdateControl(controls.GetCollision(last_mouse_input.mouse_screen, last_mouse_input.mouse_screen));
            }
        }

        public void Draw()
        {
            // The metrics start as the negated device counters, and the counters are added back at
            // the end, leaving only what the UI drew. Primitives are halved, counting two per
            // sprite.
            metric_ui_draw_calls = -(int)Device.Metrics.DrawCount;
            metric_ui_sprites = -(int)Device.Metrics.PrimitiveCount / 2;
            if (Update_size)
            {
                controls.UpdateSize();
                Update_size = false;
            }
            OnDrawBegin?.Invoke();
            // Scissoring clips to the handler's whole rectangle at the origin; the rasterizer
            // state already has scissor testing on.
            if (use_scissors)
            {
                Device.ScissorRectangle = rectangle.GetScissors(Vector2.Zero);
            }
            // Set up the batch first, let the tree queue its sprites into layer 0 and finish, then
            // flush everything to the device.
            PrepareDraw();
            controls.Draw(Batch.Layers[0], 1f, Vector2.Zero);
            controls.EndDraw();
            DrawBatch();
            metric_ui_draw_calls += (int)Device.Metrics.DrawCount;
            metric_ui_sprites += (int)Device.Metrics.PrimitiveCount / 2;
            OnDrawEnd?.Invoke();
        }

        public void AddControl(IControl control)
        {
            controls.Transfer(control);
        }

        public void MoveControlToTop(IControl control)
        {
            controls.MoveToTop(control);
        }

        public void RemoveControl(IControl control)
        {
            controls.Remove(control);
        }

        public void Clear()
        {
            controls.Clear();
        }

        /// <summary>
        /// An unchanged size returns early. ApplyLocal copies the new size straight into global,
        /// and the tree is only flagged dirty so its layout is recomputed later. Both batches
        /// update their matrix for the new size at once.
        /// </summary>
        public void SizeChange(Point new_size)
        {
            if (new_size.X == rectangle.local.width && new_size.Y == rectangle.local.height)
            {
                return;
            }
            rectangle.local.width = new_size.X;
            rectangle.local.height = new_size.Y;
            rectangle.ApplyLocal();
            controls.dirty_size = true;
            Batch.UpdateMatrix(new_size.X, new_size.Y);
            Multi_batch.UpdateMatrix(new_size.X, new_size.Y);
            OnSizeChange?.Invoke();
        }

        /// <summary>
        /// Unlike SizeChange, a zoom change relays out the tree immediately.
        /// </summary>
        public void SetZoom(float zoom)
        {
            if (rectangle.local.zoom == zoom)
            {
                return;
            }
            rectangle.local.zoom = zoom;
            rectangle.ApplyLocal();
            controls.UpdateSize();
        }

        /// <summary>
        /// The effect applies to layer 0 of the multi-texture batch only.
        /// </summary>
        public void SetMultiTextureShader(Effect effect)
        {
            Multi_batch.Layers[0].effect = effect;
        }

        /// <summary>
        /// If the tooltip's owner sits inside an open popup, the tooltip chains off that popup's
        /// entry and the original owner becomes its mouse_over_limit; otherwise it is tied to the
        /// owner directly. Tooltips never close ordinary popups and are checked for mouse over.
        /// </summary>
        public void SetTooltip(IControl tooltip, IControl parent)
        {
            IControl original_parent = parent;
            parent = GetTooltipNestedParent(parent);
            if (original_parent != parent)
            {
                AddNestedControl(tooltip, parent, false, false, true, original_parent, true);
            }
            else
            {
                AddNestedControl(tooltip, parent, false, false, true, null, true);
            }
        }

        /// <summary>
        /// Three kinds of match decide where the popup goes. An entry already rooted at parent is
        /// either replaced (with replace_if_first, or when it is a tooltip) or joined by a sibling
        /// entry. An entry showing parent becomes the new entry's Parent. An entry opened from
        /// parent is closed and its Parent reused. Example: button B opens menu M as root entry (B,
        /// M). An item of M then passes M, so submenu S chains off M's entry with Main_parent B.
        /// Opening another submenu from M closes S and chains the new one in its place.
        /// </summary>
        public void AddNestedControl(IControl control, IControl parent, bool replace_if_first = false, bool close_other = true, bool check_for_mouse_over = false, IControl mouse_over_limit = null, bool tooltip = false)
        {
            NestedControl front = null;
            for (int i = 0; i < nested_controls.Count; i++)
            {
                if (nested_controls[i].Main_parent == parent)
                {
                    if (replace_if_first || nested_controls[i].tooltip)
                    {
                        nested_controls[i].Close(this);
                        break;
                    }
                    else
                    {
                        if (close_other)
                        {
                            nested_controls[i].Close(this);
                        }
                        // This branch returns early, so the mouse_over_limit and tooltip settings
                        // are applied to the entry here.
                        nested_controls.Add(new NestedControl(parent, control, null, check_for_mouse_over) { mouse_over_limit = mouse_over_limit, tooltip = tooltip });
                        return;
                    }
                }
                else if (nested_controls[i].Control == parent)
                {
                    front = nested_controls[i];
                }
                if (nested_controls[i].Parent != null && nested_controls[i].Parent.Control == parent)
                {
                    front = nested_controls[i].Parent;
                    nested_controls[i].Close(this);
                    break;
                }
            }
            // Closed and invalid entries are pruned before the new one is added.
            UpdateNestedControls();
            if (front != null)
            {
                nested_controls.Add(new NestedControl(front.Main_parent, control, front, check_for_mouse_over));
            }
            else
            {
                // With no chain to join, the popup starts a fresh root: all other entries close,
                // or, with close_other false, only tooltips do.
                if (close_other)
                {
                    for (int i = 0; i < nested_controls.Count; i++)
                    {
                        nested_controls[i].Close(this);
                    }
                }
                else
                {
                    for (int i = 0; i < nested_controls.Count; i++)
                    {
                        if (nested_controls[i].tooltip)
                        {
                            nested_controls[i].Close(this);
                        }
                    }
                }
                nested_controls.Add(new NestedControl(parent, control, null, check_for_mouse_over));
            }
            // A null limit is not written, which keeps the entry's default; the tooltip flag is
            // always written.
            if (mouse_over_limit != null)
            {
                nested_controls.Last.mouse_over_limit = mouse_over_limit;
            }
            nested_controls.Last.tooltip = tooltip;
        }

        /// <summary>
        /// True while any popup chain is rooted at parent.
        /// </summary>
        public bool HasNestedControl(IControl parent)
        {
            for (int i = 0; i < nested_controls.Count; i++)
            {
                if (nested_controls[i].Main_parent == parent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when some open entry was opened directly from control.
        /// </summary>
        public bool NestedHasChild(IControl control)
        {
            for (int i = 0; i < nested_controls.Count; i++)
            {
                if (nested_controls[i].Parent != null && nested_controls[i].Parent.Control == control)
                {
                    return true;
                }
            }
            return false;
        }

        public void ClearNestedControls()
        {
            for (int i = 0; i < nested_controls.Count; i++)
            {
                nested_controls[i].Close(this);
            }
            nested_controls.Clear();
        }

        /// <summary>
        /// Closes the first entry showing control and every ancestor entry along Parent, then
        /// prunes. Returns false when control is not shown as a popup.
        /// </summary>
        public bool RemoveNestedControls(IControl control)
        {
            NestedControl front = null;
            for (int i = 0; i < nested_controls.Count; i++)
            {
                if (nested_controls[i].Control == control)
                {
                    front = nested_controls[i];
                    break;
                }
            }
            if (front == null)
            {
                return false;
            }
            while (front != null)
            {
                front.Close(this);
                front = front.Parent;
            }
            UpdateNestedControls();
            return true;
        }

        /// <summary>
        /// Same walk as RemoveNestedControls, starting from the first entry that was either opened
        /// from parent or is rooted at it.
        /// </summary>
        public bool RemoveNestedControlsByParent(IControl parent)
        {
            NestedControl front = null;
            for (int i = 0; i < nested_controls.Count; i++)
            {
                if ((nested_controls[i].Parent != null && nested_controls[i].Parent.Control == parent) || nested_controls[i].Main_parent == parent)
                {
                    front = nested_controls[i];
                    break;
                }
            }
            if (front == null)
            {
                return false;
            }
            while (front != null)
            {
                front.Close(this);
                front = front.Parent;
            }
            UpdateNestedControls();
            return true;
        }

        /// <summary>
        /// The old control loses focus before the new one gains it. A null or non-focusable control
        /// leaves nothing focused.
        /// </summary>
        public void Focus(IControl control)
        {
            if (Focused == control)
            {
                return;
            }
            Focused?.LoseFocus();
            if (control != null && control.can_focus)
            {
                Focused = control;
                Focused.GetFocus();
            }
            else
            {
                Focused = null;
            }
        }

        /// <summary>
        /// Pending sprites are flushed first so they draw with the sampler they were queued under;
        /// then the batch is set up again with the new one.
        /// </summary>
        public void SetSamplerState(SamplerState sampler)
        {
            if (sampler_state == sampler)
            {
                return;
            }
            DrawBatch();
            sampler_state = sampler;
            Batch.SetUpDraw(null, rasterizer_state, sampler_state, null);
        }

        /// <summary>
        /// Searches from the end, returning the most recently registered control with the tag, or
        /// null.
        /// </summary>
        public IControl GetTagged(short tag)
        {
            for (int i = tagged.Count - 1; i >= 0; i--)
            {
                if (tagged[i].Tag == tag)
                {
                    return tagged[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Counts matches from the start, zero-based: offset 1 returns the second control with the
        /// tag. A negative offset never reaches zero, so it returns null.
        /// </summary>
        public IControl GetTagged(short tag, int offset)
        {
            for (int i = 0; i < tagged.Count; i++)
            {
                if (tagged[i].Tag == tag)
                {
                    if (offset == 0)
                    {
                        return tagged[i];
                    }
                    offset--;
                }
            }
            return null;
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip the entry that shifts into the removed
        /// slot.
        /// </summary>
        private void UpdateTagged()
        {
            for (int i = tagged.Count - 1; i >= 0; i--)
            {
                if (tagged[i].Ui != this || tagged[i].closing)
                {
                    tagged.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Walks up from parent through each ancestor, including parent itself, and returns the
        /// first one shown as a popup entry. If none is, parent is returned unchanged.
        /// </summary>
        private IControl GetTooltipNestedParent(IControl parent)
        {
            for (IControl control = parent; control != null; control = control.Parent)
            {
                for (int i = 0; i < nested_controls.Count; i++)
                {
                    if (nested_controls[i].Control == control)
                    {
                        return control;
                    }
                }
            }
            return parent;
        }

        /// <summary>
        /// Runs on every mouse press: each open entry is checked against the mouse through
        /// GetIfIntersects, then the list is pruned.
        /// </summary>
        private void UpdateOnMousePress()
        {
            for (int i = 0; i < nested_controls.Count; i++)
            {
                nested_controls[i].GetIfIntersects(Mouse);
            }
            UpdateNestedControls();
        }

        /// <summary>
        /// Runs in two passes: invalid entries are closed first, then entries with a null Control
        /// are removed back to front so indices stay valid.
        /// </summary>
        private void UpdateNestedControls()
        {
            for (int i = 0; i < nested_controls.Count; i++)
            {
                if (!nested_controls[i].Valid(this))
                {
                    nested_controls[i].Close(this);
                }
            }
            for (int i = nested_controls.Count - 1; i >= 0; i--)
            {
                if (nested_controls[i].Control == null)
                {
                    nested_controls.RemoveAt(i);
                }
            }
        }

        private void PrepareDraw()
        {
            Batch.SetUpDraw(null, rasterizer_state, sampler_state, null);
        }

        /// <summary>
        /// Prepares the shader, moves queued sprites into the buffer or draws them, draws the
        /// buffer, then clears both so the next frame starts empty.
        /// </summary>
        internal void DrawBatch()
        {
            Batch.Layers[0].PrepareShader();
            Batch.Layers[0].FillBufferOrDraw(buffer);
            buffer.Draw();
            buffer.Clear();
            Batch.Clear();
        }

        public event Action OnUpdateBegin;
        public event Action OnUpdateEnd;
        public event Action OnDrawBegin;
        public event Action OnDrawEnd;
        public event Action OnSizeChange;

        /// <summary>
        /// When true, Draw sets the device scissor rectangle to the handler's rectangle.
        /// </summary>
        public bool use_scissors;

        /// <summary>
        /// Sprite and draw-call counts for the UI alone, from the last Draw.
        /// </summary>
        public int metric_ui_sprites;
        public int metric_ui_draw_calls;
        #endregion
        #region Interact
        /// <summary>
        /// Focus follows the control under the mouse; with no control there, focus is cleared.
        /// </summary>
        internal void MouseChangeFocus()
        {
            Focus(Mouse.Control);
        }

        public event Action OnDispose;

        /// <summary>
        /// Listeners run before the rasterizer state is disposed; the batches and buffer are not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            OnDispose?.Invoke();
            rasterizer_state?.Dispose();
        }
        #endregion
    }
    namespace Utility
    {
        /// <summary>
        /// Positioners that set Location_local around the mouse or a parent's global rectangle.
        /// Each first calls TryUpdateSize so that Size is current before it is used in offsets.
        /// </summary>
        public static class ControlPlacement
        {
            /// <summary>
            /// Puts the control's left edge at the mouse, vertically centred on it.
            /// </summary>
            public static void MoveToMouseRight(Mouse mouse, IControl control)
            {
                control.TryUpdateSize();
                Vector2 pos = mouse.Position.ToVector2();
                pos.Y -= control.Size.Y / 2f;
                control.Location_local = pos;
            }

            /// <summary>
            /// Puts the control's right edge at the mouse, vertically centred on it.
            /// </summary>
            public static void MoveToMouseLeft(Mouse mouse, IControl control)
            {
                control.TryUpdateSize();
                Vector2 pos = mouse.Position.ToVector2();
                pos.X -= control.Size.X;
                pos.Y -= control.Size.Y / 2f;
                control.Location_local = pos;
            }

            /// <summary>
            /// Puts the control's right edge against the parent's left side, with its top level
            /// with the parent's bottom.
            /// </summary>
            public static void MoveLeftBellowControl(IControl parent, IControl control)
            {
                control.TryUpdateSize();
                ContentRectangle rect = parent.GetRectangleGlobal();
                Vector2 pos = new(rect.global.x - control.Size.X, rect.global.y + rect.global.height);
                control.Location_local = pos;
            }

            /// <summary>
            /// Puts the control's right edge against the parent's left side, vertically centred on
            /// the parent.
            /// </summary>
            public static void MoveLeftMiddleControl(IControl parent, IControl control)
            {
                control.TryUpdateSize();
                ContentRectangle rect = parent.GetRectangleGlobal();
                Vector2 pos = new(rect.global.x - control.Size.X, rect.global.y + rect.global.height / 2f);
                pos.Y -= control.Size.Y / 2f;
                control.Location_local = pos;
            }

            /// <summary>
            /// Puts the control's right edge against the parent's left side, with tops aligned.
            /// </summary>
            public static void MoveLeftControl(IControl parent, IControl control)
            {
                control.TryUpdateSize();
                ContentRectangle rect = parent.GetRectangleGlobal();
                Vector2 pos = new(rect.global.x - control.Size.X, rect.global.y);
                control.Location_local = pos;
            }

            /// <summary>
            /// Puts the control's left edge against the parent's right side, with its top at the
            /// parent's bottom.
            /// </summary>
            public static void MoveRightBellowControl(IControl parent, IControl control)
            {
                control.TryUpdateSize();
                ContentRectangle rect = parent.GetRectangleGlobal();
                Vector2 pos = new(rect.global.x + rect.global.width, rect.global.y + rect.global.height);
                control.Location_local = pos;
            }

            /// <summary>
            /// Puts the control's left edge against the parent's right side, vertically centred on
            /// the parent.
            /// </summary>
            public static void MoveRightMiddleControl(IControl parent, IControl control)
            {
                control.TryUpdateSize();
                ContentRectangle rect = parent.GetRectangleGlobal();
                Vector2 pos = new(rect.global.x + rect.global.width, rect.global.y + rect.global.height / 2f);
                pos.Y -= control.Size.Y / 2f;
                control.Location_local = pos;
            }

            /// <summary>
            /// Puts the control's left edge against the parent's right side, with tops aligned.
            /// </summary>
            public static void MoveRightControl(IControl parent, IControl control)
            {
                control.TryUpdateSize();
                ContentRectangle rect = parent.GetRectangleGlobal();
                Vector2 pos = new(rect.global.x + rect.global.width, rect.global.y);
                control.Location_local = pos;
            }

            /// <summary>
            /// Centres the control horizontally above the parent, its bottom touching the parent's
            /// top.
            /// </summary>
            public static void MoveAboveMiddleControl(IControl parent, IControl control)
            {
                control.TryUpdateSize();
                ContentRectangle rect = parent.GetRectangleGlobal();
                Vector2 pos = new(rect.global.x + rect.global.width / 2f, rect.global.y - control.Size.Y);
                pos.X -= control.Size.X / 2f;
                control.Location_local = pos;
            }

            /// <summary>
            /// Centres the control horizontally below the parent, its top touching the parent's
            /// bottom.
            /// </summary>
            public static void MoveBellowMiddleControl(IControl parent, IControl control)
            {
                control.TryUpdateSize();
                ContentRectangle rect = parent.GetRectangleGlobal();
                Vector2 pos = new(rect.global.x + rect.global.width / 2f, rect.global.y + rect.global.height);
                pos.X -= control.Size.X / 2f;
                control.Location_local = pos;
            }

            /// <summary>
            /// Shifts the control back inside a width by height area; the left and top edges win
            /// when the control is larger than the area. Example: width 800, x 780 and control
            /// width 50 overflow by 30, so diff.X is -30. For a relative control at zoom 2,
            /// Location_local moves by -15, because local units are unzoomed.
            /// </summary>
            public static void ClampToScreen(IControl control, int width, int height)
            {
                if (control == null || control.closing || control.Ui == null)
                {
                    return;
                }
                control.TryUpdateSize();
                ContentRectangle rect = control.GetRectangleGlobal();
                Vector2 diff = Vector2.Zero;
                if (rect.global.x < 0)
                {
                    diff.X -= rect.global.x;
                }
                else if (rect.global.x + rect.global.width > width)
                {
                    diff.X -= rect.global.x + rect.global.width - width;
                }
                if (rect.global.y < 0)
                {
                    diff.Y -= rect.global.y;
                }
                else if (rect.global.y + rect.global.height > height)
                {
                    diff.Y -= rect.global.y + rect.global.height - height;
                }
                if (rect.absolute_position)
                {
                    control.Location_local += diff;
                }
                else
                {
                    control.Location_local += diff / control.Zoom;
                }
            }
        }
        /// <summary>
        /// Shared state of a dropdown: the option list, the selected index, the parent that opens
        /// it and the popup control. Listeners react through OnSelect and OnToggle.
        /// </summary>
        public class DropdownSettings
        {
            public string[] Options { get; private set; }

            public int Selected { get; private set; }

            public string Selected_option => Options[Selected];

            public IControl parent;

            public IControl control;

            public DropdownSettings(string[] options, int selected)
            {
                Options = options;
                Selected = selected;
            }

            /// <summary>
            /// Stores id and notifies OnSelect with it.
            /// </summary>
            public void SetSelection(int id)
            {
                Selected = id;
                OnSelect?.Invoke(id);
            }

            public void Toggle()
            {
                OnToggle?.Invoke();
            }

            /// <summary>
            /// Subscribes a handler that re-centres control under parent after each size change of
            /// control, so control must be set before this call.
            /// </summary>
            public void PositionToParent()
            {
                control.OnSizeChange += () =>
                {
                    ControlPlacement.MoveBellowMiddleControl(parent, control);
                };
            }

            public void Close()
            {
                control?.Close();
            }

            /// <summary>
            /// Counts only while the mouse holds one of the buttons in parent.button. The hit test
            /// uses the collision rectangle, which includes margins.
            /// </summary>
            public bool CollidesWithParent()
            {
                if (parent.Ui != null && (parent.button & parent.Ui.Mouse.Button) != 0)
                {
                    return parent.GetRectangleGlobal().CollisionRectangle.Intersects(parent.Ui.Mouse.Position.X, parent.Ui.Mouse.Position.Y);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Same hit test on the popup control, with no button check.
            /// </summary>
            public bool CollidesWithControl()
            {
                return control.GetRectangleGlobal().CollisionRectangle.Intersects(control.Ui.Mouse.Position.X, control.Ui.Mouse.Position.Y);
            }

            public event Action<int> OnSelect;
            public event Action OnToggle;
        }
        /// <summary>
        /// An item with a numeric id and a display name, plus an optional control, tooltip builder
        /// and colour. Smaller orders items by name.
        /// </summary>
        public class IdItem
        {
            public int id;
            public string name;

            public IControl control;
            public Action<IControl> tooltip;

            public Color? color;

            public IdItem(int id, string name)
            {
                this.id = id;
                this.name = name;
            }

            public IdItem(int id, string name, Action<IControl> tooltip) : this(id, name)
            {
                this.tooltip = tooltip;
            }

            public static bool Smaller(IdItem a, IdItem b)
            {
                return Smaller(a.name, b.name);
            }

            /// <summary>
            /// Natural ordering: a run of digits compares by value, so "item2" comes before
            /// "item10". Runs of equal value move on past the digits; if one string ends there, the
            /// shorter string is smaller.
            /// </summary>
            public static bool Smaller(string a, string b)
            {
                int end = a.Length < b.Length ? a.Length : b.Length;
                for (int i = 0; i < end; i++)
                {
                    // For example, "item2" and "item10" both reach digits at index 4; the values 2
                    // and 10 are compared, so "item2" is smaller.
                    if (char.IsDigit(a[i]) && char.IsDigit(b[i]))
                    {
                        int result = CompareNumbers(a, b, i);
                        if (result != 0)
                        {
                            return result < 0;
                        }
                        // Only a's digit run is stepped over, since the values were found equal at
                        // this index.
                        while (i < end && char.IsDigit(a[i]))
                        {
                            i++;
                        }
                        if (i == end)
                        {
                            return a.Length < b.Length;
                        }
                    }
                    if (a[i] != b[i])
                    {
                        return a[i] < b[i];
                    }
                }
                // One string is the start of the other, so the shorter one is smaller.
                return a.Length < b.Length;
            }

            private static int CompareNumbers(string a, string b, int pos)
            {
                int numA = GetNumber(a, pos);
                int numB = GetNumber(b, pos);
                // The sign of the difference gives the order, and zero means the values match.
                return numA - numB;
            }

            /// <summary>
            /// Reads consecutive numeric characters from pos as a base-10 value: "042" gives 42,
            /// and a position past the end gives 0.
            /// </summary>
            private static int GetNumber(string text, int pos)
            {
                int result = 0;
                while (text.Length > pos && char.IsNumber(text[pos]))
                {
                    result = result * 10 + text[pos++] - '0';
                }
                return result;
            }
        }
        /// <summary>
        /// A menu entry that also carries an icon sprite.
        /// </summary>
        public class MenuIconItem : MenuItem
        {
            public MenuIconItem(Action<IControl> action, string name, ISpriteUI icon) : base(action, name)
            {
                this.icon = icon;
            }

            public ISpriteUI icon;
        }
        /// <summary>
        /// A menu entry pairing a label with an action that receives a control.
        /// </summary>
        public class MenuItem
        {
            public MenuItem(Action<IControl> action, string name)
            {
                this.action = action;
                this.name = name;
            }

            public Action<IControl> action;
            public string name;
        }
    }
}

/*
 * A horizontal value slider built on Button, with a knob as its content; the knob's left margin
 * places it along the track by Percent. A press locks the mouse to the slider and stores the
 * value. While the button is held, horizontal mouse travel since the press, scaled by precision,
 * becomes a change over the usable width (track less both borders). That change goes through
 * Value, which clamps and may snap to steps. Each real value change moves the knob, raises
 * OnValueChange and requests a redraw.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Drawing;
using STVisual.Utility;
using System;

namespace JALVOTRO.UI.Control
{
    public class Slider : Button
    {
        private float max = 1;
        private float min;
        private float val;
        private float steps;
        /// <summary>
        /// Multiplies mouse travel, so 0.5 halves drag sensitivity.
        /// </summary>
        public float precision = 1;

        /// <summary>
        /// Value at press; drags add to it, not to the current value.
        /// </summary>
        private float val_buffer;
        /// <summary>
        /// X is the left inset and Y the right inset, bounding where the knob's center can go.
        /// </summary>
        private Vector2 border;

        public ControlContainer knob;
        public bool ignore_zoom_for_control = false;

        /// <summary>
        /// 0 at min and 1 at max; for example min 10, max 30 and value 15 give 0.25.
        /// </summary>
        public float Percent => (val - min) / (max - min);

        public float Value
        {
            get => val;
            set
            {
                // Clamped to [min, max] before snapping. For example, with steps 4, 0.6 becomes
                // (int)(2.9) / 4 = 0.5. Steps count from min, and a step past max gives max.
                float new_value = value < max ? (value > min ? value : min) : max;

                if (steps > 0)
                    new_value = Math.Min(min + (int)((new_value - min) * steps + 0.5f) / steps, max);

                if (val == new_value)
                    return;

                val = new_value;
                ValueChange();
                MakeDirtyDraw();
            }
        }

        /// <summary>
        /// Setting steps doesn't snap the current value; the next Value set does.
        /// </summary>
        public float Steps
        {
            get => steps;
            set
            {
                if (steps == value)
                    return;

                steps = value;

                ValueChange();
                MakeDirtyDraw();
            }
        }

        /// <summary>
        /// Raising min pulls the value up through the Value setter, which raises OnValueChange on a
        /// change; dirty_size forces a relayout.
        /// </summary>
        public float MinValue
        {
            get => min;
            set
            {
                if (min == value)
                    return;

                min = value;
                Value = Value < min ? min : Value;

                dirty_size = true;
            }
        }

        public float MaxValue
        {
            get => max;
            set
            {
                if (max == value)
                    return;

                max = value;
                Value = Value > max ? max : Value;

                dirty_size = true;

            }
        }

        public Vector2 Border
        {
            get => border;
            set
            {
                if (border == value)
                    return;

                border = value;
                dirty_size = true;
            }
        }

        internal virtual void ValueChange()
        {
            content.Margin_local = new(Knob_margin, 0, 0, 0);
            OnValueChange?.Invoke();
        }

        public event Action OnValueChange;

        public Slider(ContentRectangle rectangle, Vector2 knob_size, ISpriteUI graphics, ISpriteUI graphics_knob = null) : base(rectangle, graphics)
        {
            if (graphics_knob != null)
                knob = new Panel(new(0, 0, knob_size.X, knob_size.Y), graphics_knob);
            else
                knob = new ControlContainer(new(0, 0, knob_size.X, knob_size.Y));

            knob.vertical_alignment = VerticalAlignment.Center;

            // Release still counts when the pointer has left the slider; the hidden knob lets hits
            // reach the slider.
            require_collision_for_mouse_release = false;
            knob.Mouse_visible = false;

            TransferContent(knob);
        }

        protected override void DoUpdateSize(ContentRectangle? reference = null)
        {
            base.DoUpdateSize(reference);
            content.Margin_local = new(Knob_margin, 0, 0, 0);
        }

        #region Internal Methods

        internal override void MousePress(Mouse mouse)
        {
            base.MousePress(mouse);

            knob?.MousePress(mouse);

            // MouseHold changes the value only while this lock is set.
            mouse.control_lock = true;
            val_buffer = val;
        }

        internal override void MouseRelease(Mouse mouse)
        {
            base.MouseRelease(mouse);

            knob?.MouseRelease(mouse);

            mouse.control_lock = false;
        }

        internal override void MouseHold(Mouse mouse)
        {
            base.MouseHold(mouse);

            knob?.MouseHold(mouse);

            if (!mouse.control_lock)
                return;

            // Example with precision 1, track 220, borders 10 and 10, min 0, max 100: dragging 50
            // px right adds 50 / 200 * 100 = 25. The other branch scales borders by Zoom, since
            // global width and mouse travel are in screen pixels.
            float diff = (mouse.Position.X - mouse.Pressed_position.X) * precision;

            if (ignore_zoom_for_control)
            {
                Value = val_buffer + (diff / (rectangle.local.width - border.X - border.Y)) * (max - min);
            }
            else
            {
                Value = val_buffer + (diff / (rectangle.@global.width - (border.X + border.Y) * Zoom))
                    * (max - min);
            }
        }

        #endregion Internal Methods

        /// <summary>
        /// Example with width 220, zoom 1, borders 10 and 10, knob 20 wide and Percent 0.5: 100 -
        /// 10 + 10 = 100, so the knob spans 100 to 120 and is centered at 110.
        /// </summary>
        private float Knob_margin => Percent * ((rectangle.local.width / content.Zoom_local) - border.X - border.Y) - content.Size_local.X / 2 + border.X;
    }
}

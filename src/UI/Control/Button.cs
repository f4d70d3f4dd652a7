/*
 * Turns a Panel into a clickable button whose visual state follows the mouse: entering sets Hover,
 * pressing sets Pressed, releasing sets Released, and leaving resets it to Enabled. A click fires
 * OnButtonPress from either the press or the release, chosen by button_press_on_release. Every
 * real state change marks the control for redraw and raises OnStateChange. A disabled button
 * ignores enter, press and release.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.UI.Control
{
    public class Button : Panel
    {
        private bool enabled = true;

        /// <summary>
        /// When true, OnButtonPress fires from MouseRelease; when false, it fires from MousePress.
        /// It never fires from both.
        /// </summary>
        public bool button_press_on_release = true;

        public Button(ContentRectangle rectangle, ISpriteUI graphics) : base(rectangle, graphics)
        {
            require_collision_for_mouse_release = true;
        }

        private State state;

        public ControlEvent OnButtonPress;
        public ControlEvent OnEnabled;
        public ControlEvent OnDisabled;
        public ControlEvent OnStateChange;

        public State Current_state
        {
            get => state;
            set
            {
                // Assigning the current state again is ignored, so no redraw or event follows.
                if (state != value)
                {
                    state = value;
                    StateChange();
                }
            }
        }

        public bool Enabled
        {
            get => enabled;
            set
            {
                if (enabled == value)
                {
                    return;
                }
                enabled = value;
                Mouse_visible = enabled;
                if (enabled)
                {
                    OnEnabled.Invoke();
                }
                else
                {
                    // Disabling resets the visual state to the resting Enabled value, so a
                    // disabled button is not left showing Hover or Pressed.
                    Current_state = State.Enabled;
                    OnDisabled.Invoke();
                }
            }
        }

        internal override void MouseEnter(Mouse mouse)
        {
            if (!enabled)
            {
                return;
            }
            Current_state = State.Hover;
            base.MouseEnter(mouse);
        }

        internal override void MouseLeave(Mouse mouse)
        {
            // This runs even when the button is disabled, so leaving always restores the resting
            // state.
            Current_state = State.Enabled;
            base.MouseLeave(mouse);
        }

        internal override void MouseRelease(Mouse mouse)
        {
            if (!enabled)
            {
                return;
            }
            Current_state = State.Released;
            if (button_press_on_release)
            {
                OnButtonPress.Invoke();
            }
            base.MouseRelease(mouse);
        }

        internal override void MousePress(Mouse mouse)
        {
            if (!enabled)
            {
                return;
            }
            Current_state = State.Pressed;
            if (!button_press_on_release)
            {
                OnButtonPress.Invoke();
            }
            base.MousePress(mouse);
        }

        internal virtual void StateChange()
        {
            // Marks the control for redraw before notifying listeners.
            MakeDirtyDraw();
            OnStateChange.Invoke();
        }

        public enum State
        {
            Enabled, Hover, Pressed, Released
        }
    }
}

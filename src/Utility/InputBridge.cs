/*
 * Merges the attached mouse and touch devices into one pointer with a shared position, scroll,
 * button and KeyState that steps Up, Pressed, Holding, Released. Each Update first polls every
 * attached device, then runs the apply steps in the order their devices were attached, so with
 * both attached the later one's values win. The keyboard is polled here but has no apply step.
 * After the apply steps, Idle_time grows while the pointer rests and resets on any movement, press
 * or scroll. Touch input reads it to turn a quick second tap into a right press.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.UI;
using System;
using System.Collections.Generic;

namespace JALVOTRO.Utility {
    public class InputBridge {
        public Vector2 Position { get; private set; }
        public Vector2 Position_pressed { get; private set; }
        public KeyState State { get; private set; }
        public MouseButton Button { get; private set; }
        public float Pressed_time { get; private set; }
        public float Idle_time { get; private set; }
        public float Scroll { get; private set; }

        public float Touch_distance { get; private set; }
        public float Touch_distance_delta { get; private set; }
        public int Touches { get; private set; }

        /// <summary>
        /// A press counts as a double tap when it comes with less than this much accumulated idle
        /// time and lies closer than double_touch_distance pixels to the previous press position.
        /// </summary>
        public const float double_touch_threshold = 3f;
        public const float double_touch_distance = 100f;

        /// <summary>
        /// Apply steps run on each Update in attach order; only mouse and touch add one.
        /// </summary>
        private List<Action<float>> order;
        private InputMouse mouse;
        private InputTouch touch;
        private InputKey key;

        public InputMouse Mouse => mouse;
        public InputKey Key => key;
        public InputTouch Touch => touch;

        public InputBridge() {
            order = new List<Action<float>>();
        }

        /// <summary>
        /// speed is added to Pressed_time and Idle_time, so both are sums of speed rather than
        /// frame counts.
        /// </summary>
        public void Update(Rectangle bounds, bool is_active, float speed) {
            mouse?.Update(bounds, is_active);
            touch?.Update(bounds, is_active);
            key?.Update(is_active, speed);

            // Position before the apply steps, compared afterwards to tell whether the pointer
            // moved this frame.
            var last = Position;

            for (int i = 0; i < order.Count; i++) {
                order[i](speed);
            }

            // The Released frame also resets the idle time, because State is not Up then.
            if (last == Position && State == KeyState.Up && Scroll == 0) {
                Idle_time += speed;
            } else {
                Idle_time = 0;
            }
        }

        /// <summary>
        /// Each device may be attached once; a second attach throws instead of adding a duplicate
        /// apply step.
        /// </summary>
        public void Attach(InputMouse mouse) {
            if (this.mouse != null) {
                throw new InvalidOperationException("InputMouse is already attached.");
            }
            this.mouse = mouse;
            order.Add(ApplyMouse);
        }

        public void Attach(InputTouch touch) {
            if (this.touch != null) {
                throw new InvalidOperationException("InputTouch is already attached.");
            }
            this.touch = touch;
            order.Add(ApplyTouch);
        }

        /// <summary>
        /// The keyboard gets no apply step, so it never changes Position, State or Idle_time.
        /// </summary>
        public void Attach(InputKey key) {
            if (this.key != null) {
                throw new InvalidOperationException("InputKey is already attached.");
            }
            this.key = key;
        }

        /// <summary>
        /// A press is only taken on the single frame a device button reads Pressed, with left
        /// winning over middle and middle over right when several start together.
        /// </summary>
        void ApplyMouse(float speed) {
            Position = mouse.mouse_screen;
            Scroll = mouse.scroll_wheel;

            switch (State) {
                case KeyState.Up:
                    if (mouse.left == KeyState.Pressed) {
                        State = KeyState.Pressed;
                        Position_pressed = mouse.mouse_screen_left;
                        Button = MouseButton.Left;
                    } else if (mouse.middle == KeyState.Pressed) {
                        State = KeyState.Pressed;
                        Position_pressed = mouse.mouse_screen_middle;
                        Button = MouseButton.Middle;
                    } else if (mouse.right == KeyState.Pressed) {
                        State = KeyState.Pressed;
                        Position_pressed = mouse.mouse_screen_right;
                        Button = MouseButton.Right;
                    }
                    break;
                // Only the button that started the press is followed; other buttons are ignored
                // until release. Pressed_time grows from the frame after the press.
                case KeyState.Pressed:
                    Pressed_time += speed;
                    if ((Button == MouseButton.Left && mouse.left == KeyState.Holding) ||
                        (Button == MouseButton.Middle && mouse.middle == KeyState.Holding) ||
                        (Button == MouseButton.Right && mouse.right == KeyState.Holding)) {
                        State = KeyState.Holding;
                    } else {
                        State = KeyState.Released;
                    }
                    break;
                case KeyState.Holding:
                    Pressed_time += speed;
                    if ((Button == MouseButton.Left && mouse.left != KeyState.Holding) ||
                        (Button == MouseButton.Middle && mouse.middle != KeyState.Holding) ||
                        (Button == MouseButton.Right && mouse.right != KeyState.Holding)) {
                        State = KeyState.Released;
                    }
                    break;
                // Callers see the full Pressed_time on the frame State reads Released; it is
                // cleared on the next step. A new press in that step goes straight to Pressed
                // without passing through Up.
                case KeyState.Released:
                    Pressed_time = 0;
                    if (mouse.left == KeyState.Pressed) {
                        State = KeyState.Pressed;
                        Position_pressed = mouse.mouse_screen_left;
                        Button = MouseButton.Left;
                    } else if (mouse.middle == KeyState.Pressed) {
                        State = KeyState.Pressed;
                        Position_pressed = mouse.mouse_screen_middle;
                        Button = MouseButton.Middle;
                    } else if (mouse.right == KeyState.Pressed) {
                        State = KeyState.Pressed;
                        Position_pressed = mouse.mouse_screen_right;
                        Button = MouseButton.Right;
                    } else {
                        State = KeyState.Up;
                    }
                    break;
            }
        }

        /// <summary>
        /// Touch feeds the same state machine from a single contact state; Button is chosen by tap
        /// timing and distance instead of by which button was used.
        /// </summary>
        void ApplyTouch(float speed) {
            Position = touch.Position;
            Touches = touch.Touches;
            Touch_distance = touch.Distance;
            // A null distance change reads as 0.
            Touch_distance_delta = touch.Distance_delta ?? 0;

            switch (State) {
                case KeyState.Up:
                    if (touch.State == KeyState.Pressed) {
                        State = KeyState.Pressed;
                        // Idle_time still holds last frame's value here. Example: with Idle_time
                        // 1.5 and the new touch 40 pixels from Position_pressed, both limits hold
                        // and the press becomes Right; with Idle_time 3 or a distance of 100 it
                        // stays Left.
                        if (Idle_time < double_touch_threshold && (Vector2.Distance(Position_pressed, Position) < double_touch_distance)) {
                            Button = MouseButton.Right;
                        } else {
                            Button = MouseButton.Left;
                        }
                        Position_pressed = Position;
                    }
                    break;
                case KeyState.Pressed:
                    Pressed_time += speed;
                    if (touch.State == KeyState.Holding) {
                        // Position_pressed moves to where the touch settled into holding, which is
                        // the point the next tap is measured against.
                        Position_pressed = Position;
                        State = KeyState.Holding;
                    } else {
                        State = KeyState.Released;
                    }
                    break;
                case KeyState.Holding:
                    Pressed_time += speed;
                    if (touch.State != KeyState.Holding) {
                        State = KeyState.Released;
                    }
                    break;
                case KeyState.Released:
                    Pressed_time = 0;
                    if (touch.State == KeyState.Pressed) {
                        // As in the Up branch, a re-press straight from Released checks the time and
                        // the distance.
                        if (Idle_time < double_touch_threshold && (Vector2.Distance(Position_pressed, Position) < double_touch_distance)) {
                            Button = MouseButton.Right;
                        } else {
                            Button = MouseButton.Left;
                        }
                        Position_pressed = Position;
                        State = KeyState.Pressed;
                    } else {
                        State = KeyState.Up;
                    }
                    break;
            }
        }
    }
}

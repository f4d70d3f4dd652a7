/*
 * Polls keyboard, gamepad and mouse once per frame and turns each raw down or up reading into a
 * KeyState that steps Up, Pressed, Holding, Released through InputKey.NextState, so Pressed and
 * Released each last one update. InputKey maps configured bindings, with their required modifiers,
 * onto action ids, and also owns a gamepad tracker and an InputKeyCollection. The collection keeps
 * every physically held key as a PressedKeyData entry carrying its own state and held time, in one
 * of two lists split by char value. InputMouse derives button states, click positions, scroll and
 * idle frames, with trigger emulation and a cancel rule for the left button. Queries read the
 * state left by the last Update, so they belong after it in each frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using STVisual.Utility;

namespace JALVOTRO.Utility {
    /// <summary>
    /// Buttons[i] holds the state of values[i]; both come from the same enum listing, so the
    /// indexes line up.
    /// </summary>
    public class InputGamePad {
        static readonly Buttons[] values = (Buttons[])typeof(Buttons).GetEnumValues();

        public KeyState[] Buttons { get; private set; }

        /// <summary>
        /// These are public fields rather than properties, so Update called on them changes the
        /// stored struct instead of a copy.
        /// </summary>
        public VectorPast thumb_stick_left, thumb_stick_right;
        public FloatPast trigger_left, trigger_right;

        public InputGamePad() {
            Buttons = new KeyState[typeof(Buttons).GetEnumValues().Length];
            thumb_stick_left = new VectorPast();
            thumb_stick_right = new VectorPast();
            trigger_left = new FloatPast();
            trigger_right = new FloatPast();
        }
        /// <summary>
        /// id is the player index passed to GamePad.GetState. Sticks and triggers keep this and the
        /// previous reading, and each button is stepped once.
        /// </summary>
        public void Update(int id) {
            var pad = GamePad.GetState(id);
            thumb_stick_left.Update(pad.ThumbSticks.Left);
            thumb_stick_right.Update(pad.ThumbSticks.Right);
            trigger_left.Update(pad.Triggers.Left);
            trigger_right.Update(pad.Triggers.Right);

            for (int i = 0; i < Buttons.Length; i++) {
                InputKey.NextState(ref Buttons[i], pad.IsButtonDown(values[i]));
            }
        }
        /// <summary>
        /// Only button states are reset; stick and trigger readings keep their last values. Buttons
        /// drop to Up without a Released step.
        /// </summary>
        public void Clear() {
            for (int i = 0; i < Buttons.Length; i++) {
                Buttons[i] = KeyState.Up;
            }
        }
        /// <summary>
        /// Asking for Holding also matches the Pressed frame, so a holding check is true from the
        /// first frame. Other states need an exact match.
        /// </summary>
        public bool GetButton(Buttons button, KeyState state) {
            int id = GetID(button);
            if (Buttons[id] == state || (state == KeyState.Holding && Buttons[id] == KeyState.Pressed)) {
                return true;
            }
            return false;
        }
        public KeyState GetButtonState(Buttons button) {
            return Buttons[GetID(button)];
        }
        /// <summary>
        /// Linear search over the enum listing. A value not in the listing, such as a combination
        /// of flags, falls back to index 0 and so reads the first listed button.
        /// </summary>
        private static int GetID(Buttons button) {
            for (int i = 0; i < values.Length; i++) {
                if (values[i] == button) {
                    return i;
                }
            }
            return 0;
        }
        /// <summary>
        /// Delta is the change between the last two Update calls, e.g. past (0.2, 0) and current
        /// (0.5, 0) give (0.3, 0). Converts implicitly to current.
        /// </summary>
        public struct VectorPast {
            public Vector2 current, past;
            public Vector2 Delta => current - past;

            public void Update(Vector2 value) {
                past = current;
                current = value;
            }
            public static implicit operator Vector2(VectorPast value) {
                return value.current;
            }
        }
        /// <summary>
        /// Same as VectorPast for a single value; a trigger reading 0.4 after 1.0 gives a Delta of
        /// -0.6.
        /// </summary>
        public struct FloatPast {
            public float current, past;
            public float Delta => current - past;

            public void Update(float value) {
                past = current;
                current = value;
            }
            public static implicit operator float(FloatPast value) {
                return value.current;
            }
        }
    }
    /// <summary>
    /// Bindings live in keys, while states and pressed are indexed by each binding's id, so several
    /// bindings sharing an id drive one action state, and ids must stay below the length the arrays
    /// were made with.
    /// </summary>
    public class InputKey {
        protected KeyData[] keys;
        protected KeyState[] states;
        protected bool[] pressed;
        /// <summary>
        /// Array positions of bindings whose action went Released, kept until that binding's
        /// physical key is up; while kept, other bindings on the same key are pushed back to Up
        /// when they press.
        /// </summary>
        GrowArray<int> released;

        InputKeyCollection input_collection;
        KeyTyping typing;

        public InputGamePad Game_pad { get; private set; }
        public KeyData[] Key_data => keys;

        public bool Shift => input_collection.Shift;
        public bool Alt => input_collection.Alt;
        public bool Ctrl => input_collection.Ctrl;
        public bool Caps_lock => input_collection.Caps_lock;

        /// <summary>
        /// array_id is set to each binding's position, overwriting whatever the caller put there.
        /// </summary>
        public InputKey(KeyData[] keys) {
            this.keys = keys;
            states = new KeyState[keys.Length];
            pressed = new bool[states.Length];
            released = new GrowArray<int>(8);
            Game_pad = new InputGamePad();
            for (int i = 0; i < keys.Length; i++) {
                keys[i].array_id = i;
            }
            input_collection = new InputKeyCollection();
        }

        /// <summary>
        /// Until this runs, the typing queries fall back to the collection's typing list.
        /// </summary>
        public void InitialiseTyping(Game game) {
            typing = new KeyTyping(game);
        }

        public KeyData[] GetKeysCopy() {
            KeyData[] result = new KeyData[keys.Length];
            for (int i = 0; i < result.Length; i++) {
                result[i] = keys[i];
            }
            return result;
        }
        /// <summary>
        /// Overwrites bindings by position and renumbers array_id on the given array; the given
        /// array must not be longer than keys.
        /// </summary>
        public void RevertKeys(KeyData[] keys) {
            for (int i = 0; i < keys.Length; i++) {
                keys[i].array_id = i;
                this.keys[i] = keys[i];
            }
        }

        /// <summary>
        /// repeat picks among bindings sharing id: 0 is the first match, 1 the second, and so on.
        /// With no such match a new KeyData is returned.
        /// </summary>
        public KeyData GetKeyData(int id, int repeat = 0) {
            for (int i = 0; i < keys.Length; i++) {
                if (keys[i].id == id) {
                    if (repeat == 0) {
                        return keys[i];
                    }
                    repeat--;
                }
            }
            return new KeyData();
        }
        /// <summary>
        /// id here is an array position, not a binding id.
        /// </summary>
        public KeyData GetKeyDataByArrayid(int id) {
            return keys[id];
        }
        /// <summary>
        /// Replaces the repeat-th binding with the same id. When there are fewer matches, data is
        /// appended as the new last binding with array_id set to its position, and keys is replaced
        /// by the larger array.
        /// </summary>
        public void SetKeyData(KeyData data, int repeat = 0) {
            for (int i = 0; i < keys.Length; i++) {
                if (keys[i].id == data.id) {
                    if (repeat == 0) {
                        keys[i] = data;
                        return;
                    }
                    repeat--;
                }
            }
            var new_keys = new KeyData[keys.Length + 1];
            keys.CopyTo(new_keys, 0);
            data.array_id = keys.Length;
            new_keys[keys.Length] = data;
            keys = new_keys;
        }

        /// <summary>
        /// The collection and modifier flags are refreshed first because the binding checks below
        /// read Shift, Ctrl and Alt. The released list is pruned against this keyboard state before
        /// new entries are added.
        /// </summary>
        public void Update(bool is_active, float frame_time) {
            var state = Keyboard.GetState();
            input_collection.Update(state, frame_time);
            typing?.Update();

            // Walks backward so RemoveAt does not skip the next entry.
            for (int i = released.Count - 1; i >= 0; i--) {
                if (!state.IsKeyDown(keys[released[i]].key)) {
                    released.RemoveAt(i);
                }
            }

            if (is_active) {
                Game_pad.Update(0);
                for (int i = 0; i < keys.Length; i++) {
                    // A key of 0 marks an unbound binding, which is skipped.
                    if (keys[i].key != 0) {
                        var value = state.IsKeyDown(keys[i].key);
                        if (value) {
                            // Modifiers must match exactly: a binding without shift does not fire
                            // while Shift is down, and alt must equal Alt as well.
                            value = !(keys[i].shift ^ Shift) && !(keys[i].ctrl ^ Ctrl) && keys[i].alt == Alt;
                        }
                        // OR, so that any one binding for the id keeps the action down.
                        pressed[keys[i].id] |= value;
                    }
                }
                for (int i = 0; i < states.Length; i++) {
                    NextState(ref states[i], pressed[i]);
                }
                for (int i = 0; i < keys.Length; i++) {
                    if (states[keys[i].id] == KeyState.Released) {
                        released.Add(i);
                    }
                }
                // Example: Ctrl+S bound to one id and S alone bound to another. Letting go of Ctrl
                // while S stays down releases the first; the second now matches and reads Pressed,
                // but is put back to Up each frame until S is let go, so it never reaches Holding.
                for (int i = 0; i < released.Count; i++) {
                    for (int j = 0; j < keys.Length; j++) {
                        if (j != released[i] && keys[j].key == keys[released[i]].key && states[keys[j].id] == KeyState.Pressed) {
                            states[keys[j].id] = KeyState.Up;
                        }
                    }
                }
            } else {
                // While inactive, every action drops to Up with no Released frame.
                Game_pad.Clear();
                for (int i = 0; i < keys.Length; i++) {
                    states[keys[i].id] = KeyState.Up;
                }
            }

            // Cleared so the next frame's OR starts from nothing.
            for (int i = 0; i < pressed.Length; i++) {
                pressed[i] = false;
            }
        }

        /// <summary>
        /// Returns the label of the first binding with this id, with capitalised modifiers, or "?"
        /// if there is none.
        /// </summary>
        public string GetKey(int id) {
            for (int i = 0; i < keys.Length; i++) {
                if (keys[i].id == id) {
                    return GetKeyString(keys[i], true);
                }
            }
            return "?";
        }
        /// <summary>
        /// id is used as an array position; setting key to 0 unbinds that entry so Update skips it.
        /// </summary>
        public void RemoveKey(int id) {
            keys[id].key = 0;
        }
        /// <summary>
        /// Digit keys lose the enum's leading letter, so D5 gives "5". Each modifier is put in
        /// front of the text so far, so shift, alt and ctrl together give "Ctrl + Alt + Shift + 5"
        /// when capital is set, and lower case otherwise.
        /// </summary>
        public static string GetKeyString(KeyData key, bool capital = false) {
            string value = key.key.ToString();
            if (key.key >= Keys.D0 && key.key <= Keys.D9) {
                value = value[1].ToString();
            }
            if (capital) {
                if (key.shift) {
                    value = "Shift + " + value;
                }
                if (key.alt) {
                    value = "Alt + " + value;
                }
                if (key.ctrl) {
                    value = "Ctrl + " + value;
                }
            } else {
                if (key.shift) {
                    value = "shift + " + value;
                }
                if (key.alt) {
                    value = "alt + " + value;
                }
                if (key.ctrl) {
                    value = "ctrl + " + value;
                }
            }
            return value;
        }

        /// <summary>
        /// Every tracker here steps through this: Up goes to Pressed on down, Pressed to Holding or
        /// Released, Holding to Released on up, and Released to Pressed or Up. Pressed and Released
        /// therefore last one call each, and a key that is down again on its Released step goes
        /// straight back to Pressed.
        /// </summary>
        public static void NextState(ref KeyState key_state, bool down) {
            switch (key_state) {
                case KeyState.Up:
                    if (down) {
                        key_state = KeyState.Pressed;
                    }
                    break;
                case KeyState.Pressed:
                    if (down) {
                        key_state = KeyState.Holding;
                    } else {
                        key_state = KeyState.Released;
                    }
                    break;
                case KeyState.Holding:
                    if (!down) {
                        key_state = KeyState.Released;
                    }
                    break;
                case KeyState.Released:
                    if (down) {
                        key_state = KeyState.Pressed;
                    } else {
                        key_state = KeyState.Up;
                    }
                    break;
            }
        }

        /// <summary>
        /// id is an action id. Asking for Holding also matches Pressed, as in
        /// InputGamePad.GetButton.
        /// </summary>
        public bool GetKey(int id, KeyState state) {
            if (states[id] == state || (state == KeyState.Holding && states[id] == KeyState.Pressed)) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// True only while the action is down and some binding for it has exactly the current
        /// modifiers and a key that passes the raw-key repeat test below.
        /// </summary>
        public bool GetRepeatKey(int id, int frames = 30) {
            if (states[id] == KeyState.Holding || states[id] == KeyState.Pressed) {
                for (int i = 0; i < keys.Length; i++) {
                    if (keys[i].id == id) {
                        if (keys[i].ctrl == Ctrl && keys[i].alt == Alt && keys[i].shift == Shift && GetRepeatKey(keys[i].key, frames)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        public bool GetKey(Keys key, KeyState state) {
            // A key lands in only one of the non-typing and typing lists, depending on its char
            // value, so only that list is asked.
            return (InputKeyCollection.KeyTypeInRange((char)key) ? input_collection.GetTypeKeyState(key) : input_collection.GetKeyState(key)) == state;
        }
        public bool GetTypeKey(Keys key, KeyState state) {
            if (typing != null) {
                return typing.GetKeyState((char)key) == state;
            } else {
                return input_collection.GetTypeKeyState(key) == state;
            }
        }
        public bool GetTypeKey(char key, KeyState state) {
            if (typing != null) {
                return typing.GetKeyState(key) == state;
            } else {
                return input_collection.GetTypeKeyState(key) == state;
            }
        }
        /// <summary>
        /// Looks up the raw key in the non-typing list, then in the typing list. True on the press
        /// frame, and then on every frame once the key's accumulated held time reaches frames; with
        /// frame_time 1 and frames 30, that is from the 31st frame of holding.
        /// </summary>
        public bool GetRepeatKey(Keys key, int frames = 30) {
            var data = input_collection.GetKey(key);
            if (data == null) {
                data = input_collection.GetTypeKey(key);
            }
            if (data == null) {
                return false;
            }
            return data.State == KeyState.Pressed || data.Frames >= frames;
        }
        /// <summary>
        /// Returns the first matching non-typing key, else the first matching typing key, else
        /// null. A key also matches once it has been held for or_frames, whatever its state.
        /// </summary>
        public PressedKeyData GetKey(KeyState state, int or_frames = 30) {
            var result = input_collection.GetKey(state, or_frames);
            if (result == null) {
                return input_collection.GetTypeKey(state, or_frames);
            }
            return result;
        }
        /// <summary>
        /// Uses the typing handler once InitialiseTyping has run.
        /// </summary>
        public PressedKeyData GetTypeKey(KeyState state, int or_frames = 30) {
            if (typing != null) {
                return typing.GetKey(state, or_frames);
            } else {
                return input_collection.GetTypeKey(state, or_frames);
            }
        }
        /// <summary>
        /// Typing keys come first in the result, then the others.
        /// </summary>
        public GrowArray<PressedKeyData> GetKeys(KeyState state, int or_frames = 30) {
            return input_collection.GetKeys(state, or_frames);
        }
    }
    /// <summary>
    /// Tracks every physically held key, bound or not, with one PressedKeyData each, split into a
    /// typing and a non-typing list by char value.
    /// </summary>
    public class InputKeyCollection {
        GrowArray<PressedKeyData> type_keys, keys;

        public bool Shift { get; private set; }
        public bool Alt { get; private set; }
        public bool Ctrl { get; private set; }
        public bool Caps_lock { get; private set; }

        public InputKeyCollection() {
            type_keys = new GrowArray<PressedKeyData>(8);
            keys = new GrowArray<PressedKeyData>(8);
        }
        /// <summary>
        /// Each update marks all entries invalid, then presses every key still down, which marks it
        /// valid again or adds it. Entries left invalid step toward Up and are dropped once Up, so
        /// a let-go key shows Released for one update before it is removed.
        /// </summary>
        public void Update(KeyboardState state, float frame_time) {
            Caps_lock = state.CapsLock;
            Shift = state.IsKeyDown(Keys.LeftShift) | state.IsKeyDown(Keys.RightShift);
            Alt = state.IsKeyDown(Keys.LeftAlt) | state.IsKeyDown(Keys.RightAlt);
            Ctrl = state.IsKeyDown(Keys.LeftControl) | state.IsKeyDown(Keys.RightControl);
            InvalidateKeys();
            UpdatePressedKeys(state, frame_time);
            UpdateInvalidKeys();
        }

        public KeyState GetKeyState(Keys key) {
            return GetKeyState((char)key);
        }
        public KeyState GetTypeKeyState(Keys key) {
            return GetTypeKeyState((char)key);
        }
        public KeyState GetKeyState(char key) {
            for (int i = 0; i < keys.Count; i++) {
                if (keys[i].Char == key) {
                    return keys[i].State;
                }
            }
            return KeyState.Up;
        }
        public KeyState GetTypeKeyState(char key) {
            for (int i = 0; i < type_keys.Count; i++) {
                if (type_keys[i].Char == key) {
                    return type_keys[i].State;
                }
            }
            return KeyState.Up;
        }
        public PressedKeyData GetKey(Keys key) {
            for (int i = 0; i < keys.Count; i++) {
                if (keys[i].Key == key) {
                    return keys[i];
                }
            }
            return null;
        }
        public PressedKeyData GetTypeKey(Keys key) {
            for (int i = 0; i < type_keys.Count; i++) {
                if (type_keys[i].Key == key) {
                    return type_keys[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Defaults to 50 here, while the InputKey wrappers pass 30.
        /// </summary>
        public PressedKeyData GetKey(KeyState state, int or_frames = 50) {
            for (int i = 0; i < keys.Count; i++) {
                if (keys[i].State == state || keys[i].Frames >= or_frames) {
                    return keys[i];
                }
            }
            return null;
        }
        public PressedKeyData GetTypeKey(KeyState state, int or_frames = 50) {
            for (int i = 0; i < type_keys.Count; i++) {
                if (type_keys[i].State == state || type_keys[i].Frames >= or_frames) {
                    return type_keys[i];
                }
            }
            return null;
        }
        public GrowArray<PressedKeyData> GetKeys(KeyState state, int or_frames = 50) {
            var result = new GrowArray<PressedKeyData>(keys.Count + type_keys.Count);
            for (int i = 0; i < type_keys.Count; i++) {
                if (type_keys[i].State == state || type_keys[i].Frames >= or_frames) {
                    result.Add(type_keys[i]);
                }
            }
            for (int i = 0; i < keys.Count; i++) {
                if (keys[i].State == state || keys[i].Frames >= or_frames) {
                    result.Add(keys[i]);
                }
            }
            return result;
        }
        /// <summary>
        /// Each Keys value is cast to char and sorted by KeyTypeInRange: Enter (13) and Escape (27)
        /// go to keys, while Space (32), letters and also LeftShift (160) go to type_keys.
        /// </summary>
        private void UpdatePressedKeys(KeyboardState state, float frame_time) {
            foreach (var key in state.GetPressedKeys()) {
                char value = (char)key;
                if (KeyTypeInRange(value)) {
                    UpdateKeys(type_keys, value, frame_time);
                } else {
                    UpdateKeys(keys, value, frame_time);
                }
            }
        }
        //space is the earliest key that writes a char, review asciitable
        public static bool KeyTypeInRange(char key) {
            return key >= ' ';
        }
        /// <summary>
        /// Entries are matched by char; an unseen key starts as Pressed with Frames 0.
        /// </summary>
        private void UpdateKeys(GrowArray<PressedKeyData> keys, char key, float frame_time) {
            for (int i = 0; i < keys.Count; i++) {
                if (keys[i].Char == key) {
                    keys[i].Press(frame_time);
                    return;
                }
            }
            keys.Add(new PressedKeyData(key, KeyState.Pressed));
        }
        private void InvalidateKeys() {
            InvalidateKeys(keys);
            InvalidateKeys(type_keys);
        }
        private void InvalidateKeys(GrowArray<PressedKeyData> keys) {
            for (int i = 0; i < keys.Count; i++) {
                keys[i].Invalidate();
            }
        }
        private void UpdateInvalidKeys() {
            UpdateInvalidKeys(keys);
            UpdateInvalidKeys(type_keys);
        }
        /// <summary>
        /// Walks backward so removal is safe. Release moves Holding to Released and Released to Up,
        /// and only entries that reach Up are removed.
        /// </summary>
        private void UpdateInvalidKeys(GrowArray<PressedKeyData> keys) {
            for (int i = keys.Count - 1; i >= 0; i--) {
                if (!keys[i].valid) {
                    keys[i].Release();
                    if (keys[i].State == KeyState.Up) {
                        keys.RemoveAt(i);
                    }
                }
            }
        }
    }
    /// <summary>
    /// valid is the collection's per-update marker of whether the key was seen down.
    /// </summary>
    public class PressedKeyData {
        internal bool valid;
        public char Char { get; private set; }
        public KeyState State { get; private set; }
        public Keys Key => (Keys)Char;
        public float Frames { get; private set; }

        public PressedKeyData(char character, KeyState state) {
            Char = character;
            State = state;
            valid = true;
        }
        /// <summary>
        /// State is stepped through a local because a property cannot be passed by ref. Frames
        /// grows by frame_time on each update after the first, so it is held time rather than a
        /// count.
        /// </summary>
        internal void Press(float frame_time) {
            KeyState state = State;
            InputKey.NextState(ref state, true);
            Frames += frame_time;
            State = state;
            valid = true;
        }
        internal void Release() {
            KeyState state = State;
            InputKey.NextState(ref state, false);
            State = state;
            valid = true;
        }
        internal void Invalidate() {
            valid = false;
        }
    }
    /// <summary>
    /// Builds mouse button states from the real mouse or from a synthetic MouseState, with the
    /// gamepad right trigger acting as the left button and the left trigger as the right button.
    /// </summary>
    public class InputMouse {
        MouseState state;
        int last_scroll_value;
        public int idle_frames;
        public int scroll_wheel;
        public bool gamepad_override;
        public KeyState left, right, middle, back, forward;
        public bool left_cancel, left_cancel_this_frame, right_cancel, middle_cancel;

        Vector2 mouse_screen_raw_last;
        public Vector2 mouse_screen_raw, mouse_screen, mouse_screen_left, mouse_screen_right, mouse_screen_middle;

        /// <summary>
        /// Reads the wheel once so the first scroll delta is measured from the current value, not
        /// from zero.
        /// </summary>
        public InputMouse() {
            state = Mouse.GetState();
            last_scroll_value = state.ScrollWheelValue;
        }
        /// <summary>
        /// These synthetic updates reuse the current position and go through Update(MouseState),
        /// whose bounds only require a non-negative position and which counts as active. Each call
        /// steps the button once, so two PressLeft calls give Pressed then Holding, and a following
        /// Update() releases it.
        /// </summary>
        public void PressLeft() {
            Update(new MouseState((int)mouse_screen.X, (int)mouse_screen.Y, scroll_wheel, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
        }
        public void PressRight() {
            Update(new MouseState((int)mouse_screen.X, (int)mouse_screen.Y, scroll_wheel, ButtonState.Released, ButtonState.Released, ButtonState.Pressed, ButtonState.Released, ButtonState.Released));
        }
        public void Place(Vector2 position) {
            Update(new MouseState((int)position.X, (int)position.Y, scroll_wheel, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
        }
        public void Update() {
            Update(new MouseState((int)mouse_screen.X, (int)mouse_screen.Y, scroll_wheel, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
        }
        public void Update(MouseState state) {
            Update(state, new Rectangle(int.MinValue, int.MinValue, int.MaxValue, int.MaxValue), true);
        }
        public void Update(Rectangle bounds, bool is_active) {
            Update(Mouse.GetState(), bounds, is_active);
        }
        /// <summary>
        /// Off the window or inactive, every button drops to Up without a Released frame and the
        /// scroll baseline is reset. Otherwise buttons and scroll are updated before the idle
        /// check, which still compares against last frame's screen position, and the position is
        /// updated before click positions are taken from it.
        /// </summary>
        public void Update(MouseState state, Rectangle bounds, bool is_active) {
            this.state = state;
            if (!MouseOnWindow(bounds, is_active)) {
                ReleaseMouse();
                return;
            }
            UpdateState(bounds, is_active);
            CalculateIdleFrames();
            GetScreenPosition(bounds);
            GetPressedPositions();
            InputKey.NextState(ref back, state.XButton1 == ButtonState.Pressed);
            InputKey.NextState(ref forward, state.XButton2 == ButtonState.Pressed);
        }
        private void CalculateIdleFrames() {
            // Idle needs no movement since the last position, no scroll, and the three main
            // buttons Up.
            if (mouse_screen.X == state.Position.X && mouse_screen.Y == state.Position.Y && scroll_wheel == 0 && left == KeyState.Up && middle == KeyState.Up && right == KeyState.Up) {
                idle_frames++;
            } else {
                idle_frames = 0;
            }
        }
        /// <summary>
        /// With gamepad_override set and the real cursor unmoved since last frame, the left stick
        /// moves the position by up to 30 pixels per update: stick X 0.5 adds 15, and stick Y is
        /// subtracted because stick up is positive while screen Y grows downward. Any real mouse
        /// movement turns the override off. The result is clamped to 0..Width and 0..Height.
        /// </summary>
        private void GetScreenPosition(Rectangle bounds) {
            var value = mouse_screen_raw;
            if (gamepad_override) {
                if (mouse_screen_raw_last == state.Position.ToVector2()) {
                    var gamepad = GamePad.GetState(0);
                    value.X += gamepad.ThumbSticks.Left.X * 30;
                    value.Y -= gamepad.ThumbSticks.Left.Y * 30;
                } else {
                    gamepad_override = false;
                    value = state.Position.ToVector2();
                }
            } else {
                value = state.Position.ToVector2();
            }
            mouse_screen_raw = new Vector2(value.X, value.Y);
            mouse_screen.X = Math.Max(Math.Min(mouse_screen_raw.X, bounds.Width), 0);
            mouse_screen.Y = Math.Max(Math.Min(mouse_screen_raw.Y, bounds.Height), 0);
            mouse_screen_raw_last = state.Position.ToVector2();
        }
        /// <summary>
        /// Records where each button was first pressed; the positions keep that value until the
        /// next press.
        /// </summary>
        private void GetPressedPositions() {
            if (left == KeyState.Pressed) {
                mouse_screen_left = mouse_screen;
            }
            if (right == KeyState.Pressed) {
                mouse_screen_right = mouse_screen;
            }
            if (middle == KeyState.Pressed) {
                mouse_screen_middle = mouse_screen;
            }
        }
        private void UpdateState(Rectangle bounds, bool is_active) {
            left_cancel_this_frame = false;
            CheckForCancel();
            UpdateScrollWheel();
        }
        /// <summary>
        /// Left is stepped unless cancelled. It is cancelled while right is Holding (last frame's
        /// value, since right is stepped below), while the left trigger is down, or while the left
        /// button from an earlier cancel is still down. Cancelling forces left to Up, and
        /// left_cancel_this_frame marks only the first cancel frame. The cancel clears once the
        /// left button is up and the left trigger is released, and the next press then starts fresh
        /// from Up.
        /// </summary>
        private void CheckForCancel() {
            var pad = GamePad.GetState(0);
            if (!left_cancel) {
                var right_trigger = pad.IsButtonDown(Buttons.RightTrigger);
                InputKey.NextState(ref left, state.LeftButton == ButtonState.Pressed | right_trigger);
            }
            if (right == KeyState.Holding || pad.IsButtonDown(Buttons.LeftTrigger) || (left_cancel && state.LeftButton != ButtonState.Released)) {
                left = KeyState.Up;
                if (!left_cancel) {
                    left_cancel_this_frame = true;
                }
                left_cancel = true;
            } else if (left_cancel && state.LeftButton == ButtonState.Released && !pad.IsButtonDown(Buttons.LeftTrigger)) {
                left_cancel = false;
            }
            // While right_cancel or middle_cancel is true, that button's state is not stepped.
            if (!right_cancel) {
                InputKey.NextState(ref right, state.RightButton == ButtonState.Pressed || pad.IsButtonDown(Buttons.LeftTrigger));
            }
            if (!middle_cancel) {
                InputKey.NextState(ref middle, state.MiddleButton == ButtonState.Pressed);
            }
        }
        /// <summary>
        /// Delta since the last update, e.g. a reading of 240 after 120 gives 120.
        /// </summary>
        private void UpdateScrollWheel() {
            scroll_wheel = state.ScrollWheelValue - last_scroll_value;
            last_scroll_value = state.ScrollWheelValue;
        }
        private void ReleaseMouse() {
            right = left = middle = back = forward = KeyState.Up;
            left_cancel = right_cancel = middle_cancel = false;
            scroll_wheel = 0;
            idle_frames = 0;
            last_scroll_value = state.ScrollWheelValue;
        }
        /// <summary>
        /// Only the Width and Height of bounds are used, so the position is taken relative to the
        /// window. The right and bottom edges count as outside: with Width 800, X 799 is on the
        /// window and 800 is off.
        /// </summary>
        public bool MouseOnWindow(Rectangle bounds, bool is_active) {
            if (!is_active) {
                return false;
            }
            if (state.Position.X < 0 || state.Position.X >= bounds.Width ||
                state.Position.Y < 0 || state.Position.Y >= bounds.Height) {
                return false;
            }
            return true;
        }
    }
}

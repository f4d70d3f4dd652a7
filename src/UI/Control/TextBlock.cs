/*
 * A single-line editable text control built on Label: while it holds focus it reads the keyboard
 * each Update to type, delete, move a caret, extend a selection and use the clipboard, and when
 * unselected it draws as a plain Label. Update passes input to Hotkeys, KeyboardNavigate, Remove
 * and Type in that order, and the first one that reports handling ends that frame's editing. The
 * caret index (blinker_position) and the other selection end (selection_position, -1 for none) are
 * shared by these methods, by the mouse handlers that set them from glyph widths, and by Draw,
 * which splits the text at them. Select, run on focus, saves the text for Escape and selects all
 * of it; Unselect raises OnTypedTextChange.
 */
using Microsoft.Xna.Framework;
using System;
using System.Text;
using System.Windows.Forms;
using Keys = Microsoft.Xna.Framework.Input.Keys;

using STVisual.Utility;
using JALVOTRO.Drawing;
using JALVOTRO.Utility;

namespace JALVOTRO.UI.Control
{
    /// <summary>
    /// TextBlock allows input also and is selectable
    /// </summary>
    public class TextBlock : Label
    {
        /// <summary>
        /// True if text is selected
        /// </summary>
        private bool is_selected = false;

        /// <summary>
        /// position of blinker
        /// </summary>
        private int blinker_position = 0;

        /// <summary>
        /// Position of selection end <br/>
        /// -1 means nothing is selected
        /// </summary>
        private int selection_position = -1;

        /// <summary>
        /// Time between blinks
        /// </summary>
        public float blink_time = 1f;

        /// <summary>
        /// Timer for blinking
        /// set to -1 when no blinking should happen
        /// set to -2 to make blinker use and update the off state <br/>
        /// Set to -2 also on select
        /// </summary>
        private float blink_timer = 0f;

        /// <summary>
        /// Color for selected text
        /// </summary>
        private Color selected_color;

        /// <summary>
        /// Color for selected text
        /// </summary>
        public Color Selection_color { get => selected_color; set { if (selected_color == value) return; selected_color = value; if (is_selected) MakeDirtyDraw(); } }

        /// <summary>
        /// Character limit of text block
        /// </summary>
        public int character_limit = 100;

        /// <summary>
        /// TextContext on start
        /// used to revert on exit
        /// </summary>
        private string on_selection;

        /// <summary>
        /// For timing special key updates
        /// </summary>
        private float last_action = 0;

        /// <summary>
        /// Selection graphic
        /// </summary>
        public ControlGraphics selection;

        /// <summary>
        /// Blinker grapic
        /// </summary>
        public ControlGraphics blinker;

        /// <summary>
        /// Typed text changed event
        /// </summary>
        public ControlEvent OnTypedTextChange;

        /// <summary>
        /// Enter pressed
        /// </summary>
        public ControlEvent OnEnterPressed;

        /// <summary>
        /// Creates an instance
        /// </summary>
        /// <param name="font"></param>
        public TextBlock(IFont font) : base(font)
        {
            // accepts mouse
            Mouse_visible = true;

            // can focus
            can_focus = true;
        }

        /// <summary>
        /// Passes data to control
        /// </summary>
        internal override void Update()
        {
            // The base update runs first, so Label behaviour continues whether or not the text is
            // being edited.
            base.Update();

            // Editing only happens while selected and attached to a Ui, since every step below
            // reads Ui input.
            if (!is_selected || Ui == null) return;

            // The repeat-key handlers act only when this exceeds 0.05 seconds and then reset it,
            // so a held key acts at most once per 0.05 seconds.
            last_action += Ui.Frame_time;

            // Escape restores the text saved by Select, drops focus and returns before any other
            // key is looked at this frame.
            if (Ui.input_key.GetKey(Keys.Escape, KeyState.Pressed))
            {
                Text = on_selection;
                Ui.Focus(null);
                return;
            }
            else if (Ui.input_key.GetKey(Keys.Enter, KeyState.Pressed))
            {
                // focus null
                Ui.Focus(null);
                // Focus is cleared before the event is raised.
                OnEnterPressed.Invoke();
                return;
            }

            // The timer wraps inside blink_time: with blink_time 1, 0.9 plus a 0.25 frame gives
            // 0.15. The C# remainder keeps the sign, so a marker value climbs back toward zero: -2
            // plus 0.016 gives -1.984 % 1 = -0.984.
            blink_timer = (blink_timer + Frame_time) % blink_time;

            // Only the first handler returning true runs; a handled action sets the timer to 0, so
            // Draw shows the caret solid right after input.
            if (Hotkeys()) blink_timer = 0;
            else if (KeyboardNavigate()) blink_timer = 0;
            else if (Remove()) blink_timer = 0;
            else if (Type()) blink_timer = 0;

            // Arrow keys step the caret without bounds checks, so this keeps it in 0..text.Length;
            // Left at 0 gives -1, clamped back to 0 here.
            blinker_position = Math.Clamp(blinker_position, 0, text.Length);
        }

        /// <summary>
        /// Selects text
        /// </summary>
        /// <param name="position"></param>
        public void SelectText(int position, int selection = -1)
        {
            // No range check is made; the caret is clamped on the next Update while selected, the
            // selection end is not.
            blinker_position = position;
            selection_position = selection;
        }

        /// <summary>
        /// inner hotkey function
        /// </summary>
        /// <returns></returns>
        private bool Hotkeys()
        {
            // Every hotkey needs Ctrl; returning false lets navigation see the key.
            if (!Ui.input_key.Ctrl) return false;

            if (selection_position != -1 && Ui.input_key.GetKey(Keys.X, KeyState.Pressed))
            {
                // cut
                int l = blinker_position < selection_position ? blinker_position : selection_position;
                // l and r order the two ends because the caret can sit on either side of the
                // selection end; caret 5 and selection 2 give text[2..5].
                int r = blinker_position < selection_position ? selection_position : blinker_position;

                try
                {
                    // If the clipboard call throws, false is returned and the text is left
                    // untouched.
                    Clipboard.SetText(text[l..r], TextDataFormat.UnicodeText);
                }
                catch
                {
                    return false;
                }

                // The selection is only removed after the clipboard accepted it.
                RemoveSelection();

                return true;
            }
            else if (selection_position != -1 && Ui.input_key.GetKey(Keys.C, KeyState.Pressed))
            {
                // copy
                int l = blinker_position < selection_position ? blinker_position : selection_position;
                int r = blinker_position < selection_position ? selection_position : blinker_position;

                try
                {
                    Clipboard.SetText(text[l..r], TextDataFormat.UnicodeText);
                }
                catch
                {
                    return false;
                }

                // Copy leaves both the text and the selection as they were.
                return true;
            }
            else if (Ui.input_key.GetKey(Keys.V, KeyState.Pressed))
            {
                // paste 
                string clip_text = "";
                try
                {
                    // Clipboard text is filtered through ValidateText, which subclasses may
                    // override.
                    clip_text = ValidateText(Clipboard.GetText(TextDataFormat.UnicodeText));
                }
                catch
                {
                    return false;
                }

                // Nothing left after filtering means nothing to paste.
                if (clip_text.Length == 0)
                    return false;

                // The selection is removed before the limit check, so its freed characters count
                // as room for the paste.
                if (selection_position != -1)
                    RemoveSelection();

                if (Text.Length + clip_text.Length > character_limit)
                {
                    // remove extra characters from clip text
                    int rm = clip_text.Length + character_limit - Text.Length - clip_text.Length;
                    // rm works out to character_limit - Text.Length, the room left: limit 100,
                    // text 95, clip 10 gives rm 5 and keeps the first five characters; a full text
                    // gives rm 0 and refuses the paste.
                    if (rm > 0) clip_text = clip_text[0..rm];
                    else return false;
                }

                // The clip is inserted at the caret and the caret moves to its end.
                Text = text[..blinker_position]
                    + clip_text
                    + text[blinker_position..text.Length];
                blinker_position += clip_text.Length;

                return true;
            }
            else if (Ui.input_key.GetKey(Keys.A, KeyState.Pressed))
            {
                // select all
                blinker_position = 0;
                // Select all puts the caret at 0 and the other end at the text end, then falls
                // through to return false, so later handlers still run this frame and the blink
                // timer is not reset.
                selection_position = text.Length;
            }

            return false;
        }

        /// <summary>
        /// Makes sure clip text is valid
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        protected virtual string ValidateText(string text)
        {
            // Walking backwards lets Remove drop a character without shifting the indexes still to
            // be checked.
            StringBuilder t = new StringBuilder(text);
            for (int i = t.Length - 1; i >= 0; i--)
            {
                if (!InputKeyCollection.KeyTypeInRange(t[i]))
                    t.Remove(i, 1);
            }

            return t.ToString();
        }

        /// <summary>
        /// inner keyboard navigation func
        /// </summary>
        /// <returns></returns>
        private bool KeyboardNavigate()
        {
            // actionable
            if (Ui.input_key.GetRepeatKey(Keys.Left, 30) && last_action > 0.05f)
            {
                // With Shift the caret stays as the anchor and only the selection end moves, by a
                // word with Ctrl or by one character; with no selection it starts from the caret.
                last_action = 0;
                if (Ui.input_key.Shift)
                {
                    // selection
                    if (Ui.input_key.Ctrl)
                    {
                        if (selection_position == -1) selection_position = blinker_position;
                        selection_position = GetNextWordLeft(selection_position);
                    }
                    else if (selection_position == -1) selection_position = blinker_position - 1;
                    else selection_position--;

                    // Clamp
                    if (selection_position < 0) selection_position = 0;
                    // A selection that shrinks back onto the caret becomes -1, so an empty
                    // selection never remains.
                    if (selection_position == blinker_position) selection_position = -1;
                }
                else if (selection_position != -1)
                {
                    // selection
                    blinker_position = blinker_position < selection_position ? blinker_position : selection_position;
                    // Left without Shift collapses a selection to its left edge and moves no
                    // further.
                    selection_position = -1;
                }
                else
                {
                    // The caret may reach -1 here; Update clamps it afterwards.
                    if (Ui.input_key.Ctrl)
                        blinker_position = GetNextWordLeft(blinker_position);
                    else
                        blinker_position--;
                }

                return true;
            }

            // actionable
            if (Ui.input_key.GetRepeatKey(Keys.Right, 30) && last_action > 0.05f)
            {

                last_action = 0;
                // Mirrors the Left branch, moving the selection end right and clamping it to the
                // text end.
                if (Ui.input_key.Shift)
                {
                    // selection
                    if (Ui.input_key.Ctrl)
                    {
                        if (selection_position == -1) selection_position = blinker_position;
                        selection_position = GetNextWordRight(selection_position);
                    }
                    else if (selection_position == -1) selection_position = blinker_position + 1;
                    else selection_position++;

                    // Clamp
                    if (selection_position > text.Length) selection_position = text.Length;
                    // As with Left, a selection that lands on the caret is cleared.
                    if (selection_position == blinker_position) selection_position = -1;
                }
                else if (selection_position != -1)
                {
                    // Right without Shift collapses a selection to its right edge.
                    blinker_position = blinker_position < selection_position ? selection_position : blinker_position;
                    selection_position = -1;
                }
                else
                {
                    // The caret may pass text.Length here; Update clamps it afterwards.
                    if (Ui.input_key.Ctrl)
                        blinker_position = GetNextWordRight(blinker_position);
                    else
                        blinker_position++;
                }

                return true;
            }

            // actionable
            if (Ui.input_key.GetKey(Keys.Home, KeyState.Pressed))
            {
                // Shift+Home selects from the caret back to 0; at 0 nothing changes, since that
                // selection would be empty.
                if (Ui.input_key.Shift)
                {
                    if (blinker_position > 0)
                        selection_position = 0;
                }
                else
                {
                    // Plain Home moves the caret to the start and drops any selection.
                    blinker_position = 0;
                    selection_position = -1;
                }

                return true;
            }

            // actionable
            if (Ui.input_key.GetKey(Keys.End, KeyState.Pressed))
            {
                // Shift+End selects from the caret to the end unless the caret already sits there.
                if (Ui.input_key.Shift)
                {
                    if (blinker_position < text.Length)
                        selection_position = text.Length;
                }
                else
                {
                    // Plain End moves the caret to the end and drops any selection.
                    blinker_position = text.Length;
                    selection_position = -1;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets next word position to the left<br/>
        /// Returns start of text if no word is found
        /// </summary>
        /// <returns></returns>
        private int GetNextWordLeft(int from)
        {
            // char saw
            bool seen = false;

            // Spaces right before the start point are passed over, then the word, stopping just
            // after the space before it: in "ab cd" from 5 the result is 3, from 3 it is 0.
            for (; from > 0; from--)
            {
                if (text[from - 1] != ' ')
                    seen = true;
                else if (text[from - 1] == ' ' && seen)
                    return from;
            }

            return from;
        }
        /// <summary>
        /// Gets next word position to the right<br/>
        /// Returns end of text if no word is found
        /// </summary>
        /// <returns></returns>
        private int GetNextWordRight(int from)
        {
            // char saw
            bool seen = false;

            // Non-spaces are passed over until a space, then the first non-space after it is
            // returned: in "ab cd" from 0 the result is 3, from 3 it is 5.
            for (; from < text.Length; from++)
            {
                if (text[from] == ' ')
                    seen = true;
                else if (text[from] != ' ' && seen)
                    return from;
            }

            return from;
        }

        /// <summary>
        /// Inner function on remove
        /// </summary>
        /// <returns></returns>
        private bool Remove()
        {
            // Delete removes a selection, a word with Ctrl, or one character; the caret stays
            // where it is.
            if (Ui.input_key.GetRepeatKey(Keys.Delete, 30) && last_action > 0.05f)
            {
                last_action = 0;
                // Delete removes a selection; without one it does nothing at the end of the text,
                // though the key still counts as handled.
                if (blinker_position < text.Length || selection_position != -1)
                    if (selection_position != -1)
                    {
                        RemoveSelection();
                    }
                    else
                    {
                        if (Ui.input_key.Ctrl)
                        {
                            // Ctrl+Delete cuts from the caret to the start of the next word,
                            // trailing spaces included: "ab cd" at 0 becomes "cd".
                            int r = GetNextWordRight(blinker_position);

                            Text = text[..blinker_position]
                                + text[r..text.Length];
                        }
                        else
                        {
                            // Plain Delete drops the character after the caret; the guard above
                            // keeps the caret below text.Length here.
                            Text = text[..blinker_position]
                                + text[(blinker_position + 1)..text.Length];
                        }
                    }

                return true;
            }
            else if (Ui.input_key.GetRepeatKey(Keys.Back, 30) && last_action > 0.05f)
            {
                // Backspace removes a selection, a word with Ctrl, or one character, moving the
                // caret to where the removal began.
                last_action = 0;
                // Backspace removes a selection; without one it does nothing at position 0.
                if (blinker_position > 0 || selection_position != -1)
                    if (selection_position != -1)
                    {
                        RemoveSelection();
                    }
                    else
                    {
                        if (Ui.input_key.Ctrl)
                        {
                            // Ctrl+Backspace cuts back to the word start: "ab cd" with the caret
                            // at 5 gives l 3 and "ab ".
                            int l = GetNextWordLeft(blinker_position);

                            Text = text[..l]
                                + text[blinker_position..text.Length];

                            blinker_position = l;
                        }
                        else
                        {
                            // "abcd" with the caret at 3 becomes "abd" with the caret at 2.
                            Text = text[..(blinker_position - 1)]
                                + text[blinker_position..text.Length];

                            blinker_position--;
                        }
                    }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes selected text
        /// </summary>
        private void RemoveSelection()
        {
            // Works whichever end the caret is on and leaves the caret at the left edge: "hello"
            // with caret 4 and selection 1 becomes "ho" with caret 1.
            int l = blinker_position < selection_position ? blinker_position : selection_position;
            int r = blinker_position < selection_position ? selection_position : blinker_position;

            Text = text[..l]
                + text[r..text.Length];

            selection_position = -1;
            blinker_position = l;
        }

        /// <summary>
        /// inner type function
        /// </summary>
        /// <returns></returns>
        private bool Type()
        {
            // Returns false for no key, for Ctrl or Alt combinations left to Hotkeys, and at the
            // character limit unless a selection will be replaced.
            PressedKeyData key = Ui.input_key.GetTypeKey(KeyState.Pressed, 30);

            // check if hotkey used
            // or too many characters
            // skip checking if selection allows for character replacement
            if (key == null || Ui.input_key.Ctrl || Ui.input_key.Alt || character_limit <= text.Length && selection_position == -1)
                return false;

            // Typing over a selection replaces it, which is why the limit check above skips the
            // case with a selection.
            if (selection_position != -1) RemoveSelection();

            //logical checks
            if (key.Key == Keys.Back || (key.Key == Keys.Delete && key.Char != '.'))
                return false;

            // validate positions
            if (blinker_position > text.Length) blinker_position = text.Length;
            else if (blinker_position < 0) blinker_position = 0;

            // The character comes from the key code through GetChar, not from key.Char.
            char c = GetChar(key.Key);
            // CharValid accepts everything here; subclasses can restrict input by overriding it.
            if (CharValid(c))
            {
                Text = text[0..blinker_position]
                    + c
                    + text[blinker_position..(text.Length)];

                blinker_position++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets char of key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private char GetChar(Keys key)
        {
            if (key == Keys.Space) return ' ';

            // XNA letter keys share their codes with upper case ASCII, so the cast yields 'A'..'Z'
            // for letters; other keys are cast the same way.
            char c = (char)key;

            // lower case unless caps and shift differ
            if ((c >= 'A' && c <= 'Z') && Ui.input_key.Caps_lock == Ui.input_key.Shift)
                c = (char)(c + 32);

            // Adding 32 lowers a letter, 'A' 65 to 'a' 97; this happens when Caps lock and Shift
            // are both on or both off.
            return c;
        }

        /// <summary>
        /// Checks if character is valid to add
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        protected virtual bool CharValid(char c) => true;

        /// <summary>
        /// Gets char position below mouse
        /// </summary>
        /// <returns></returns>
        private int GetMousePosition()
        {
            // get position
            Vector2 pos = GetRectangleGlobal().global.Location;

            // get size
            Vector2 size = GetSizeText * Zoom;

            // The same centering as Draw for Stretch alignment, so hit testing lines up with the
            // drawn text.
            if (horizontal_alignment == HorizontalAlignment.Stretch)
                pos.X += rectangle.global.Size.X / 2f - (size.X / 2f);
            if (vertical_alignment == VerticalAlignment.Stretch)
                pos.Y += rectangle.global.Size.Y / 2f - (size.Y / 2f);

            // Left of the text or an empty text gives 0, right of its measured width gives the
            // end.
            if (Ui.Mouse.Position.X <= pos.X || text.Length == 0) return 0;
            if (Ui.Mouse.Position.X >= pos.X + size.X) return text.Length;

            // The first glyph also counts its left bearing, later ones add right bearing and font
            // spacing; a hit in a glyph's left half returns the index before it. With 10-wide
            // glyphs, mouse at +4 gives 0 and at +7 gives 1.
            float w = (font[text[0]].Width + font[text[0]].LeftSideBearing + font[text[0]].RightSideBearing) * Zoom;
            float glyph_end = pos.X + w;
            for (int i = 1; i < text.Length; i++)
            {
                if (Ui.Mouse.Position.X <= glyph_end)
                {
                    if (Ui.Mouse.Position.X <= glyph_end - (w / 2))
                        return i - 1;
                    else
                        return i;
                }

                w = (font[text[i]].Width + font[text[i]].RightSideBearing + font.Spacing) * Zoom;
                glyph_end += w;
            }

            return text.Length;
        }

        /// <summary>
        /// Funciton when focus is in use <br/>
        /// Selects the text
        /// </summary>
        internal override void GetFocus()
        {
            // Gaining focus runs Select, which selects all text.
            base.GetFocus();
            Select();
        }

        /// <summary>
        /// Pressing holds
        /// </summary>
        /// <param name="mouse"></param>
        internal override void MousePress(Mouse mouse)
        {
            base.MousePress(mouse);

            // While the timer still holds the -2 set by Select, the press only sets -1 and
            // returns, keeping the full selection made on focus.
            if (blink_timer == -2)
            {
                blink_timer = -1;
                return;
            }
            else
            {
                blink_timer = 0;
            }

            // double click?
            if (mouse.Last_pressed_time < 0.2f && text.Length > 0)
            {
                // reset for blink
                blink_timer = -1;
                // A double click within 0.2 seconds selects the word around the click: the caret
                // walks back to after the previous space and the selection end forward to the next
                // one. In "ab cd", a click at 4 selects 3..5.
                blinker_position = GetMousePosition();
                selection_position = blinker_position;

                // A click at the end first steps back one so the last word is picked.
                if (blinker_position == text.Length) blinker_position--;
                while (blinker_position > 0 && text[blinker_position - 1] != ' ') blinker_position--;
                while (selection_position < text.Length && text[selection_position] != ' ') selection_position++;
            }
            else
            {
                // A single press just moves the caret; the selection is set by MouseHold.
                blinker_position = GetMousePosition();
            }
        }

        /// <summary>
        /// Select by hold
        /// </summary>
        /// <param name="mouse"></param>
        internal override void MouseHold(Mouse mouse)
        {
            base.MouseHold(mouse);
            // While the timer is negative, after a double click or the first press after focus,
            // dragging does not change the selection; otherwise the selection end follows the
            // mouse and is dropped when it reaches the caret.
            if (blink_timer < 0F) return;
            int p = GetMousePosition();
            if (p == blinker_position)
                selection_position = -1;
            else
                selection_position = p;
        }

        /// <summary>
        /// Closes the control
        /// </summary>
        /// <param name="keep_parent"></param>
        public override void Close(bool keep_parent = false)
        {
            // optional
            if (Ui != null && Ui.Focused == this)
                Ui.Focus(null);

            // Focus is released first if this control holds it.
            base.Close(keep_parent);
        }

        /// <summary>
        /// When control loses focus
        /// </summary>
        internal override void LoseFocus()
        {
            // Unselect runs before the base so markup and size are restored and OnTypedTextChange
            // fires.
            Unselect();
            base.LoseFocus();
        }


        /// <summary>
        /// Selects text and changes graphics 
        /// </summary>
        public void Select()
        {
            // Editing turns markup off and saves the text for Escape, recalculates size, sets the
            // -2 blink marker and selects everything from 0 to the end.
            markup = false;
            is_selected = true;
            on_selection = text;
            CalculateSize();
            blink_timer = -2;
            blinker_position = 0;
            selection_position = text.Length;
        }


        /// <summary>
        /// Unselects text and changes graphics 
        /// </summary>
        public virtual void Unselect()
        {
            // Restores markup, drops the selection, recomputes size and raises OnTypedTextChange
            // on every unselect, including after an Escape revert.
            markup = true;
            is_selected = false;
            selection_position = -1;
            CalculateSize();
            OnTypedTextChange.Invoke();
        }

        /// <summary>
        /// Draws self graphics
        /// </summary>
        public override void Draw(
            DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer,
            float opacity, Vector2 offset)
        {
            // Only the editing state is drawn here; otherwise Label draws the text.
            if (!is_selected)
            {
                base.Draw(layer, opacity, offset);
                return;
            }

            // A font that is not loaded is swapped for its New font when one exists.
            if (!Font.Loaded && Font.New != null)
                Font = Font.New;

            opacity *= Opacity;
            Vector2 pos = rectangle.global.Location + offset;
            // Snaps to whole pixels; with Absolute_position the location is used unsnapped and
            // without offset.
            pos = pos.ToPoint().ToVector2();

            if (Absolute_position)
                pos = rectangle.global.Location;

            Vector2 size = GetSizeTextAbs * Zoom;

            if (horizontal_alignment == HorizontalAlignment.Stretch)
                pos.X += rectangle.global.width / 2f - (size.X / 2f);
            if (vertical_alignment == VerticalAlignment.Stretch)
                pos.Y += rectangle.global.height / 2f - (size.Y / 2f);


            if (selection_position != -1)
            {
                int l = blinker_position < selection_position ? blinker_position : selection_position;
                int r = blinker_position < selection_position ? selection_position : blinker_position;

                // The width of the selected part is measured so the highlight box matches it.
                float size_end = font.MeasureString(text.AsSpan(l, r - l), Zoom, l == 0, markup).X;

                // the simple step
                if (text != "")
                    pos += font.DrawString(layer, text.AsSpan(0, l), pos, color * opacity, rectangle.global.zoom, true, markup);

                // The box is drawn after the text before the selection, from the point where the
                // selected text starts.
                if (selection != null)
                    selection.Draw(layer, new VectorRectangle(pos.X, pos.Y, pos.X + size_end, pos.Y + size.Y), opacity, Zoom);

                if (text != "")
                {
                    // Each DrawString result advances pos, so the selected part in selected_color
                    // and the rest follow on.
                    pos += font.DrawString(layer, text.AsSpan(l, r - l), pos, selected_color * opacity, rectangle.global.zoom, l == 0, markup);
                    pos += font.DrawString(layer, text.AsSpan(r, text.Length - r), pos, color * opacity, rectangle.global.zoom, false, markup);
                }
            }
            else
            {
                if (text != "")
                {
                    // Drawing stops at the caret first so pos is left at the caret's x position
                    // for the blinker.
                    pos += font.DrawString(layer, text.AsSpan(0, blinker_position), pos, color * opacity, rectangle.global.zoom, true, markup);
                    font.DrawString(layer, text.AsSpan(blinker_position, text.Length - blinker_position), pos, color * opacity, rectangle.global.zoom, blinker_position == 0, markup);
                }

                // The blinker is a 2 pixel bar ending at the caret, shown in the first half of
                // each blink period and for negative marker values.
                if (blink_timer < blink_time / 2f)
                    blinker?.Draw(layer, new VectorRectangle(pos.X - 2, pos.Y, pos.X, pos.Y + size.Y), opacity, Zoom);
            }
        }

        /// <summary>
        /// caculates size data
        /// </summary>
        protected override void CalculateSize()
        {
            base.CalculateSize();
        }
    }
}

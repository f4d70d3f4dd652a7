/*
 * Collects typed characters from the WinForms KeyPress event of the game's form into a list of
 * PressedKeyData entries, which game code queries by state or by character. OnPress and Update
 * both lock the instance, so the event handler and the per-frame Update do not change the list at
 * the same time. Each Update first releases entries whose valid flag was cleared by the previous
 * Update and removes them once their State reads Up. It then calls Invalidate on all remaining
 * entries.
 */
using Microsoft.Xna.Framework;
using System.Windows.Forms;
using STVisual.Utility;

namespace JALVOTRO.Utility
{
    public class KeyTyping
    {
        private GrowArray<PressedKeyData> keys;

        public KeyTyping(Game game)
        {
            keys = new GrowArray<PressedKeyData>(8);
            Form form = Control.FromHandle(game.Window.Handle) as Form;
            InitialiseWindows(form);
        }

        /// <summary>
        /// Returns the first entry in the requested state, or the first whose Frames has reached
        /// or_frames (50 by default); returns null when none match.
        /// </summary>
        public PressedKeyData GetKey(KeyState state, int or_frames = 50)
        {
            for (int i = 0; i < keys.Count; i++)
            {
                if (keys[i].State == state || keys[i].Frames >= or_frames)
                {
                    return keys[i];
                }
            }
            return null;
        }
        public KeyState GetKeyState(char key)
        {
            for (int i = 0; i < keys.Count; i++)
            {
                if (keys[i].Char == key)
                {
                    return keys[i].State;
                }
            }
            // A character not in the list reports Up.
            return KeyState.Up;
        }

        public void Update()
        {
            lock (this)
            {
                UpdateInvalidKeys();
                InvalidateKeys();
            }
        }
        private void UpdateInvalidKeys()
        {
            // Iterates backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for(int i = keys.Count - 1; i >= 0; i--)
            {
                if(!keys[i].valid)
                {
                    keys[i].Release();
                    if (keys[i].State == KeyState.Up)
                    {
                        keys.RemoveAt(i);
                    }
                }
            }
        }
        private void InvalidateKeys()
        {
            for (int i = 0; i < keys.Count; i++)
            {
                keys[i].Invalidate();
            }
        }

        private void InitialiseWindows(Form form)
        {
            form.KeyPress += OnPress;
        }
        private void OnPress(object? sender, KeyPressEventArgs e)
        {
            lock (this)
            {
                char key = e.KeyChar;
                // A character of 0 is ignored.
                if (key == 0)
                {
                    return;
                }
                // A character already in the list is pressed again instead of being added a second
                // time.
                for (int i = 0; i < keys.Count; i++)
                {
                    if (keys[i].Char == key)
                    {
                        keys[i].Press(1);
                        return;
                    }
                }
                keys.Add(new PressedKeyData(key, KeyState.Pressed));
            }
        }
    }
}

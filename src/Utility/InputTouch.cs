/*
 * Turns the touch panel state into a per-frame pointer. Update is called once per frame: it counts
 * how long touch has been held or absent and advances a key-style State through
 * InputKey.NextState. One touch drives Position_raw directly. Two or more touches are followed by
 * Id, with their midpoint used as the position and their separation as a pinch Distance with a
 * per-frame Distance_delta. Position is Position_raw clamped to the bounds passed to each Update.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;

namespace JALVOTRO.Utility
{
    public class InputTouch
    {
        /// <summary>
        /// The two touches followed across frames; GetDouble matches them by Id so the pinch
        /// distance compares the same fingers from one frame to the next.
        /// </summary>
        private TouchLocation touch_a;
        private TouchLocation touch_b;

        private KeyState state = KeyState.Up;

        public Vector2 Position_raw { get; private set; }
        public Vector2 Position { get; private set; }

        public int Pressed_frames { get; private set; }
        public int Idle_frames { get; private set; }

        public float Distance { get; private set; }
        /// <summary>
        /// Null while fewer than two touches are down; the first two-touch frame sets it to 0
        /// rather than taking a difference against a stale Distance.
        /// </summary>
        public float? Distance_delta { get; private set; }

        public int Touches { get; private set; }


        public KeyState State => state;

        public InputTouch()
        {

        }

        public void Update(Rectangle bounds, bool is_active)
        {
            TouchCollection touches = TouchPanel.GetState();

            if (touches.Count > 0)
            {
                Idle_frames = 0;
                Pressed_frames++;

                InputKey.NextState(ref state, true);

                if (touches.Count == 1)
                {
                    GetSingle(touches);
                    UpdateSingle();
                }
                else
                {
                    GetDouble(touches);
                    UpdateDouble();
                }
            }
            else
            {
                Idle();
            }

            // Clamp position within bounds
            Position = new Vector2(MathHelper.Clamp(Position_raw.X, bounds.X, bounds.Right), MathHelper.Clamp(Position_raw.Y, bounds.Y, bounds.Bottom));
        }

        private void GetSingle(TouchCollection collection)
        {
            touch_a = collection[0];
        }
        private void GetDouble(TouchCollection collection)
        {
            // When a tracked touch is not found, the code treats an Id of 0 in the out value as no
            // match and picks a replacement with GetNext. touch_a is refilled before touch_b, so
            // the search for touch_a still excludes touch_b's previous Id.
            if (collection.FindById(this.touch_a.Id, out TouchLocation found_a))
            {
                this.touch_a = found_a;
            }

            if (collection.FindById(this.touch_b.Id, out TouchLocation found_b))
            {
                this.touch_b = found_b;
            }

            if (found_a.Id == 0)
            {
                this.touch_a = GetNext(collection);
            }

            if (found_b.Id == 0)
            {
                this.touch_b = GetNext(collection);
            }
        }
        /// <summary>
        /// Returns the first touch whose Id matches neither tracked touch, and falls back to the
        /// first touch in the collection when every touch is already tracked.
        /// </summary>
        private TouchLocation GetNext(TouchCollection collection)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                TouchLocation touch = collection[i];
                if (touch.Id != touch_a.Id && touch.Id != touch_b.Id)
                {
                    return touch;
                }
            }
            return collection[0];
        }

        private void UpdateSingle()
        {
            Touches = 1;

            Distance = 0f;
            Distance_delta = null;

            Position_raw = touch_a.Position;
        }
        private void UpdateDouble()
        {
            Touches = 2;

            float distance = Vector2.Distance(touch_a.Position, touch_b.Position);
            if (Distance_delta == null)
            {
                Distance_delta = 0f;
            }
            else
            {
                // Example: a separation of 100 last frame and 120 now gives a delta of +20, so a
                // positive delta means the touches are spreading apart.
                Distance_delta = distance - Distance;
            }

            Distance = distance;
            // Midpoint of the two touches: a at (10, 0) and b at (30, 0) give (-20, 0) / 2 + (30,
            // 0) = (20, 0).
            Position_raw = (touch_a.Position - touch_b.Position) / 2f + touch_b.Position;
        }
        private void Idle()
        {
            InputKey.NextState(ref state, false);
            // Idle frames are counted only once the state has fully returned to Up, and the press
            // count starts again from there.
            if (state == KeyState.Up)
            {
                Idle_frames++;
                Pressed_frames = 0;
            }

            Touches = 0;
            // Clearing the delta makes the next two-touch gesture start from 0 again.
            Distance_delta = null;
        }
    }
}

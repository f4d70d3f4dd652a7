/*
 * Keeps the MonoGame back buffer in step with the game window and switches between windowed and
 * full-screen modes. The constructor enables user resizing and subscribes SizeChanged to
 * ClientSizeChanged, and Dispose removes that subscription. SizeChanged resizes the back buffer to
 * the new client size and raises OnSizeChange. SetFullScreen and SetWindowed set in_progress for
 * their whole run, so the resize events they cause are ignored. At the end they record the final
 * bounds through SizeChange(false) and raise OnSizeChange and OnFullScreenChange themselves.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Windows.Forms;

namespace JALVOTRO.Utility
{
    public class PlatformWindowControl : IDisposable
    {
        private readonly GameWindow window;
        private readonly GraphicsDeviceManager graphics;

        // Bounds
        public Rectangle current_bounds;
        /// <summary>
        /// Bounds at the last handled resize; SizeChanged compares against it to skip repeated
        /// events and moves that only change position.
        /// </summary>
        private Rectangle last_bounds;

        public int Width => current_bounds.Width;
        public int Height => current_bounds.Height;

        public int GWidth => graphics.PreferredBackBufferWidth;
        public int GHeight => graphics.PreferredBackBufferHeight;

        public Point Size => window.ClientBounds.Size;
        public Point Minimum_size { set => SetMinimumSize(value); }

        // Full screen
        public bool Fullscreen => graphics.IsFullScreen;
        private Point fullscreen_resolution;
        /// <summary>
        /// Writes are ignored while in full screen, so the stored resolution only changes while
        /// windowed or through SetFullScreen.
        /// </summary>
        public Point Fullscreen_resolution
        {
            get => fullscreen_resolution;
            set
            {
                if (!Fullscreen)
                {
                    fullscreen_resolution = value;
                }
            }
        }

        private bool in_progress = false;

        public PlatformWindowControl(GraphicsDeviceManager graphics, GameWindow window)
        {
            this.window = window;
            this.graphics = graphics;

            window.AllowUserResizing = true;
            window.ClientSizeChanged += SizeChanged;
        }

        /// <summary>
        /// Entering full screen uses the stored Fullscreen_resolution, where Point.Zero means the
        /// display's own size.
        /// </summary>
        public void ToggleFullScreen(bool borderless = true)
        {
            if (!graphics.IsFullScreen)
            {
                SetFullScreen(fullscreen_resolution, borderless);
                return;
            }
            SetWindowed();
        }
        public void SetFullScreen(Point resolution, bool borderless)
        {
            in_progress = true;
            (Control.FromHandle(window.Handle) as Form).WindowState = FormWindowState.Normal;
            Microsoft.Xna.Framework.Input.Mouse.WindowHandle = window.Handle;
            window.AllowUserResizing = false;

            // Picks the monitor that holds the window's centre, so full screen opens on that
            // display.
            System.Drawing.Rectangle display_size = GetDisplaySize();

            window.Position = new(display_size.Location.X, display_size.Location.Y);
            window.IsBorderless = true;

            fullscreen_resolution = resolution;
            // Borderless mode, or no chosen resolution, uses the display's full size; otherwise
            // the requested resolution becomes the back buffer size.
            if (resolution == Point.Zero || borderless)
            {
                graphics.PreferredBackBufferWidth = display_size.Width;
                graphics.PreferredBackBufferHeight = display_size.Height;
            }
            else
            {
                graphics.PreferredBackBufferWidth = fullscreen_resolution.X;
                graphics.PreferredBackBufferHeight = fullscreen_resolution.Y;
            }
            // When false, MonoGame covers the display with a borderless window instead of changing
            // the display mode.
            graphics.HardwareModeSwitch = !borderless;

            graphics.ApplyChanges();

            // Either way the device ends up full screen; ToggleFullScreen is only used when it is
            // not full screen yet, and the second ApplyChanges commits the mode.
            if (graphics.IsFullScreen)
            {
                graphics.IsFullScreen = true;
            }
            else
            {
                graphics.ToggleFullScreen();
            }

            graphics.ApplyChanges();
            // Passing false records the new bounds and raises OnSizeChange without overwriting the
            // back buffer size chosen above.
            SizeChange(false);
            OnFullScreenChange?.Invoke();
            in_progress = false;
        }
        private System.Drawing.Rectangle GetDisplaySize()
        {
            // Example: a window at (100, 50) with an 800x600 client area samples the point (500,
            // 350).
            return Screen.GetBounds(new System.Drawing.Point(window.Position.X + window.ClientBounds.Width / 2, window.Position.Y + window.ClientBounds.Height / 2));
        }
        public void SetWindowed()
        {
            in_progress = true;
            Form form = Control.FromHandle(window.Handle) as Form;
            form.WindowState = FormWindowState.Normal;
            Microsoft.Xna.Framework.Input.Mouse.WindowHandle = window.Handle;

            if (graphics.IsFullScreen)
            {
                graphics.ToggleFullScreen();
            }
            else
            {
                graphics.IsFullScreen = false;
            }

            graphics.ApplyChanges();

            // Only once full screen has been left is the window resized to 75% of its display and
            // centred.
            if (!graphics.IsFullScreen)
            {
                SetSizeOnCenter(0.75f);
            }

            window.AllowUserResizing = true;
            window.IsBorderless = false;

            SizeChange(false);
            // Activates the form so the window has focus again after the mode switch.
            form.Activate();
            OnFullScreenChange?.Invoke();
            in_progress = false;
        }
        public void SizeChanged(object sender, EventArgs args)
        {
            current_bounds = window.ClientBounds;
            // Events during a mode switch, and events that report the bounds already handled, are
            // ignored.
            if (current_bounds == last_bounds || in_progress)
            {
                return;
            }

            // A move without a size change only updates last_bounds below; a new size resizes the
            // back buffer.
            if (last_bounds.Size != Size)
            {
                SizeChange();
            }

            last_bounds = current_bounds;
        }
        private void SizeChange(bool update)
        {
            // With update false, only the bounds are recorded and OnSizeChange is raised.
            if (!graphics.IsFullScreen & update)
            {
                graphics.PreferredBackBufferWidth = window.ClientBounds.Width;
                graphics.PreferredBackBufferHeight = window.ClientBounds.Height;
                graphics.ApplyChanges();
            }

            last_bounds = current_bounds = window.ClientBounds;
            OnSizeChange?.Invoke();
        }
        public Point SetSizeOnCenter(float percent)
        {
            System.Drawing.Rectangle display_size = GetDisplaySize();

            // Example: a 1920x1080 display at (0, 0) with percent 0.75 gives a 1440x810 back
            // buffer placed at (960 - 720, 540 - 405) = (240, 135).
            Point position = new(display_size.X + display_size.Width / 2 - (int)(display_size.Width * percent) / 2,
                                 display_size.Y + display_size.Height / 2 - (int)(display_size.Height * percent) / 2);

            window.Position = position;

            graphics.PreferredBackBufferWidth = (int)(display_size.Width * percent);
            graphics.PreferredBackBufferHeight = (int)(display_size.Height * percent);
            graphics.ApplyChanges();

            // Runs the resize handler directly. When called from SetWindowed, in_progress is still
            // set, so this call only refreshes current_bounds.
            SizeChanged(null, null);
            return position;
        }
        private void SizeChange()
        {
            SizeChange(window.ClientBounds.Size);
        }
        private void SizeChange(Point size)
        {
            // The size is recorded before ApplyChanges, so a later SizeChanged that reports the
            // same size does not resize again.
            last_bounds.Size = size;

            graphics.PreferredBackBufferWidth = size.X;
            graphics.PreferredBackBufferHeight = size.Y;
            graphics.ApplyChanges();

            OnSizeChange?.Invoke();
        }
        private void SetMinimumSize(Point size)
        {
            Form form = Control.FromHandle(window.Handle) as Form;
            form.MinimumSize = new System.Drawing.Size(size.X, size.Y);
        }

        public void Dispose()
        {
            window.ClientSizeChanged -= SizeChanged;
        }

        public event Action OnSizeChange;
        public event Action OnFullScreenChange;
    }
}

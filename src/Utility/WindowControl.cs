using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;
using System.Drawing;
using System.Windows.Forms;
using Point = Microsoft.Xna.Framework.Point;

namespace JALVOTRO.Utility
{
	/// <summary>
	/// Windows window control for MonoGame. 
	/// Permits hardware fullscreen, borderless fullscreen, windowed mode and more.
	/// </summary>
	public class WindowControl : IDisposable
	{
		private GraphicsDeviceManager graphics;
		private GameWindow window;
		private Form form;
		private bool changing;

		/// <summary>
		/// Point.Zero means no hardware resolution has been chosen, so the monitor size is used
		/// instead.
		/// </summary>
		private Point fullscreen_resolution;

		/// <summary>
		/// The width.
		/// </summary>
		public int Width => current_bounds.Width;
		/// <summary>
		/// The height.
		/// </summary>
		public int Height => current_bounds.Height;
		/// <summary>
		/// The Game Width.
		/// </summary>
		public int GWidth => graphics.PreferredBackBufferWidth;
		/// <summary>
		/// The Game Height.
		/// </summary>
		public int GHeight => graphics.PreferredBackBufferHeight;

		/// <summary>
		/// Sets the minimum size.
		/// </summary>
		public Point Minimum_size { set => form.MinimumSize = new System.Drawing.Size(value.X, value.Y); }
		/// <summary>
		/// Sets the maximum size.
		/// </summary>
		public Point Maximum_size { set => form.MaximumSize = new System.Drawing.Size(value.X, value.Y); }
		/// <summary>
		/// Gets if its fullscreen or windowed.
		/// </summary>
		public bool Fullscreen => graphics.IsFullScreen;
		/// <summary>
		/// The DPI.
		/// </summary>
		public int Dpi => form.DeviceDpi;
		/// <summary>
		/// Gets or sets the hardware fullscreen resolution.
		/// USELESS IF BORDERED IS TRUE IN SetFullScreen or ToggleFullScreen
		/// </summary>
		public Point Fullscreen_resolution
		{
			get => fullscreen_resolution;
			set
			{
				// The resolution can only change while windowed, so an active hardware mode is not
				// altered underneath the device.
				if(!Fullscreen)
				{
					fullscreen_resolution = value;
				}
			}
		}

		/// <summary>
		/// The last bounds.
		/// </summary>
		private Microsoft.Xna.Framework.Rectangle last_bounds;
		/// <summary>
		/// The current bounds.
		/// </summary>
		public Microsoft.Xna.Framework.Rectangle current_bounds;

		/// <summary>
		/// When the size change
		/// </summary>
		public event Action OnSizeChange;
		/// <summary>
		/// When we Toggle fullscreen mode or set it.
		/// </summary>
		public event Action OnFullScreenChange;
		/// <summary>
		/// When drag n drop something into the screen
		/// </summary>
		public event DragEventHandler DragDrop;
		public event DragEventHandler DragEnter;
		/// <summary>
		/// Windows window control for MonoGame. 
		/// Permits hardware fullscreen, borderless fullscreen, windowed mode and more.
		/// </summary>
		/// <param name="graphics_main">The graphics.</param>
		/// <param name="window_main">The window.</param>
		public WindowControl(GraphicsDeviceManager graphics_main, GameWindow window_main)
		{
			graphics = graphics_main;
			window = window_main;
			// This is null when the window handle is not a Windows Forms form; the try block then
			// drops drag and drop support without failing.
			form = Control.FromHandle(window_main.Handle) as Form;
			try
			{
				form.AllowDrop = true;
				form.DragEnter += FormDragEnter;
				form.DragDrop += FormDragDrop;
			}
			catch
			{

			}
			window.AllowUserResizing = true;
			// The starting bounds are the baseline that SizeChanged compares against, so only a
			// real change resizes the back buffer.
			current_bounds = last_bounds = window.ClientBounds;
			window.ClientSizeChanged += SizeChanged;
		}
		/// <summary>
		/// When the size is changed
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="args">The arguments.</param>
		public void SizeChanged(object sender, EventArgs args)
		{
			// Mode switches set changing so the resize events they raise do not re-enter and apply
			// the buffer sizes a second time.
			if (changing)
			{
				return;
			}
			current_bounds = window.ClientBounds;
			if (last_bounds != current_bounds)
			{
				SizeChange();
				// In hardware fullscreen the chosen resolution is restored after a resize; the
				// second ApplyChanges makes sure fullscreen is set again after the first one.
				if (graphics.IsFullScreen && graphics.HardwareModeSwitch && fullscreen_resolution != Point.Zero)
				{
					graphics.PreferredBackBufferWidth = fullscreen_resolution.X;
					graphics.PreferredBackBufferHeight = fullscreen_resolution.Y;
					graphics.ApplyChanges();
					graphics.IsFullScreen = true;
					graphics.ApplyChanges();
				}
				else
				{
					// Otherwise the back buffer follows the client area, one to one.
					graphics.PreferredBackBufferWidth = window.ClientBounds.Width;
					graphics.PreferredBackBufferHeight = window.ClientBounds.Height;
					graphics.ApplyChanges();
				}
			}
		}

		/// <summary>
		/// Toggles the full screen.
		/// </summary>
		/// <param name="borderless">if set to <c>true</c> [borderless].</param>
		public void ToggleFullScreen(bool borderless = true)
		{
			if (!graphics.IsFullScreen)
			{
				SetFullScreen(fullscreen_resolution, borderless);
			}
			else
			{
				SetWindowed();
			}
		}
		/// <summary>
		/// Sets the full screen.
		/// </summary>
		/// <param name="resolution">The resolution.</param>
		/// <param name="borderless">if set to <c>true</c> [borderless].</param>
		public void SetFullScreen(Point resolution, bool borderless)
		{
			// The window is moved to the origin of the monitor that holds its center, so
			// fullscreen lands on the screen the window is mostly on.
			changing = true;
			form.WindowState = FormWindowState.Normal;
			Mouse.WindowHandle = window.Handle;
			window.AllowUserResizing = false;
			System.Drawing.Rectangle bounds = Screen.GetBounds(new System.Drawing.Point(window.Position.X + (window.ClientBounds.Width / 2), window.Position.Y + (window.ClientBounds.Height / 2)));
			window.Position = new Point(bounds.Location.X, bounds.Location.Y);
			// Borderless is set before ApplyChanges in every mode, so the window has no frame even
			// in the non-hardware case.
			window.IsBorderless = true;
			fullscreen_resolution = resolution;
			// Borderless mode, or no chosen resolution, uses the monitor's own size for the
			// buffer.
			if (resolution == Point.Zero || borderless)
			{
				graphics.PreferredBackBufferWidth = bounds.Width;
				graphics.PreferredBackBufferHeight = bounds.Height;
			}
			else
			{
				graphics.PreferredBackBufferWidth = fullscreen_resolution.X;
				graphics.PreferredBackBufferHeight = fullscreen_resolution.Y;
			}
			graphics.HardwareModeSwitch = !borderless;
			graphics.ApplyChanges();

			// ToggleFullScreen is used only when the device is not yet fullscreen, so a repeated
			// call does not switch back to windowed.
			if (graphics.IsFullScreen)
			{
				graphics.IsFullScreen = true;
			}
			else
			{
				graphics.ToggleFullScreen();
			}

			graphics.ApplyChanges();
			SizeChange();
			OnFullScreenChange?.Invoke();
			changing = false;
		}
		/// <summary>
		/// Sets the windowed mode.
		/// </summary>
		public void SetWindowed()
		{
			changing = true;
			form.WindowState = FormWindowState.Normal;
			Mouse.WindowHandle = window.Handle;
			// This mirrors SetFullScreen: toggling only while fullscreen keeps a repeated call
			// from entering fullscreen.
			if (graphics.IsFullScreen)
			{
				graphics.ToggleFullScreen();
			}
			else
			{
				graphics.IsFullScreen = false;
			}
			graphics.ApplyChanges();
			// The window becomes 75 percent of the monitor and is centered on it.
			window.Position = SetSizeOnCenter(0.75f);
			window.AllowUserResizing = true;
			window.IsBorderless = false;
			SizeChange();
			form.Activate();
			OnFullScreenChange?.Invoke();
			changing = false;
		}
		private void SizeChange()
		{
			// Both bounds are set together so the next ClientSizeChanged sees no difference and
			// does not resize again.
			current_bounds = last_bounds = window.ClientBounds;
			OnSizeChange?.Invoke();
		}
		/// <summary>
		/// Sets the size on center.
		/// </summary>
		/// <param name="percent">The percent of the size of the monitor screen.</param>
		/// <returns>Returns the new position of the window.</returns>
		public Point SetSizeOnCenter(float percent)
		{
			System.Drawing.Rectangle bounds = Screen.GetBounds(new System.Drawing.Point(window.Position.X, window.Position.Y));
			// Example: a 1920x1080 monitor at 0.75 gives a 1440x810 window at (240,135).
			Point position = new Point(bounds.X + (bounds.Width / 2) - (int)(bounds.Width * percent) / 2, bounds.Y + (bounds.Height/2) - (int)(bounds.Height * percent) / 2);
			window.Position = position;
			graphics.PreferredBackBufferWidth = (int)(bounds.Width * percent);
			graphics.PreferredBackBufferHeight = (int)(bounds.Height * percent);
			graphics.ApplyChanges();
			// changing is still set when this runs from SetWindowed, so the call then returns at
			// once.
			SizeChanged(null, null);
			return position;
		}
		/// <summary>
		/// Sets the size.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		public void SetSize(int width, int height)
		{
			graphics.PreferredBackBufferWidth = width;
			graphics.PreferredBackBufferHeight = height;
			graphics.ApplyChanges();
			SizeChanged(null, null);
		}

		/// <summary>
		/// Disposes this instance memory usable.
		/// </summary>
		public void Dispose()
		{
			window.ClientSizeChanged -= SizeChanged;
			if (form != null)
			{
				form.DragEnter -= FormDragEnter;
				form.DragDrop -= FormDragDrop;
			}
		}
		private void FormDragEnter(object sender, DragEventArgs e) { DragEnter?.Invoke(sender, e); }
		private void FormDragDrop(object sender, DragEventArgs e) { DragDrop?.Invoke(sender, e); }
	}
}

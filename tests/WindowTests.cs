/*
 * Drives the engine's window control and a separately built WindowControl through borderless,
 * hardware and windowed modes, resizes and a file drop, counting OnSizeChange and
 * OnFullScreenChange raises after each step. Windowed gives the expected windowed bounds, 75% of
 * the display holding (0, 0) centred on it, and Back reads the back buffer size. SdlEvents.Frame
 * pumps a frame so the UI picks up a size change. Each test restores the window in finally so
 * later tests start from windowed mode.
 */
using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using JALVOTRO.Utility;
using Xunit;

namespace JALVOTRO.Tests
{
	public class WindowTests
	{
		static Rectangle Windowed()
		{
			var display = Screen.GetBounds(new System.Drawing.Point(0, 0));
			// For a 1920×1080 display this gives 1440×810 at (240, 135).
			int width = (int)(display.Width * 0.75f), height = (int)(display.Height * 0.75f);
			return new Rectangle(display.X + (display.Width - width) / 2, display.Y + (display.Height - height) / 2, width, height);
		}

		static (int, int) Back(Game game) => (game.GraphicsDevice.PresentationParameters.BackBufferWidth, game.GraphicsDevice.PresentationParameters.BackBufferHeight);

		[Fact]
		public void EngineWindowSwitchesModesWithOneEventEach()
		{
			TestGame.Run(game =>
			{
				PlatformWindowControl control = game.engine.Window_control;
				var display = Screen.GetBounds(new System.Drawing.Point(0, 0));
				int sizes = 0, modes = 0;
				Action on_size = () => sizes++, on_mode = () => modes++;
				control.OnSizeChange += on_size;
				control.OnFullScreenChange += on_mode;
				try
				{
					// With no argument the switch is borderless, so the back buffer takes the
					// display size rather than a chosen resolution.
					control.ToggleFullScreen();
					Assert.True(control.Fullscreen && game.Window.IsBorderless && !game.graphics.HardwareModeSwitch);
					Assert.Equal((display.Width, display.Height), Back(game));
					Assert.Equal((1, 1), (sizes, modes));
					SdlEvents.Frame(game);
					Assert.Equal(display.Width, game.engine.UI.controls.GetRectangle().global.width, 0);

					control.ToggleFullScreen();
					Assert.False(control.Fullscreen || game.Window.IsBorderless);
					Assert.Equal(Windowed(), game.Window.ClientBounds);
					Assert.Equal(Windowed(), control.current_bounds);
					Assert.Equal((2, 2), (sizes, modes));

					// Hardware switching takes the chosen resolution.
					control.Fullscreen_resolution = new Point(800, 600);
					control.ToggleFullScreen(false);
					Assert.True(control.Fullscreen && game.graphics.HardwareModeSwitch);
					Assert.Equal((800, 600), Back(game));
					control.Fullscreen_resolution = new Point(640, 480);
					// A resolution set while hardware fullscreen is active reads back as the old
					// 800×600.
					Assert.Equal(new Point(800, 600), control.Fullscreen_resolution);
					control.SetWindowed();
					Assert.Equal(Windowed(), game.Window.ClientBounds);
					// Each of the four mode changes so far raised exactly one size event and one
					// mode event.
					Assert.Equal((4, 4), (sizes, modes));

					// A resize from outside: the back buffer and the UI follow, with one event.
					SdlEvents.SDL_SetWindowSize(game.Window.Handle, 800, 600);
					SdlEvents.Frame(game);
					// The outside resize adds one size event, making five.
					Assert.Equal((800, 600, 5), (Back(game).Item1, Back(game).Item2, sizes));
					Assert.Equal(800, game.engine.UI.controls.GetRectangle().global.width, 0);

					control.Minimum_size = new Point(300, 200);
					// The minimum size is pushed to SDL and read back from it.
					SdlEvents.SDL_GetWindowMinimumSize(game.Window.Handle, out int w, out int h);
					Assert.Equal((300, 200), (w, h));
				}
				finally
				{
					control.OnSizeChange -= on_size;
					control.OnFullScreenChange -= on_mode;
					control.SetWindowed();
					// A 1×1 minimum leaves later tests free to size the window.
					control.Minimum_size = new Point(1, 1);
				}
			});
		}

		[Fact]
		public void WindowControlSwitchesResizesAndTakesDrops()
		{
			TestGame.Run(game =>
			{
				WindowControl control = new WindowControl(game.graphics, game.Window);
				Assert.Equal((game.Window.ClientBounds.Width, game.Window.ClientBounds.Height), (control.Width, control.Height));
				int sizes = 0, modes = 0;
				string[] dropped = null;
				control.OnSizeChange += () => sizes++;
				control.OnFullScreenChange += () => modes++;
				control.DragDrop += (sender, e) => dropped = (string[])e.Data.GetData(DataFormats.FileDrop);
				try
				{
					control.Fullscreen_resolution = new Point(1024, 768);
					control.ToggleFullScreen(false);
					// In hardware fullscreen GWidth and GHeight report the chosen resolution.
					Assert.Equal((true, 1024, 768), (control.Fullscreen, control.GWidth, control.GHeight));
					control.ToggleFullScreen();
					Assert.Equal((false, 2, 2), (control.Fullscreen, sizes, modes));

					control.SetSize(640, 480);
					Assert.Equal((640, 480, 3), (control.Width, control.Height, sizes));
					// SetSizeOnCenter returns the new window location, matching Windowed at the
					// same 0.75 fraction.
					Assert.Equal(Windowed().Location, control.SetSizeOnCenter(0.75f));
					Assert.Equal(Windowed(), game.Window.ClientBounds);

					control.Maximum_size = new Point(1100, 900);
					SdlEvents.SDL_GetWindowMaximumSize(game.Window.Handle, out int w, out int h);
					Assert.Equal((1100, 900), (w, h));

					// The drop reaches the DragDrop handler as a FileDrop string array in the
					// order given.
					SdlEvents.Drop(game, "/tmp/a.png", "/tmp/b.txt");
					Assert.Equal(new[] { "/tmp/a.png", "/tmp/b.txt" }, dropped);
				}
				finally
				{
					control.Dispose();
					// The limit was set on the shared game window, so it is widened again after
					// Dispose.
					control.Maximum_size = new Point(16384, 16384);
					// Brings the engine's own control back in step with the window.
					game.engine.Window_control.SetWindowed();
				}
			});
		}
	}
}

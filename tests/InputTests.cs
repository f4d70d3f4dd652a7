/*
 * Drives the engine's keyboard, typing, game pad, mouse and touch input with real events.
 * SdlEvents builds raw SDL events in a zeroed stack buffer and pushes them onto SDL's queue. It
 * then runs MonoGame's SDL loop by reflection, because RunOneFrame alone leaves queued events
 * unread; Frame pumps and then steps the game once. Tests that go through the shared game's own
 * input call SdlEvents.Frame between events. Others build their own InputKey, InputMouse or
 * InputTouch and update them directly with hand-made states, with touches injected through
 * TouchPanel's non-public AddEvent.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using JALVOTRO.UI;
using JALVOTRO.Utility;
using KeyState = JALVOTRO.Utility.KeyState;
using MouseState = Microsoft.Xna.Framework.Input.MouseState;
using Xunit;

namespace JALVOTRO.Tests
{
	/// <summary>
	/// Real SDL events for the game window, and MonoGame's own SDL event loop, which
	/// Game.RunOneFrame does not run.
	/// </summary>
	static unsafe class SdlEvents
	{
		/// <summary>
		/// Names the shared library that the P/Invoke declarations below bind to at run time.
		/// </summary>
		const string lib = "libSDL2-2.0.so.0";
		[DllImport(lib)] static extern int SDL_PushEvent(byte* e);
		[DllImport(lib)] static extern uint SDL_GetWindowID(IntPtr window);
		[DllImport(lib)] static extern byte* SDL_malloc(nuint size);
		[DllImport(lib)] public static extern void SDL_WarpMouseInWindow(IntPtr window, int x, int y);
		[DllImport(lib)] public static extern void SDL_SetWindowSize(IntPtr window, int w, int h);
		[DllImport(lib)] public static extern void SDL_GetWindowMinimumSize(IntPtr window, out int w, out int h);
		[DllImport(lib)] public static extern void SDL_GetWindowMaximumSize(IntPtr window, out int w, out int h);

		/// <summary>
		/// Key codes for SdlEvents.Key; letters pass as their character, such as 's'.
		/// </summary>
		public const int left = 0x40000050, lctrl = 0x400000E0, lshift = 0x400000E1;

		delegate void Fill(byte* e);
		static void Push(Game game, uint type, int window_at, Fill fill)
		{
			// The buffer is cleared so every field the fill leaves alone is zero; the window id
			// goes at the offset the caller gives, so the event reaches the game's window.
			byte* e = stackalloc byte[56];
			new Span<byte>(e, 56).Clear();
			*(uint*)e = type;
			*(uint*)(e + window_at) = SDL_GetWindowID(game.Window.Handle);
			fill(e);
			// SDL copies the event into its queue when it is pushed, so the stack buffer may go
			// out of scope afterwards.
			SDL_PushEvent(e);
		}
		/// <summary>
		/// Down and up use different event types; the pressed flag and the key code go at fixed
		/// offsets.
		/// </summary>
		public static void Key(Game game, int sym, bool down) => Push(game, down ? 0x300u : 0x301u, 8, e => { e[12] = (byte)(down ? 1 : 0); *(int*)(e + 20) = sym; });
		/// <summary>
		/// Text takes at most 31 UTF-8 bytes, and the cleared buffer leaves a zero after it; longer
		/// text makes GetBytes throw.
		/// </summary>
		public static void Text(Game game, string text) => Push(game, 0x303, 8, e => Encoding.UTF8.GetBytes(text, new Span<byte>(e + 12, 31)));
		public static void Wheel(Game game, int y) => Push(game, 0x403, 8, e => *(int*)(e + 20) = y);
		public static void Drop(Game game, params string[] files)
		{
			foreach (string file in files)
			{
				// MonoGame frees the path with SDL_free once it polls the event.
				byte[] bytes = Encoding.UTF8.GetBytes(file + "\0");
				// The copy lives in SDL's heap rather than managed memory, since the event carries
				// only a pointer to it.
				byte* copy = SDL_malloc((nuint)bytes.Length);
				bytes.CopyTo(new Span<byte>(copy, bytes.Length));
				Push(game, 0x1000, 16, e => *(byte**)(e + 8) = copy);
			}
			// After all the files, one more event with only the type and window set follows.
			Push(game, 0x1003, 16, e => { });
		}
		public static void Pump(Game game)
		{
			// Platform is a non-public field of Game, and SdlRunLoop is the loop that reads SDL's
			// queue.
			object platform = typeof(Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
			platform.GetType().GetMethod("SdlRunLoop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(platform, null);
		}
		/// <summary>
		/// Pumps the events, then runs one fixed step (1/60 s) frame.
		/// </summary>
		public static void Frame(Game game)
		{
			Pump(game);
			// Resetting the elapsed time makes the frame a single step, however long the test took
			// since the last one.
			game.ResetElapsedTime();
			game.RunOneFrame();
		}
	}

	public class InputTests
	{
		const string lib = "libSDL2-2.0.so.0";
		[DllImport(lib)] static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);
		[DllImport(lib)] static extern int SDL_JoystickDetachVirtual(int index);
		[DllImport(lib)] static extern int SDL_JoystickGetDeviceInstanceID(int index);
		[DllImport(lib)] static extern IntPtr SDL_JoystickFromInstanceID(int id);
		[DllImport(lib)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
		[DllImport(lib)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);

		// A touch as MonoGame's touch platforms report it; DesktopGL reads none from SDL.
		static readonly MethodInfo add_touch = typeof(TouchPanel).GetMethod("AddEvent", BindingFlags.NonPublic | BindingFlags.Static, new[] { typeof(int), typeof(TouchLocationState), typeof(Vector2) });
		/// <summary>
		/// Every touch sits at height 20; only x varies.
		/// </summary>
		static void Touch(int id, TouchLocationState state, float x) => add_touch.Invoke(null, new object[] { id, state, new Vector2(x, 20) });

		[Fact]
		public void TypedCharactersReachKeyTypingAndAge()
		{
			TestGame.Run(game =>
			{
				// A first frame reads whatever events were already queued, so they do not mix with
				// the typed one.
				SdlEvents.Frame(game);
				SdlEvents.Text(game, "h");
				SdlEvents.Frame(game);
				Assert.Equal('h', game.keys.GetTypeKey(KeyState.Pressed).Char);
				// Typed again before the next frame (key repeat): the entry is held, not doubled.
				SdlEvents.Text(game, "h");
				SdlEvents.Frame(game);
				Assert.Equal(1, game.keys.GetTypeKey(KeyState.Holding).Frames);
				SdlEvents.Frame(game);
				// A frame with no text releases the entry, and the frame after that drops it
				// entirely.
				Assert.True(game.keys.GetTypeKey('h', KeyState.Released));
				SdlEvents.Frame(game);
				Assert.Null(game.keys.GetTypeKey(KeyState.Released, 0));
			});
		}

		[Fact]
		public void KeyBindingsKeepModifiersApartRebindAndRepeat()
		{
			TestGame.Run(game =>
			{
				// Binding 0 is plain S and binding 1 is Ctrl + S, so the same key feeds both and
				// the modifier tells them apart.
				InputKey keys = new InputKey(new[] { new KeyData { key = Keys.S, id = 0 }, new KeyData { key = Keys.S, id = 1, ctrl = true } });
				void Step(int sym = 0, bool down = true)
				{
					if (sym != 0)
						SdlEvents.Key(game, sym, down);
					SdlEvents.Pump(game);
					keys.Update(true, 1);
				}
				Step();
				Step('s');
				// Repeat with a period of 3 fires on the press itself.
				Assert.True(keys.GetKey(0, KeyState.Pressed) && keys.GetKey(1, KeyState.Up) && keys.GetRepeatKey(0, 3));
				Assert.True(keys.GetKey(Keys.S, KeyState.Pressed) && !keys.GetKey(Keys.S, KeyState.Up));
				Step();
				Step();
				// Two held steps later it is quiet, and the third held step fires again.
				Assert.True(keys.GetKey(0, KeyState.Holding) && !keys.GetRepeatKey(0, 3));
				Step();
				Assert.True(keys.GetRepeatKey(0, 3));
				Step('s', false);

				Step(SdlEvents.lctrl);
				Step('s');
				// With Ctrl down, S reaches binding 1 and plain S stays Up.
				Assert.True(keys.GetKey(1, KeyState.Pressed) && keys.GetKey(0, KeyState.Up));
				Assert.Equal("Ctrl + S", keys.GetKey(1));
				// Letting Ctrl go first must not start plain S while S is still down.
				Step(SdlEvents.lctrl, false);
				Step();
				Assert.True(keys.GetKey(1, KeyState.Up) && keys.GetKey(0, KeyState.Up));
				Step('s', false);

				// Binding 0 is set to D, then to E with a second argument of 1; afterwards S no
				// longer triggers it, while both E and D do.
				keys.SetKeyData(new KeyData { key = Keys.D, id = 0 });
				keys.SetKeyData(new KeyData { key = Keys.E, id = 0 }, 1);
				Step('s');
				Assert.True(keys.GetKey(0, KeyState.Up));
				Step('s', false);
				Step('e');
				Assert.True(keys.GetKey(0, KeyState.Pressed));
				// An update passed false drops the held binding straight to Up.
				keys.Update(false, 1);
				Assert.True(keys.GetKey(0, KeyState.Up));
				Step('e', false);
				Step('d');
				Assert.True(keys.GetKey(0, KeyState.Pressed));
				Step('d', false);
			});
		}

		[Fact]
		public void GamePadButtonsAndSticksCycle()
		{
			TestGame.Run(game =>
			{
				// Attaches a virtual joystick with 6 axes, 15 buttons and no hats; the returned
				// device index is detached in finally.
				int index = SDL_JoystickAttachVirtual(1, 6, 15, 0);
				try
				{
					SdlEvents.Frame(game);
					IntPtr joystick = SDL_JoystickFromInstanceID(SDL_JoystickGetDeviceInstanceID(index));
					InputGamePad pad = game.keys.Game_pad;
					SDL_JoystickSetVirtualButton(joystick, 0, 1);
					// Axis 0 at its maximum reads as 1 on the left stick's X delta.
					SDL_JoystickSetVirtualAxis(joystick, 0, short.MaxValue);
					SdlEvents.Frame(game);
					// On its first frame the button reads both Pressed and Holding.
					Assert.True(pad.GetButton(Buttons.A, KeyState.Pressed) && pad.GetButton(Buttons.A, KeyState.Holding));
					Assert.Equal(1, pad.thumb_stick_left.Delta.X, 0.01f);
					SdlEvents.Frame(game);
					// With the axis left unchanged, the stick's Delta returns to 0 on the next
					// frame.
					Assert.Equal((KeyState.Holding, 0f), (pad.GetButtonState(Buttons.A), pad.thumb_stick_left.Delta.X));
					SDL_JoystickSetVirtualButton(joystick, 0, 0);
					SdlEvents.Frame(game);
					Assert.Equal(KeyState.Released, pad.GetButtonState(Buttons.A));
					SdlEvents.Frame(game);
					Assert.Equal(KeyState.Up, pad.GetButtonState(Buttons.A));
				}
				finally
				{
					SDL_JoystickDetachVirtual(index);
					// The frame after detaching lets the shared game see the pad gone before the
					// next test.
					SdlEvents.Frame(game);
				}
			});
		}

		[Fact]
		public void MouseFollowsPointerAndRightCancelsLeft()
		{
			TestGame.Run(game =>
			{
				SdlEvents.SDL_WarpMouseInWindow(game.Window.Handle, 100, 50);
				SdlEvents.Wheel(game, 1);
				SdlEvents.Frame(game);
				// One wheel notch reads as 120 in scroll_wheel.
				Assert.Equal((new Vector2(100, 50), 120), (game.engine.Mouse.mouse_screen, game.engine.Mouse.scroll_wheel));
				SdlEvents.Frame(game);
				// On the next frame the wheel value resets to 0, and with the pointer still, one
				// idle frame is counted.
				Assert.Equal((0, 1), (game.engine.Mouse.scroll_wheel, game.engine.Mouse.idle_frames));

				InputMouse mouse = new InputMouse();
				ButtonState B(bool down) => down ? ButtonState.Pressed : ButtonState.Released;
				// Each step feeds a hand-made state at height 50 into a 960 x 768 area, with the
				// other buttons released.
				void Step(int x, bool left, bool right = false) => mouse.Update(new MouseState(x, 50, 0, B(left), B(false), B(right), B(false), B(false)), new Rectangle(0, 0, 960, 768), true);
				Step(100, true);
				Step(120, true);
				// mouse_screen_left keeps where the left press began, 100, not the current 120.
				Assert.Equal((KeyState.Holding, new Vector2(100, 50)), (mouse.left, mouse.mouse_screen_left));
				Step(120, true, true);
				Step(120, true, true);
				Step(120, true, true);
				// Holding right together with left cancels left: left goes Up with the cancel flag
				// set.
				Assert.True(mouse.left == KeyState.Up && mouse.left_cancel_this_frame);
				Step(120, true);
				// The flag lasts one frame, and left stays Up while still held; only a release and
				// a new press give Pressed again.
				Assert.True(mouse.left == KeyState.Up && !mouse.left_cancel_this_frame);
				Step(120, false);
				Step(120, true);
				Assert.Equal(KeyState.Pressed, mouse.left);
				// Leaving the window drops the buttons straight to Up.
				Step(2000, true);
				Assert.Equal(KeyState.Up, mouse.left);
				// Idle frames count only while the pointer rests.
				Step(130, false);
				Step(200, false);
				// Moving from 130 to 200 resets the count, and the next step without movement
				// makes it 1.
				Assert.Equal(0, mouse.idle_frames);
				Step(200, false);
				Assert.Equal(1, mouse.idle_frames);
			});
		}

		[Fact]
		public void TouchPinchAndBridgeCycle()
		{
			TestGame.Run(game =>
			{
				// The bridge turns touch input into mouse-like state; attaching the same touch
				// twice throws.
				InputTouch touch = new InputTouch();
				InputBridge bridge = new InputBridge();
				bridge.Attach(touch);
				Assert.Throws<InvalidOperationException>(() => bridge.Attach(touch));
				void Step() => bridge.Update(new Rectangle(0, 0, 960, 768), true, 1);
				try
				{
					Touch(1, TouchLocationState.Pressed, 200);
					Step();
					Assert.Equal((KeyState.Pressed, MouseButton.Left, new Vector2(200, 20)), (bridge.State, bridge.Button, bridge.Position));
					Touch(2, TouchLocationState.Pressed, 220);
					Step();
					// Two fingers 20 apart give a distance of 20, a delta of 0 on the pinch's
					// first frame, and their midpoint 210 as the position.
					Assert.Equal((KeyState.Holding, 2, 20f, 0f, new Vector2(210, 20)), (bridge.State, touch.Touches, touch.Distance, touch.Distance_delta.Value, touch.Position));
					Touch(2, TouchLocationState.Moved, 240);
					Step();
					// Moving the second finger to 240 widens the distance to 40, a delta of 20.
					Assert.Equal((40f, 20f), (bridge.Touch_distance, bridge.Touch_distance_delta));
					Touch(1, TouchLocationState.Released, 200);
					Touch(2, TouchLocationState.Released, 240);
					Step();
					Step();
					Assert.Equal((KeyState.Released, 4f), (bridge.State, bridge.Pressed_time));
					Step();
					// One step later the bridge is Up and has been idle for 1.
					Assert.Equal((KeyState.Up, 1f), (bridge.State, bridge.Idle_time));
					// A second tap soon after, near the first, counts as the right button.
					Touch(3, TouchLocationState.Pressed, 230);
					Step();
					Assert.Equal((KeyState.Pressed, MouseButton.Right, 1), (bridge.State, bridge.Button, touch.Pressed_frames));
				}
				finally
				{
					// Lifting the third touch and stepping leaves TouchPanel with no active touch
					// for later tests.
					Touch(3, TouchLocationState.Released, 230);
					Step();
				}
			});
		}
	}
}

using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.Utility;
using Xunit;

namespace JALVOTRO.Tests
{
	/// <summary>
	/// Real SDL events for the game window, and MonoGame's own SDL event loop, which
	/// Game.RunOneFrame does not run by itself.
	/// </summary>
	static unsafe class SdlEvents
	{
		const string lib = "libSDL2-2.0.so.0";
		[DllImport(lib)] static extern int SDL_PushEvent(byte* e);
		[DllImport(lib)] static extern uint SDL_GetWindowID(IntPtr window);
		[DllImport(lib)] static extern byte* SDL_malloc(nuint size);
		[DllImport(lib)] public static extern void SDL_WarpMouseInWindow(IntPtr window, int x, int y);
		[DllImport(lib)] public static extern void SDL_GetWindowMinimumSize(IntPtr window, out int w, out int h);
		[DllImport(lib)] public static extern void SDL_GetWindowMaximumSize(IntPtr window, out int w, out int h);

		public const int left = 0x40000050, right = 0x4000004F, lctrl = 0x400000E0, lshift = 0x400000E1;

		delegate void Fill(byte* e);

		static void Push(Game game, uint type, int window_at, Fill fill)
		{
			byte* e = stackalloc byte[56];
			new Span<byte>(e, 56).Clear();
			*(uint*)e = type;
			*(uint*)(e + window_at) = SDL_GetWindowID(game.Window.Handle);
			fill(e);
			SDL_PushEvent(e);
		}
		public static void Key(Game game, int sym, bool down) => Push(game, down ? 0x300u : 0x301u, 8, e => { e[12] = (byte)(down ? 1 : 0); *(int*)(e + 20) = sym; });
		public static void Text(Game game, string text) => Push(game, 0x303, 8, e => Encoding.UTF8.GetBytes(text, new Span<byte>(e + 12, 31)));
		public static void Wheel(Game game, int y) => Push(game, 0x403, 8, e => *(int*)(e + 20) = y);
		public static void Drop(Game game, params string[] files)
		{
			foreach (string file in files)
			{
				byte[] bytes = Encoding.UTF8.GetBytes(file + "\0");
				byte* copy = SDL_malloc((nuint)bytes.Length);
				bytes.CopyTo(new Span<byte>(copy, bytes.Length));
				Push(game, 0x1000, 16, e => *(byte**)(e + 8) = copy);
			}
			Push(game, 0x1003, 16, e => { });
		}
		/// <summary>
		/// Pumps the queued events into MonoGame, then runs exactly one fixed step frame.
		/// </summary>
		public static void Frame(Game game)
		{
			Pump(game);
			game.ResetElapsedTime();
			game.RunOneFrame();
		}
		public static void Pump(Game game)
		{
			const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
			object platform = typeof(Game).GetField("Platform", flags).GetValue(game);
			platform.GetType().GetMethod("SdlRunLoop", flags).Invoke(platform, null);
		}
	}

	public class InputTests
	{
	}
}

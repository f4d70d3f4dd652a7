// Stands in for Windows Forms, the host of MonoGame's Windows DirectX game window, which cannot
// run here. Written from its callers in src/ (PlatformWindowControl, WindowControl, KeyTyping,
// TextBlock): only the members they use, doing the work over SDL2, the library MonoGame DesktopGL
// loads (libSDL2-2.0.so.0), whose SDL_Window* is the game window's Handle.
// Typed characters and dropped files are seen through an SDL event watch, which leaves MonoGame's
// own event loop untouched. Event structs are read at their SDL2 x86_64 layout.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
	public enum FormWindowState
	{
		Normal,
		Minimized,
		Maximized,
	}

	public enum TextDataFormat
	{
		UnicodeText,
	}

	public class KeyPressEventArgs : EventArgs
	{
		public char KeyChar { get; }

		public KeyPressEventArgs(char key_char)
		{
			KeyChar = key_char;
		}
	}

	public delegate void KeyPressEventHandler(object sender, KeyPressEventArgs e);

	public static class DataFormats
	{
		public const string FileDrop = "FileDrop";
	}

	public interface IDataObject
	{
		object GetData(string format);
	}

	/// <summary>
	/// Holds the paths of the files dropped in one drop, under DataFormats.FileDrop.
	/// </summary>
	public class DragEventArgs : EventArgs
	{
		private class FileData : IDataObject
		{
			public string[] files;

			public object GetData(string format) => format == DataFormats.FileDrop ? files : null;
		}

		public IDataObject Data { get; }

		public DragEventArgs(string[] files)
		{
			Data = new FileData { files = files };
		}
	}

	public delegate void DragEventHandler(object sender, DragEventArgs e);

	public class Control
	{
		/// <summary>
		/// The one Form of each SDL window, by SDL window id.
		/// </summary>
		private static readonly Dictionary<uint, Form> forms = new();

		/// <summary>
		/// Returns null when the handle is not an SDL window.
		/// </summary>
		public static Control FromHandle(IntPtr handle)
		{
			uint id = handle == IntPtr.Zero ? 0 : Sdl.SDL_GetWindowID(handle);
			if (id == 0)
			{
				return null;
			}
			if (!forms.TryGetValue(id, out Form form))
			{
				if (forms.Count == 0)
				{
					unsafe
					{
						Sdl.SDL_AddEventWatch(&Watch, IntPtr.Zero);
					}
				}
				form = new Form(handle);
				forms.Add(id, form);
			}
			return form;
		}

		/// <summary>
		/// Called by SDL for every event as it is queued, before MonoGame polls it.
		/// </summary>
		[UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
		private static unsafe int Watch(IntPtr user_data, IntPtr e)
		{
			uint type = *(uint*)e;
			if (type == Sdl.SDL_TEXTINPUT && forms.TryGetValue(*(uint*)(e + 8), out Form form))
			{
				string text = Marshal.PtrToStringUTF8(e + 12);
				foreach (char c in text)
				{
					form.OnKeyPress(new KeyPressEventArgs(c));
				}
			}
			else if (type == Sdl.SDL_DROPFILE && forms.TryGetValue(*(uint*)(e + 16), out form))
			{
				form.dropped.Add(Marshal.PtrToStringUTF8(*(IntPtr*)(e + 8)));
			}
			else if (type == Sdl.SDL_DROPCOMPLETE && forms.TryGetValue(*(uint*)(e + 16), out form))
			{
				form.OnDrop();
			}
			return 1;
		}
	}

	public class Form : Control
	{
		private readonly IntPtr window;
		internal readonly List<string> dropped = new();

		public event KeyPressEventHandler KeyPress;
		public event DragEventHandler DragEnter;
		public event DragEventHandler DragDrop;

		/// <summary>
		/// Dropped files are announced only while this is true.
		/// </summary>
		public bool AllowDrop { get; set; }

		internal Form(IntPtr window)
		{
			this.window = window;
		}

		public FormWindowState WindowState
		{
			set
			{
				switch (value)
				{
					case FormWindowState.Minimized: Sdl.SDL_MinimizeWindow(window); break;
					case FormWindowState.Maximized: Sdl.SDL_MaximizeWindow(window); break;
					default: Sdl.SDL_RestoreWindow(window); break;
				}
			}
		}

		public Size MinimumSize
		{
			set => Sdl.SDL_SetWindowMinimumSize(window, value.Width, value.Height);
		}

		public Size MaximumSize
		{
			set => Sdl.SDL_SetWindowMaximumSize(window, value.Width, value.Height);
		}

		/// <summary>
		/// The horizontal DPI of the display the window is on. Where SDL cannot tell it (a display
		/// that reports no physical size, such as Xvfb's), 96, what Windows gives an unscaled
		/// display.
		/// </summary>
		public int DeviceDpi
		{
			get
			{
				if (Sdl.SDL_GetDisplayDPI(Sdl.SDL_GetWindowDisplayIndex(window), out _, out float dpi, out _) != 0)
				{
					return 96;
				}
				return (int)MathF.Round(dpi);
			}
		}

		public void Activate()
		{
			Sdl.SDL_RaiseWindow(window);
		}

		internal void OnKeyPress(KeyPressEventArgs e)
		{
			KeyPress?.Invoke(this, e);
		}

		/// <summary>
		/// SDL reports a drop only once it lands, so DragEnter and DragDrop are raised together,
		/// with all files of the drop.
		/// </summary>
		internal void OnDrop()
		{
			string[] files = dropped.ToArray();
			dropped.Clear();
			if (AllowDrop && files.Length > 0)
			{
				DragEventArgs e = new(files);
				DragEnter?.Invoke(this, e);
				DragDrop?.Invoke(this, e);
			}
		}
	}

	public static class Screen
	{
		/// <summary>
		/// The bounds of the display holding the point, or of the first display when none does.
		/// </summary>
		public static Rectangle GetBounds(Point point)
		{
			int count = Sdl.SDL_GetNumVideoDisplays();
			for (int i = 0; i < count; i++)
			{
				Rectangle bounds = GetBounds(i);
				if (bounds.Contains(point))
				{
					return bounds;
				}
			}
			return GetBounds(0);
		}

		private static Rectangle GetBounds(int display)
		{
			if (Sdl.SDL_GetDisplayBounds(display, out Sdl.Rect r) != 0)
			{
				throw new InvalidOperationException(Sdl.Error());
			}
			return new Rectangle(r.x, r.y, r.w, r.h);
		}
	}

	public static class Clipboard
	{
		public static void SetText(string text, TextDataFormat format)
		{
			if (Sdl.SDL_SetClipboardText(text) != 0)
			{
				throw new ExternalException(Sdl.Error());
			}
		}

		public static string GetText(TextDataFormat format)
		{
			IntPtr text = Sdl.SDL_GetClipboardText();
			try
			{
				return Marshal.PtrToStringUTF8(text) ?? "";
			}
			finally
			{
				Sdl.SDL_free(text);
			}
		}
	}

	/// <summary>
	/// The SDL2 functions used, from the same library file MonoGame loads.
	/// </summary>
	internal static unsafe class Sdl
	{
		private const string lib = "libSDL2-2.0.so.0";

		public const uint SDL_TEXTINPUT = 0x303, SDL_DROPFILE = 0x1000, SDL_DROPCOMPLETE = 0x1003;

		public struct Rect
		{
			public int x, y, w, h;
		}

		[DllImport(lib)] public static extern int SDL_AddEventWatch(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, int> filter, IntPtr user_data);
		[DllImport(lib)] public static extern uint SDL_GetWindowID(IntPtr window);
		[DllImport(lib)] public static extern void SDL_MinimizeWindow(IntPtr window);
		[DllImport(lib)] public static extern void SDL_MaximizeWindow(IntPtr window);
		[DllImport(lib)] public static extern void SDL_RestoreWindow(IntPtr window);
		[DllImport(lib)] public static extern void SDL_RaiseWindow(IntPtr window);
		[DllImport(lib)] public static extern void SDL_SetWindowMinimumSize(IntPtr window, int w, int h);
		[DllImport(lib)] public static extern void SDL_SetWindowMaximumSize(IntPtr window, int w, int h);
		[DllImport(lib)] public static extern int SDL_GetWindowDisplayIndex(IntPtr window);
		[DllImport(lib)] public static extern int SDL_GetDisplayDPI(int display, out float ddpi, out float hdpi, out float vdpi);
		[DllImport(lib)] public static extern int SDL_GetNumVideoDisplays();
		[DllImport(lib)] public static extern int SDL_GetDisplayBounds(int display, out Rect rect);
		[DllImport(lib)] public static extern int SDL_SetClipboardText([MarshalAs(UnmanagedType.LPUTF8Str)] string text);
		[DllImport(lib)] public static extern IntPtr SDL_GetClipboardText();
		[DllImport(lib)] public static extern void SDL_free(IntPtr memory);
		[DllImport(lib)] private static extern IntPtr SDL_GetError();

		public static string Error() => Marshal.PtrToStringUTF8(SDL_GetError());
	}
}

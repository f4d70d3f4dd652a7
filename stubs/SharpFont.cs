// Stands in for the SharpFont binding library, which no registry here serves. Written from its
// callers in src/ (FreeFont, FreeFontSystem, PrototypeFont): only the members they use, as a thin
// binding that hands the work to Debian's FreeType (libfreetype6, libfreetype.so.6).
// The native structs are read at their x86_64 Linux (LP64) layout, where FT_Long and FT_Pos are
// 64-bit like nint.
using System;
using System.Runtime.InteropServices;

namespace SharpFont
{
	public enum LoadFlags
	{
		NoBitmap = 0x8,
	}

	public enum LoadTarget
	{
		Mono = 2 << 16,
	}

	public enum RenderMode
	{
		Normal = 0,
	}

	public enum GlyphFormat : uint
	{
		Bitmap = 0x62697473, // 'bits'
	}

	/// <summary>A 26.6 fixed point number, as FreeType gives sizes and glyph metrics.</summary>
	public struct Fixed26Dot6
	{
		public nint Value;

		public static implicit operator Fixed26Dot6(int value) => new Fixed26Dot6 { Value = (nint)value << 6 };
		public static explicit operator float(Fixed26Dot6 value) => value.Value / 64f;
	}

	public class Library : IDisposable
	{
		internal IntPtr Handle;

		public Library()
		{
			Native.Check(Native.FT_Init_FreeType(out Handle));
		}

		public void Dispose()
		{
			if (Handle != IntPtr.Zero)
				Native.FT_Done_FreeType(Handle);
			Handle = IntPtr.Zero;
		}
	}

	public class Face : IDisposable
	{
		IntPtr handle;
		GCHandle memory;

		public Face(Library library, string path)
		{
			Native.Check(Native.FT_New_Face(library.Handle, path, 0, out handle));
		}

		public Face(Library library, byte[] file, int faceIndex)
		{
			// FreeType reads the font from this buffer for as long as the face lives.
			memory = GCHandle.Alloc(file, GCHandleType.Pinned);
			int error = Native.FT_New_Memory_Face(library.Handle, memory.AddrOfPinnedObject(), file.Length, faceIndex, out handle);
			if (error != 0)
				memory.Free();
			Native.Check(error);
		}

		unsafe Native.FaceRec* Rec => (Native.FaceRec*)handle;

		public unsafe int GlyphCount => (int)Rec->num_glyphs;
		public unsafe bool IsScalable => (Rec->face_flags & 1) != 0;
		public unsafe short Height => Rec->height;
		public unsafe ushort UnitsPerEM => Rec->units_per_EM;
		public unsafe GlyphSlot Glyph => new GlyphSlot(Rec->glyph);

		public void SetCharSize(Fixed26Dot6 width, Fixed26Dot6 height, uint horizontalResolution, uint verticalResolution)
		{
			Native.Check(Native.FT_Set_Char_Size(handle, width.Value, height.Value, horizontalResolution, verticalResolution));
		}

		public uint GetCharIndex(uint charCode) => Native.FT_Get_Char_Index(handle, charCode);

		public void LoadGlyph(uint glyphIndex, LoadFlags flags, LoadTarget target)
		{
			Native.Check(Native.FT_Load_Glyph(handle, glyphIndex, (int)flags | (int)target));
		}

		public void Dispose()
		{
			if (handle != IntPtr.Zero)
				Native.FT_Done_Face(handle);
			handle = IntPtr.Zero;
			if (memory.IsAllocated)
				memory.Free();
		}
	}

	public struct GlyphMetrics
	{
		public Fixed26Dot6 Width;
		public Fixed26Dot6 Height;
		public Fixed26Dot6 HorizontalBearingX;
		public Fixed26Dot6 HorizontalBearingY;
		public Fixed26Dot6 HorizontalAdvance;
		public Fixed26Dot6 VerticalBearingX;
		public Fixed26Dot6 VerticalBearingY;
		public Fixed26Dot6 VerticalAdvance;
	}

	public class GlyphSlot
	{
		readonly IntPtr handle;

		internal GlyphSlot(IntPtr handle) { this.handle = handle; }

		unsafe Native.GlyphSlotRec* Rec => (Native.GlyphSlotRec*)handle;

		public unsafe GlyphFormat Format => Rec->format;
		public unsafe GlyphMetrics Metrics => Rec->metrics;
		public unsafe FTBitmap Bitmap => new FTBitmap((IntPtr)(&Rec->bitmap));

		public void RenderGlyph(RenderMode mode)
		{
			Native.Check(Native.FT_Render_Glyph(handle, mode));
		}
	}

	/// <summary>A view of a bitmap that the glyph slot owns; it is valid until the slot loads another glyph.</summary>
	public class FTBitmap : IDisposable
	{
		IntPtr handle;

		internal FTBitmap(IntPtr handle) { this.handle = handle; }

		unsafe Native.BitmapRec* Rec => (Native.BitmapRec*)handle;

		public unsafe int Width => (int)Rec->width;
		public unsafe int Rows => (int)Rec->rows;

		/// <summary>A copy of the pixel buffer, rows times the absolute pitch bytes.</summary>
		public unsafe byte[] BufferData
		{
			get
			{
				byte[] data = new byte[Rec->rows * Math.Abs(Rec->pitch)];
				if (data.Length != 0)
					Marshal.Copy(Rec->buffer, data, 0, data.Length);
				return data;
			}
		}

		// FreeType frees the buffer with the slot, so letting go of the view is all there is to do.
		public void Dispose() { handle = IntPtr.Zero; }
	}

	static class Native
	{
		const string lib = "libfreetype.so.6";

		[StructLayout(LayoutKind.Sequential)]
		internal struct FaceRec
		{
			public nint num_faces, face_index, face_flags, style_flags, num_glyphs;
			public IntPtr family_name, style_name;
			public int num_fixed_sizes;
			public IntPtr available_sizes;
			public int num_charmaps;
			public IntPtr charmaps;
			public IntPtr generic_data, generic_finalizer;
			public nint bbox_xMin, bbox_yMin, bbox_xMax, bbox_yMax;
			public ushort units_per_EM;
			public short ascender, descender, height, max_advance_width, max_advance_height, underline_position, underline_thickness;
			public IntPtr glyph;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct BitmapRec
		{
			public uint rows, width;
			public int pitch;
			public IntPtr buffer;
			public ushort num_grays;
			public byte pixel_mode, palette_mode;
			public IntPtr palette;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct GlyphSlotRec
		{
			public IntPtr library, face, next;
			public uint glyph_index;
			public IntPtr generic_data, generic_finalizer;
			public GlyphMetrics metrics;
			public nint linearHoriAdvance, linearVertAdvance, advance_x, advance_y;
			public GlyphFormat format;
			public BitmapRec bitmap;
		}

		internal static void Check(int error)
		{
			if (error != 0)
				throw new Exception("FreeType error " + error);
		}

		[DllImport(lib)] internal static extern int FT_Init_FreeType(out IntPtr library);
		[DllImport(lib)] internal static extern int FT_Done_FreeType(IntPtr library);
		[DllImport(lib)] internal static extern int FT_New_Face(IntPtr library, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint faceIndex, out IntPtr face);
		[DllImport(lib)] internal static extern int FT_New_Memory_Face(IntPtr library, IntPtr file, nint size, nint faceIndex, out IntPtr face);
		[DllImport(lib)] internal static extern int FT_Done_Face(IntPtr face);
		[DllImport(lib)] internal static extern int FT_Set_Char_Size(IntPtr face, nint width, nint height, uint horizontalResolution, uint verticalResolution);
		[DllImport(lib)] internal static extern uint FT_Get_Char_Index(IntPtr face, nuint charCode);
		[DllImport(lib)] internal static extern int FT_Load_Glyph(IntPtr face, uint glyphIndex, int flags);
		[DllImport(lib)] internal static extern int FT_Render_Glyph(IntPtr slot, RenderMode mode);
	}
}

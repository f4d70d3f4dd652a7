namespace JALVOTRO.Drawing.FreeType;

using System;
using SharpFont;

public class FreeFont : IDisposable {
	private Library library;
	private Face face;

	public LoadTarget load_target;

	public int Scale { get; private set; }
	public int Glyphs => face.GlyphCount;
	public bool Scalable => face.IsScalable;
	public float Line_spacing => face.Height * Scale / (float)face.UnitsPerEM;

	public FreeFont(string path, int scale) {
		Scale = scale;
		library = new Library();
		face = new Face(library, path);
		// Height is given in points at 72 dpi, so scale is the em size in pixels, as FreeFontSystem
		// takes it for the baseline and line spacing.
		face.SetCharSize(0, scale, 0, 72);
	}

	public FreeFont(byte[] file, int scale) {
		Scale = scale;

		library = new Library();
		face = new Face(library, file, 0);
		face.SetCharSize(0, scale, 0, 72);
	}

	public void Dispose() {
		face.Dispose();
		library.Dispose();
	}

	public FreeGlyph? GetGlyph(char character) {
		// Find character
		uint index = face.GetCharIndex(character);
		// Index 0 is the missing-glyph slot, so unmapped characters yield null instead of a
		// placeholder box.
		if (index == 0)
			return null;

		// Load character
		face.LoadGlyph(index, LoadFlags.NoBitmap, load_target);

		// Render if not bitmap
		if (face.Glyph.Format != GlyphFormat.Bitmap)
			face.Glyph.RenderGlyph(RenderMode.Normal);

		// Return complete glyph
		return new FreeGlyph(face.Glyph, face.Glyph.Bitmap);
	}
}

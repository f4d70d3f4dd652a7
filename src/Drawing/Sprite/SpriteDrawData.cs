/*
 * Builds a textured quad as four corners, top-left, top-right, bottom-left and bottom-right, and
 * appends it to a vertex buffer with a colour. It is either centred on an offset with a zoom or
 * stretched over a destination rectangle. Screen and uv arrays share that corner order in every
 * method.
 */
namespace JALVOTRO.Drawing.Sprite;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using STVisual.Utility;

public class SpriteDrawData {
	/// <summary>
	/// Corner offsets from the quad's centre, in the same units as the bounds.
	/// </summary>
	private readonly Vector2[] screen;
	private readonly Vector2[] uv;

	/// <summary>
	/// Both arrays are kept by reference and must hold at least four entries.
	/// </summary>
	public SpriteDrawData(Vector2[] screen, Vector2[] uv) {
		this.screen = screen;
		this.uv = uv;
	}

	/// <summary>
	/// Corners are centred on the origin, so width 32 and height 16 give corners at plus or minus
	/// 16 and 8.
	/// </summary>
	public SpriteDrawData(TextureData texture, VectorRectangle bounds) {
		// Setup screen coordinates
		screen = new Vector2[]{
			new(-bounds.Width/2f,	-bounds.Height/2f),
			new( bounds.Width/2f,	-bounds.Height/2f),
			new(-bounds.Width/2f,	 bounds.Height/2f),
			new( bounds.Width/2f,	 bounds.Height/2f)
		};

		// Setup uv coordinates
		bounds.x1 *= texture.Texel_width;
		// Scaling by texel size turns the bounds into uv; with Texel_width 1/256, x1 of 64 becomes
		// 0.25.
		bounds.x2 *= texture.Texel_width;
		bounds.y1 *= texture.Texel_height;
		bounds.y2 *= texture.Texel_height;
		uv = new Vector2[]{
			new(bounds.x1, bounds.y1),
			new(bounds.x2, bounds.y1),
			new(bounds.x1, bounds.y2),
			new(bounds.x2, bounds.y2)
		};
	}

	/// <summary>
	/// Each corner is scaled by zoom, then moved by offset; zoom 2 and offset (100,50) turn corner
	/// (-16,-8) into (68,34).
	/// </summary>
	public void Add(GrowArray<VertexPositionColorTexture> vertices,
	                Vector2 offset, Color color, float zoom = 1f) {
		vertices.Add(new VertexPositionColorTexture(
			new Vector3(screen[0].X*zoom + offset.X, screen[0].Y*zoom + offset.Y, 0),
			color,
			new Vector2(uv[0].X, uv[0].Y)
		));
		vertices.Add(new VertexPositionColorTexture(
			new Vector3(screen[1].X*zoom + offset.X, screen[1].Y*zoom + offset.Y, 0),
			color,
			new Vector2(uv[1].X, uv[1].Y)
		));
		vertices.Add(new VertexPositionColorTexture(
			new Vector3(screen[2].X*zoom + offset.X, screen[2].Y*zoom + offset.Y, 0),
			color,
			new Vector2(uv[2].X, uv[2].Y)
		));
		vertices.Add(new VertexPositionColorTexture(
			new Vector3(screen[3].X*zoom + offset.X, screen[3].Y*zoom + offset.Y, 0),
			color,
			new Vector2(uv[3].X, uv[3].Y)
		));
	}

	/// <summary>
	/// Screen offsets and zoom are not used; the same texture region is stretched over the
	/// destination edges.
	/// </summary>
	public void Add(GrowArray<VertexPositionColorTexture> vertices,
	                VectorRectangle destination, Color color) {
		vertices.Add(new VertexPositionColorTexture(
			new Vector3(destination.x1, destination.y1, 0),
			color,
			new Vector2(uv[0].X, uv[0].Y)
		));
		vertices.Add(new VertexPositionColorTexture(
			new Vector3(destination.x2, destination.y1, 0),
			color,
			new Vector2(uv[1].X, uv[1].Y)
		));
		vertices.Add(new VertexPositionColorTexture(
			new Vector3(destination.x1, destination.y2, 0),
			color,
			new Vector2(uv[2].X, uv[2].Y)
		));
		vertices.Add(new VertexPositionColorTexture(
			new Vector3(destination.x2, destination.y2, 0),
			color,
			new Vector2(uv[3].X, uv[3].Y)
		));
	}
}

/*
 * Draws the whole Atlas texture into a destination rectangle. One path adds a quad to a
 * single-texture layer through a DrawTexture. The other adds four vertices to a two-texture layer
 * through a DrawMultiTexture that has the same texture in both slots. Width and Height are read
 * from Atlas on every access.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.UI;
using STVisual.Utility;

namespace JALVOTRO.Drawing.Sprite
{
	/// <summary>
	/// A whole texture stretched over the destination.
	/// </summary>
	public class SimpleSprite : ISpriteUI
	{
		private DrawTexture draw_texture;
		private DrawMultiTexture draw_multi_texture;

		public TextureData Atlas { get; private set; }
		public int Width => Atlas.Width;
		public int Height => Atlas.Height;

		public SimpleSprite(TextureData texture)
		{
			Atlas = texture;
			draw_texture = new DrawTexture(texture);
			// Both slots get the atlas texture as Texture_safe holds it when the sprite is
			// constructed.
			draw_multi_texture = new DrawMultiTexture(texture.Texture_safe, texture.Texture_safe);
		}

		public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
		{
			// The Vector4 packs the corners as x1, y1 (top left) and x2, y2 (bottom right).
			layer.Add(draw_texture, new Vector4(destination.x1, destination.y1, destination.x2, destination.y2), color);
		}
		/// <summary>
		/// The second texture coordinates are the first moved by offset.
		/// </summary>
		public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1)
		{
			// The vertices go top-left, top-right, bottom-left, bottom-right, and the first
			// coordinates span 0 to 1 so the whole texture is covered. For example, an offset of
			// (0.5, 0) makes the second coordinates run from 0.5 to 1.5 across the quad.
			layer.Add(draw_multi_texture, new VertexPositionColor2Texture[]
			{
				new VertexPositionColor2Texture(new Vector3(destination.x1, destination.y1, 0), color, new Vector2(0, 0), offset),
				new VertexPositionColor2Texture(new Vector3(destination.x2, destination.y1, 0), color, new Vector2(1, 0), new Vector2(1, 0) + offset),
				new VertexPositionColor2Texture(new Vector3(destination.x1, destination.y2, 0), color, new Vector2(0, 1), new Vector2(0, 1) + offset),
				new VertexPositionColor2Texture(new Vector3(destination.x2, destination.y2, 0), color, new Vector2(1, 1), new Vector2(1, 1) + offset)
			});
		}
	}
}

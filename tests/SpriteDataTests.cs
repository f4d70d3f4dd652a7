/*
 * Checks sprite metadata read from a saved stream and the quads SpriteDrawData appends. The first
 * test writes a header and one rectangle with offset per frame and direction, then checks bounds
 * and UVs. The second test checks positions, texture coordinates and colours of the vertices.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.Sprite;
using JALVOTRO.Image;
using JALVOTRO.Utility;
using STVisual.Utility;
using Xunit;

namespace JALVOTRO.Tests
{
	public class SpriteDataTests
	{
		[Fact]
		public void StsiSpriteDataReadsFramesFromASavedStream()
		{
			SavingStream save = new SavingStream();
			save = save + 1 + "sprite" + 2 + 2 + 1.5f;
			// Rectangle i sits at x = i * 32, y 16, size 32 by 48, offset (i, -2i); for i = 3 that
			// is (96, 16, 32, 48) and (3, -6).
			for (int i = 0; i < 4; i++)
				save = save + i * 32 + 16 + 32 + 48 + (float)i + -2f * i;

			StsiSpriteData data = new StsiSpriteData(new MemoryStream(save.ToArray()));
			Assert.Equal((2, 2, 1.5f), (data.Frames, data.Directions, data.Scale));
			Assert.Equal(4, data.Rectangles.Length);
			Assert.Equal(new Rectangle(96, 16, 32, 48), data.Rectangles[3]);
			Assert.Equal(new Vector2(3, -6), data.Offsets[3]);

			// Bounds are the offset plus the size: 3 + 32 = 35, -6 + 48 = 42.
			VectorRectangle bounds = data.GetBounds(3);
			Assert.Equal((3f, -6f, 35f, 42f), (bounds.x1, bounds.y1, bounds.x2, bounds.y2));
			// Meant by its comment: x, y, width and height, each over the texture size.
			VectorRectangle uv = data.GetUV(256, 128, 3);
			// 96 / 256 = 0.375, 16 / 128 = 0.125, 32 / 256 = 0.125, 48 / 128 = 0.375.
			Assert.Equal((0.375f, 0.125f, 0.125f, 0.375f), (uv.x1, uv.y1, uv.x2, uv.y2));
		}

		[Fact]
		public void SpriteDrawDataAddsQuadsWithTextureCorners()
		{
			using TextureData texture = new TextureData("JALVOTRO.Engine.Assets.sprite_empty.png");
			SpriteDrawData sprite = new SpriteDrawData(texture, new VectorRectangle(1, 2, 3, 4));
			GrowArray<VertexPositionColorTexture> vertices = new GrowArray<VertexPositionColorTexture>(4);
			// Centred on (100, 50): the 2-unit-wide source scaled by 2 spans 4, so corners run
			// from 98 to 102 and 48 to 52.
			sprite.Add(vertices, new Vector2(100, 50), Color.Red, 2f);
			sprite.Add(vertices, new VectorRectangle(10, 20, 30, 60), Color.Blue);

			Assert.Equal(8, vertices.Count);
			// Corner order per quad: top-left, top-right, bottom-left, bottom-right.
			Vector3[] positions = { new(98, 48, 0), new(102, 48, 0), new(98, 52, 0), new(102, 52, 0), new(10, 20, 0), new(30, 20, 0), new(10, 60, 0), new(30, 60, 0) };
			// Each expected UV is the source corner divided by 4.
			Vector2[] uvs = { new(0.25f, 0.5f), new(0.75f, 0.5f), new(0.25f, 1f), new(0.75f, 1f) };
			for (int i = 0; i < 8; i++)
			{
				Assert.Equal(positions[i], vertices[i].Position);
				Assert.Equal(uvs[i % 4], vertices[i].TextureCoordinate);
				Assert.Equal(i < 4 ? Color.Red : Color.Blue, vertices[i].Color);
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.Sprite;
using JALVOTRO.UI.Control;
using STVisual.Threading;
using Xunit;

namespace JALVOTRO.Tests
{
	public class BatchTests
	{
		static Texture2D Texture(GraphicsDevice device, params Color[] pixels)
		{
			Texture2D texture = new Texture2D(device, pixels.Length, 1);
			texture.SetData(pixels);
			return texture;
		}

		/// <summary>
		/// Draws into a render target of the window's size (the batches' matrix is set for it) and
		/// reads the pixels back.
		/// </summary>
		static Color[] Render(GraphicsDevice device, Action draw)
		{
			using RenderTarget2D target = new RenderTarget2D(device, device.PresentationParameters.BackBufferWidth, device.PresentationParameters.BackBufferHeight);
			device.SetRenderTarget(target);
			device.Clear(Color.Transparent);
			draw();
			device.SetRenderTarget(null);
			Color[] pixels = new Color[target.Width * target.Height];
			target.GetData(pixels);
			return pixels;
		}

		[Fact]
		public void LayersAndBufferDrawSprites()
		{
			TestGame.Run(game =>
			{
				GraphicsDevice device = game.GraphicsDevice;
				int width = device.PresentationParameters.BackBufferWidth;
				DrawTexture split = new DrawTexture(Texture(device, Color.White, Color.Black));
				DrawTexture red = new DrawTexture(Texture(device, Color.Red));
				var system = new DrawBatchSystem<VertexPositionColorTexture, DrawTexture>(2);
				// layer 0: the white half tinted blue, then the whole texture, one batch
				system.Layers[0].Add(split, new Vector4(0, 0, 0.5f, 1), new Vector4(0, 0, 40, 40), Color.Blue);
				system.Layers[0].Add(split, new Vector4(40, 0, 80, 40), Color.White);
				// layer 1 drawn over layer 0
				system.Layers[1].Add(red, new Vector4(0, 0, 20, 40), Color.White);
				Assert.Equal(1, system.Layers[0].Batches_count);

				Color[] direct = Render(device, () =>
				{
					system.SetUpDraw(sampler_state: SamplerState.PointClamp);
					system.PrepareMetrics();
					system.Draw();
					system.CalculateMetrics();
				});
				Assert.Equal(6, system.metric_triangles);
				Assert.Equal(2, system.metric_draw_calls);
				Assert.Equal(Color.Red, direct[20 * width + 10]);
				Assert.Equal(Color.Blue, direct[20 * width + 30]);
				Assert.Equal(Color.White, direct[20 * width + 50]);
				Assert.Equal(Color.Black, direct[20 * width + 70]);
				Assert.Equal(Color.Transparent, direct[20 * width + 90]);

				// The same layers merged into one buffer draw the same picture, with the layers'
				// callbacks called at their batches.
				var buffer = new DrawBuffer<VertexPositionColorTexture, DrawTexture>();
				var started = new List<DrawTexture>();
				system.Layers[1].OnNewBatch += started.Add;
				Color[] merged = Render(device, () =>
				{
					system.SetUpDraw(sampler_state: SamplerState.PointClamp);
					system.Layers[0].FillBufferOrDraw(buffer);
					system.Layers[1].FillBufferOrDraw(buffer);
					buffer.Draw();
				});
				Assert.Equal(new[] { red }, started);
				Assert.Equal(direct, merged);
			});
		}

		static DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> Sprites(DrawTexture texture, params float[] sort)
			=> Fill(new DrawSpriteCollection<VertexPositionColorTexture, DrawTexture>(), texture, sort);

		static DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> Fill(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> collection, DrawTexture texture, params float[] sort)
		{
			foreach (float position in sort)
			{
				var sprite = collection.GetNext();
				sprite.texture = texture;
				sprite.sort_position = position;
			}
			return collection;
		}

		[Fact]
		public void SpriteCollectionsSortMergeAndFillOnThreads()
		{
			TestGame.Run(game =>
			{
				DrawTexture a = new DrawTexture(Texture(game.GraphicsDevice, Color.Red));
				DrawTexture b = new DrawTexture(Texture(game.GraphicsDevice, Color.Lime));
				var left = Sprites(a, 7, 1, 4);
				var right = Sprites(a, 9, 3, 5);
				left.Sort();
				right.Sort();
				Assert.Equal(1, left.Smallest);
				Assert.Equal(7, left.Biggest);
				// only the band 4,7,3,5 around the join is sorted again
				Assert.Equal(1, left.MergeSort(right));
				Assert.Equal(new float[] { 1, 3, 4, 5, 7, 9 }, left.GetArray().ToArray().Select(s => s.sort_position));
				Assert.Equal(9, left.Biggest);
				// already in order: the join is kept
				Assert.Equal(5, left.MergeSort(Sprites(a, 10, 11)));
				Assert.Equal(0, Sprites(a).MergeSort(left));
				// each collection keeps its own pooled entries: refilled, neither writes into the other
				left.Clear();
				right.Clear();
				Fill(left, a, 10, 30, 50, 70);
				Fill(right, a, 20, 40);
				Assert.Equal(new float[] { 10, 30, 50, 70 }, left.GetArray().ToArray().Select(s => s.sort_position));

				// The threaded fill hands out the batches in order, whichever thread filled them:
				// cut at the texture change and where a batch is full.
				var layer = new DrawBatchLayer<VertexPositionColorTexture, DrawTexture>();
				var reference = new DrawBatchAddReference();
				using ThreadWorkers workers = new ThreadWorkers(2);
				var cases = new[]
				{
					(sprites: 100, expected: new[] { (a, 100), (b, 100) }),
					(sprites: 12000, expected: new[] { (a, DrawBatch<VertexPositionColorTexture, DrawTexture>.Max_sprites), (a, 12000 - DrawBatch<VertexPositionColorTexture, DrawTexture>.Max_sprites), (b, 100) }),
				};
				foreach (var c in cases)
				{
					// b sorts after a; added interleaved, sorting puts each texture in one run
					var collection = Sprites(b, Enumerable.Repeat(1f, 100).ToArray());
					collection.Merge(Sprites(a, new float[c.sprites]));
					collection.Sort();
					layer.Clear();
					reference.Clear();
					collection.Transfer(layer, reference, workers);
					var batches = new List<DrawBatch<VertexPositionColorTexture, DrawTexture>>();
					while (!reference.Finished)
						if (reference.Get() is DrawBatch<VertexPositionColorTexture, DrawTexture> batch)
							batches.Add(batch);
					Assert.Equal(c.expected, batches.Select(x => (x.Texture_type, DrawBatch<VertexPositionColorTexture, DrawTexture>.Max_sprites - x.Space_left)));
				}
			});
		}

		[Fact]
		public void MultiTexturePanelDrawsTheProduct()
		{
			TestGame.Run(game =>
			{
				// yellow | cyan; the second coordinates are moved by half the width, so the left
				// half multiplies yellow by cyan, giving green
				Texture2D texture = Texture(game.GraphicsDevice, Color.Yellow, Color.Cyan);
				Panel panel = new Panel(new ContentRectangle(400, 400, 64, 32), new SimpleSprite(new TextureData(texture)))
				{
					use_multi_texture = true,
					multi_texture_offset = new Vector2(0.5f, 0),
				};
				// the same below through the panel's own effect
				Panel with_effect = new Panel(new ContentRectangle(400, 450, 64, 32), new SimpleSprite(new TextureData(texture)))
				{
					use_multi_texture = true,
					multi_texture_offset = new Vector2(0.5f, 0),
					Effect = game.engine.Data.Shader_multiply.Effect,
				};
				game.engine.UI.controls.Transfer(panel);
				game.engine.UI.controls.Transfer(with_effect);
				try
				{
					game.RunOneFrame();
					foreach (int y in new[] { 416, 466 })
					{
						Color pixel = game.GetBackBuffer()[y * game.GraphicsDevice.PresentationParameters.BackBufferWidth + 416];
						Assert.True(pixel.R < 40 && pixel.G > 200 && pixel.B < 40, pixel.ToString());
					}
				}
				finally
				{
					game.engine.UI.controls.Remove(panel);
					game.engine.UI.controls.Remove(with_effect);
					texture.Dispose();
				}
			});
		}
	}
}

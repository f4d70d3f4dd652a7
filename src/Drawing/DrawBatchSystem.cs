/*
 * Owns a fixed set of drawing layers and the device-wide setup they share. SetUp must run first:
 * it stores the default effect and graphics device in static fields, which each closed
 * DrawBatchLayer<T, D> and DrawBatch<T, D> type keeps separately, and DrawBatch construction
 * builds its shared buffers from that device. UpdateMatrix and SetUpDraw configure the projection
 * and render states before layers are drawn, and the metric fields measure device counters across
 * a span of drawing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STVisual;
using STVisual.Threading;
using STVisual.Utility;
using System;
using System.Linq;

namespace JALVOTRO.Drawing
{
	public class DrawBatchSystem<T, D> where T : struct, IVertexType where D : IDrawTexture
	{
		public DrawBatchLayer<T, D>[] Layers { get; private set; }

		public DrawBatchSystem(int layers)
		{
			Layers = new DrawBatchLayer<T, D>[layers];
			for (int i = 0; i < layers; i++)
				Layers[i] = new DrawBatchLayer<T, D>();
		}

		public void Clear()
		{
			for (int i = 0; i < Layers.Length; i++)
				Layers[i].Clear();
		}

		public void ClearEvents()
		{
			for (int i = 0; i < Layers.Length; i++)
				Layers[i].ClearEvents();
		}

		/// <summary>
		/// Stuff that needs to be done after the matrix transform has been updated
		/// </summary>
		public event Action<Matrix> OnUpdateMatrix;

		private EffectParameter matrix;

		public void UpdateMatrix(int new_width, int new_height)
		{
			// Maps pixel coordinates to clip space with the origin at the top left and y growing
			// downward, so (width, height) lands at the bottom-right corner.
			Matrix.CreateOrthographicOffCenter(0, new_width, new_height, 0f, 0f, -1f, out Matrix projection);
			UpdateMatrix(projection);
		}

		public void UpdateMatrix(Matrix projection)
		{
			// The MatrixTransform parameter is looked up once and cached, so effect_default must
			// be set before the first call.
			if (matrix == null)
				matrix = DrawBatchLayer<T, D>.effect_default.Parameters["MatrixTransform"];
			matrix.SetValue(projection);
			DrawBatchLayer<T, D>.effect_default.CurrentTechnique.Passes[0].ApplyNew();
			OnUpdateMatrix?.Invoke(projection);
		}

		/// <summary>
		/// Both from and to are inclusive.
		/// </summary>
		public void SetDefaultShader(int from, int to, Effect effect)
		{
			for (; from <= to; from++)
				Layers[from].effect = effect;
		}
		public void SetDefaultShader(Effect effect)
		{
			for (int i = 0; i < Layers.Length; i++)
				Layers[i].effect = effect;
		}

		public static void SetUp(Effect effect, GraphicsDevice device)
		{
			DrawBatchLayer<T, D>.effect_default = effect;
			DrawBatch<T, D>.device = device;
		}

		public void SetUpDraw(
			BlendState blend_state = null, 
			RasterizerState rasterizer_state = null,
			SamplerState sampler_state = null, 
			DepthStencilState depth_stencil = null)
		{
			DrawBatch<T, D>.device.BlendState = blend_state ?? BlendState.AlphaBlend;
			DrawBatch<T, D>.device.DepthStencilState = depth_stencil ?? DepthStencilState.None;
			DrawBatch<T, D>.device.RasterizerState = rasterizer_state ?? RasterizerState.CullNone;
			DrawBatch<T, D>.device.SamplerStates[0] = sampler_state ?? SamplerState.LinearWrap;
			DrawBatchLayer<T, D>.effect_default.CurrentTechnique.Passes[0].ApplyNew();
		}

		public int metric_triangles;
		public int metric_draw_calls;
		public int metric_sprites;

		/// <summary>
		/// Write metrics for before the batch
		/// </summary>
		public void PrepareMetrics()
		{
			// Stores the negated counters so that CalculateMetrics leaves only the difference. For
			// example, with 100 primitives before and 140 after, metric_triangles ends at 40 and
			// metric_sprites at 20, since each sprite is two triangles.
			metric_triangles = -(int)DrawBatch<T, D>.device.Metrics.PrimitiveCount;
			metric_sprites = -(int)DrawBatch<T, D>.device.Metrics.PrimitiveCount/2;
			metric_draw_calls = -(int)DrawBatch<T, D>.device.Metrics.DrawCount;
		}

		/// <summary>
		/// Calculate the difference from before the batch with now
		/// </summary>
		public void CalculateMetrics()
		{
			metric_triangles += (int)DrawBatch<T, D>.device.Metrics.PrimitiveCount;
			metric_sprites += (int)DrawBatch<T, D>.device.Metrics.PrimitiveCount/2;
			metric_draw_calls += (int)DrawBatch<T, D>.device.Metrics.DrawCount;
		}

		public void Draw()
		{
			// Binds the shared index buffer once before all the layers draw.
			DrawBatch<T, D>.PrepareDraw();
			for (int i = 0; i < Layers.Length; i++)
				Layers[i].Draw();
		}

		public void Draw(int layer)
		{
			lock (DrawBatch<T, D>.device)
				Layers[layer].Draw();
		}
	}
}

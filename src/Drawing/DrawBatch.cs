using Microsoft.Xna.Framework.Graphics;
using STVisual.Utility;
using System;
using System.Linq;
using STVisual;
using Microsoft.Xna.Framework;

namespace JALVOTRO.Drawing
{
	/// <summary>
	/// Batch of textured geometry to be drawn with the same texture
	/// </summary>
	public class DrawBatch<T, D> : IDrawBatch where T : struct, IVertexType where D : IDrawTexture
	{
		/// <summary>
		/// Holds 4 vertices per sprite, in the order lt rt lb rb, so the shared index pattern can
		/// address them without per-batch indices.
		/// </summary>
		internal GrowArray<T> vertices;

		internal D texture;

		/// <summary>
		/// The amount of indices in the index buffer
		/// </summary>
		internal const ushort index_max_size = 65532;

		/// <summary>
		/// The amount of vertices in the vertex buffer
		/// </summary>
		internal const ushort vertex_max_size = 43688;

		public IDrawTexture Texture => texture;

		public D Texture_type => texture;

		internal static GraphicsDevice device;

		/// <summary>
		/// The standard indices to be used for each sprite. 
		/// Ordered like this: lt lr lb / rt rr rb
		/// </summary>
		static ushort[] indices;

		internal static IndexBuffer index_buffer;

		internal static DynamicVertexBuffer vertex_buffer;

		/// <summary>
		/// Equals vertex_max_size / 4, the number of quads the shared index buffer can address.
		/// </summary>
		public const int Max_sprites = 10922;

		/// <summary>
		/// Free sprite slots before this batch overflows the shared buffers. Example: 40 vertices
		/// added gives 10922 - 10 = 10912.
		/// </summary>
		public int Space_left => DrawBatch<T, D>.indices.Length/6 - vertices.Count / 4;

		/// <summary>
		/// The index array and buffers are static per &lt;T, D&gt; pair, so only the first instance
		/// of each pair builds them. The static device must be set before this runs.
		/// </summary>
		public DrawBatch()
		{
			vertices = new GrowArray<T>(32);
			if (DrawBatch<T, D>.indices == null)
				FillIndices();
		}

		/// <summary>
		/// Creates the index buffer with the standard indices
		/// </summary>
		static void FillIndices()
		{
			// 43688 / 4 * 6 = 65532 entries, one block of six indices per quad.
			DrawBatch<T, D>.indices = new ushort[vertex_max_size / 4 * 6];
			int sprites = DrawBatch<T, D>.indices.Length / 6;
			for (ushort index = 0; index < sprites; index++)
			{
				// Each quad gets two triangles, (0,1,2) and (1,3,2), over its lt rt lb rb
				// vertices, giving the same winding order for both.
				DrawBatch<T, D>.indices[index * 6] = (ushort)(index * 4);
				DrawBatch<T, D>.indices[index * 6 + 1] = (ushort)(index * 4 + 1);
				DrawBatch<T, D>.indices[index * 6 + 2] = (ushort)(index * 4 + 2);
				DrawBatch<T, D>.indices[index * 6 + 3] = (ushort)(index * 4 + 1);
				DrawBatch<T, D>.indices[index * 6 + 4] = (ushort)(index * 4 + 3);
				DrawBatch<T, D>.indices[index * 6 + 5] = (ushort)(index * 4 + 2);
			}
			
			// The buffers are reused if they already exist, so a rebuild only refills the index
			// data.
			if (DrawBatch<T, D>.index_buffer == null)
				DrawBatch<T, D>.index_buffer = new IndexBuffer(device, IndexElementSize.SixteenBits, index_max_size, BufferUsage.WriteOnly);
			DrawBatch<T, D>.index_buffer.SetData(DrawBatch<T, D>.indices, 0, DrawBatch<T, D>.indices.Length);

			if (DrawBatch<T, D>.vertex_buffer == null)
				DrawBatch<T, D>.vertex_buffer = new DynamicVertexBuffer(device, new T().VertexDeclaration, vertex_max_size, BufferUsage.WriteOnly);
		}
		
		/// <summary>
		/// Add multiple vertices as an array. This array contains 4 vertices per sprite
		/// </summary>
		/// <param name="vertices">The vertices to add to the batch</param>
		public void Add(T[] vertices) => this.vertices.Add(vertices, vertices.Length);

		/// <summary>
		/// Add multiple vertices as a span. This span contains 4 vertices per sprite, consecutively
		/// </summary>
		/// <param name="vertices">A span over the array of vertices to add</param>
		public void Add(ReadOnlySpan<T> vertices) => this.vertices.Add(vertices);

		/// <summary>
		/// Add a singular sprite with the four corner vertices arranged as lt rt lb rb
		/// </summary>
		/// <param name="settings">The sprite settings holding the four vertices to add</param>
		public void Add(DrawSpriteSettings<T, D> settings)
		{
			vertices.Add(settings.vert_lt);
			vertices.Add(settings.vert_rt);
			vertices.Add(settings.vert_lb);
			vertices.Add(settings.vert_rb);
		}

		/// <summary>
		/// No capacity check is done here. The caller must call EnsureCapacity for 4 more vertices
		/// first, or the indexer will write past the array.
		/// </summary>
		public void AddFastFour(DrawSpriteSettings<T, D> settings)
		{ 
			vertices[vertices.Count++] = settings.vert_lt;
			vertices[vertices.Count++] = settings.vert_rt;
			vertices[vertices.Count++] = settings.vert_lb;
			vertices[vertices.Count++] = settings.vert_rb;
		}

		/// <summary>
		/// Ensure the capacity of the vertex array
		/// </summary>
		/// <param name="amount">The amount of vertices that should be free after the vertices already added.</param>
		public void EnsureCapacity(int amount) => vertices.EnsureCapacity(vertices.Count + amount);

		/// <summary>
		/// Apply the texture and index buffers, so they are ready to draw
		/// </summary>
		public static void PrepareDraw()
		{
			// Rebinding is skipped when the index buffer is already set, which saves a state
			// change on every batch.
			if (DrawBatch<T, D>.indices != null && device.Indices != DrawBatch<T, D>.index_buffer)
				device.Indices = DrawBatch<T, D>.index_buffer;
		}
		
		/// <summary>
		/// Assigns the buffer to the graphics pipeline and call DrawIndexedPrimitives
		/// </summary>
		public void Draw()
		{
			if (vertices.Count == 0)
				return;

			// The whole shared dynamic buffer is overwritten for each batch, so batches must be
			// drawn one at a time under the device lock.
			DrawBatch<T, D>.vertex_buffer.SetData(vertices.Items, 0, vertices.Count);
			device.SetVertexBuffer(DrawBatch<T, D>.vertex_buffer);
			PrepareDraw();
			texture?.Apply(device);
			// There are 4 vertices per quad and 2 triangles per quad, so the primitive count is
			// Count / 2. Example: 8 vertices give 4 triangles.
			device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertices.Count / 2);
		}
		/// <summary>
		/// Same as Draw, but no texture is applied, so whatever textures are already bound stay in
		/// use.
		/// </summary>
		public void DrawOnlyShape()
		{
			if (vertices.Count == 0)
				return;
			DrawBatch<T, D>.vertex_buffer.SetData(vertices.Items, 0, vertices.Count);
			device.SetVertexBuffer(DrawBatch<T, D>.vertex_buffer);
			PrepareDraw();
			device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertices.Count / 2);
		}

		/// <summary>
		/// Empty batches are never handed to the buffer, so every entry in the buffer has vertices.
		/// </summary>
		internal void FillBufferOrDraw(DrawBuffer<T, D> buffer)
		{
			if (vertices.Count == 0)
				return;
			buffer.AddBatch(this);
		}

		/// <summary>
		/// Clear the buffer, without reallocating space.
		/// </summary>
		public void Clear() => vertices.Clear();
	}

	/// <summary>
	/// Thread-safe indicators of which draw_batches are ready to be returned and which are done loading
	/// </summary>
	public class DrawBatchAddReference
	{
		/// <summary>
		/// The index of the next batch to be returned
		/// </summary>
		int current_draw;
		/// <summary>
		/// The amount of batches that are added
		/// </summary>
		int total_draws;

		/// <summary>
		/// The added batches, by their position
		/// </summary>
		internal GrowArray<IDrawBatch> available_draws;

		/// <summary>
		/// Counts the batch fills that are still pending. It rises before work is queued and falls
		/// once a fill has been published.
		/// </summary>
		public int Thread_lock_steps { get; private set; }

		/// <summary>
		/// Are there batches available?
		/// </summary>
		public bool Available => current_draw < total_draws && available_draws[current_draw] != null;

		/// <summary>
		/// Are all batches loaded? 
		/// </summary>
		public bool Loaded => Thread_lock_steps == 0;

		/// <summary>
		/// Are all batches loaded and added?
		/// </summary>
		public bool Finished => Loaded && !Available;

		public DrawBatchAddReference()
		{
			available_draws = new GrowArray<IDrawBatch>(1);
		}

		/// <summary>
		/// Thread-safe increase of thread step.
		/// </summary>
		/// <param name="amount">How much the thread step should be incremented</param>
		public void IncrementLock(int amount)
		{
			lock (available_draws)
				Thread_lock_steps += amount;
		}

		/// <summary>
		/// Thread-safe method to add a drawing batch of equal size as the others. 
		/// </summary>
		/// <param name="draw">The loaded drawing batch to be added to the available ones</param>
		/// <param name="pos">The index of the draw in the entire sprite area</param>
		internal void Add(IDrawBatch draw, int pos)
		{
			// Batches may arrive out of order from worker threads. Each one is written at its own
			// position, and the array grows to fit it.
			lock (available_draws)
			{
				available_draws.EnsureCapacity(pos + 1);
				available_draws.ForceInsert(draw, pos);
				total_draws++;
			}
		}

		public void Clear()
		{
			Thread_lock_steps = 0;
			total_draws = 0;
			current_draw = 0;
			// Every slot up to capacity is nulled so that stale batches from the last frame never
			// count as Available.
			for (int i = 0; i < available_draws.Items.Length; i++)
				available_draws[i] = null;
		}

		/// <summary>
		/// Get the next available drawbatch
		/// </summary>
		/// <returns>The next batch, or null if none is available</returns>
		public IDrawBatch Get()
		{
			IDrawBatch draw = null;
			lock (available_draws)
				if (Available)
					draw = available_draws[current_draw];
			if (draw == null)
				return null;
			// Only a single consumer advances this index, so it is incremented outside the lock.
			current_draw++;
			return draw;
		}
	}
}

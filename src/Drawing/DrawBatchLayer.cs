/*
 * Groups sprites into per-texture batches for one drawing layer and draws them, either directly or
 * by recording them into a DrawBuffer. The Add overloads call GetNextBatch or ForceNextBatch to
 * pick current_batch, starting a new batch when the texture differs or the current one lacks room,
 * then append four vertices per sprite. The DynamicArray overloads split a run of sprite settings
 * at texture changes and capacity limits, and the threaded overload can fill those batches on
 * worker threads while a DrawBatchAddReference tracks when they finish. Draw, DrawWithoutShader,
 * DrawOnlyShape and FillBufferOrDraw walk the batches in order, raising OnNewBatch before each one
 * and OnDrawEnd after all of them.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STVisual.Utility;
using STVisual.Threading;
using STVisual;

namespace JALVOTRO.Drawing
{
	public class DrawBatchLayer<T, D> where T : struct, IVertexType where D : IDrawTexture
	{
		public DynamicArray<DrawBatch<T, D>> batches { get; protected set; }

		public DrawBatch<T, D> current_batch { get; protected set; }

		public static Effect effect_default;

		public Effect effect;

		public int Batches_count => batches.Count;

		public DrawBatchLayer()
		{
			batches = new DynamicArray<DrawBatch<T, D>>(1);
			batches.Populate = true;
		}

		/// <summary>
		/// Clear the amount of drawings 
		/// </summary>
		public void Clear()
		{
			batches.Clear();
			// Dropping current_batch makes the next Add start a batch through ForceNextBatch
			// instead of appending to a batch from before the clear.
			current_batch = null;
		}

		/// <summary>
		/// Applies the layer's shader, or the default shader if none is set.
		/// </summary>
		public void PrepareShader()
		{
			// Only pass 0 of the chosen effect is applied, and effect_default must already have
			// been set by DrawBatchSystem.SetUp when this layer has no effect of its own.
			if (this.effect != null)
				effect.CurrentTechnique.Passes[0].ApplyIfNew();
			else
				effect_default.CurrentTechnique.Passes[0].ApplyIfNew();
		}
		
		/// <summary>
		/// Add vertices to the drawing
		/// </summary>
		/// <param name="texture">The texture to be attached to the geometry</param>
		/// <param name="vertices">The vertices to be drawn</param>
		public void Add(D texture, T[] vertices)
		{
			// vertices.Length / 4 is the sprite count, so a 12-vertex array asks for 3 free sprite
			// slots in a batch with the same texture.
			GetNextBatch(texture, vertices.Length / 4);
			current_batch.Add(vertices);
		}

		/// <summary>
		/// Add vertices to the drawing
		/// </summary>
		/// <param name="texture">The texture to be attached to the geometry</param>
		/// <param name="vertices">The vertices to be drawn</param>
		public void Add(D texture, ReadOnlySpan<T> vertices)
		{
			GetNextBatch(texture, vertices.Length / 4);
			current_batch.Add(vertices);
		}

		public void Add(DrawSpriteSettings<T, D> settings)
		{
			GetNextBatch(settings.texture, 1);
			current_batch.Add(settings);
		}

		/// <summary>
		/// Add an array to the batch
		/// </summary>
		/// <param name="settings">The settings of the sprites to be drawn</param>
		public void Add(DynamicArray<DrawSpriteSettings<T, D>> settings)
		{
			// Reads settings[0], so the array needs at least one element.
			GetNextBatch(settings[0].texture);
			
			int settings_pos = 0;
			while (true)
			{
				// GetBatchScope caps the chunk at the sprites left in current_batch and cuts it at
				// the first texture change. For example, with textures A, A, B and 10 free slots,
				// the first pass adds sprites 0 and 1 to the A batch; ForceNextBatch then opens a
				// B batch, and the second pass adds sprite 2 and exits.
				int end = GetBatchScope(settings, settings_pos, settings_pos + current_batch.Space_left);
				Add(current_batch, settings, settings_pos, end);
				if (end >= settings.Count)
					break;
				settings_pos = end;
				ForceNextBatch(settings[settings_pos].texture);
			}
		}

		public void Add(DynamicArray<DrawSpriteSettings<T, D>> settings, DrawBatchAddReference thread_reference, ThreadWorkers workers)
		{
			// Batch splitting happens here on the calling thread, and only the copying of vertices
			// into each batch may run on workers. Each chunk gets its own batch and the next
			// consecutive position in thread_reference.
			GetNextBatch(settings[0].texture);

			int settings_pos = 0;
			int reference_pos = 0;

			Action first_action = null;

			while (true)
			{
				int _end = GetBatchScope(settings, settings_pos, settings_pos + current_batch.Space_left);

				// Copying into locals scoped to the loop body makes each lambda capture this
				// chunk's values rather than variables the loop keeps changing.
				int _thread_last = settings_pos;
				int _thread_pos = reference_pos++;
				var _batch = current_batch;

				// Raising the lock count before the fill is scheduled keeps
				// thread_reference.Loaded false until every chunk's Add has lowered it again.
				thread_reference.IncrementLock(1);
				if (_end >= settings.Count)
				{
					// When no action is being held back, the last chunk is filled inline;
					// otherwise it is queued so it runs alongside the held first action.
					if (first_action == null)
						Add(current_batch, settings, settings_pos, _end, _thread_pos, thread_reference);
					else
						workers.tasks.Add(() => Add(_batch, settings, _thread_last, _end, _thread_pos, thread_reference), true);
					break;
				}
				else
				{
					// Chunks under 5000 sprites that come before any held action are filled
					// inline. The first larger chunk becomes first_action and runs on this thread
					// after the loop, and every chunk after it is queued to the workers.
					if (first_action == null && _end - _thread_last < 5000)
					{
						Add(_batch, settings, _thread_last, _end, _thread_pos, thread_reference);
					}
					else
					{
						Action action = () => Add(_batch, settings, _thread_last, _end, _thread_pos, thread_reference);
						if (first_action == null)
							first_action = action;
						else
							workers.tasks.Add(action, true);
					}
				}

				settings_pos = _end;
				ForceNextBatch(settings[settings_pos].texture);
			}

			// The held chunk runs here once all the others are scheduled, so this thread does
			// useful work alongside the workers.
			first_action?.Invoke();
		}

		void Add(DrawBatch<T, D> batch, DynamicArray<DrawSpriteSettings<T, D>> settings, int start, int end, int pos, DrawBatchAddReference thread_reference)
		{
			int add = end - start;
			// AddFastFour writes by index without growing the array, so room for four vertices per
			// sprite must be reserved first.
			batch.EnsureCapacity(add * 4);
			for (; start < end; start++)
				batch.AddFastFour(settings[start]);
			// The batch is registered before the lock count drops, so once Loaded turns true every
			// batch is already in thread_reference.
			thread_reference.Add(batch, pos);
			thread_reference.IncrementLock(-1);
		}
		void Add(DrawBatch<T, D> batch, DynamicArray<DrawSpriteSettings<T, D>> settings, int start, int end)
		{
			int add = end - start;
			batch.EnsureCapacity(add * 4);
			for (; start < end; start++)
				batch.AddFastFour(settings[start]);
		}

		/// <summary>
		/// Returns the index just past the run of sprites that share settings[start]'s texture,
		/// stopping at end after clamping it to settings.Count, and returns start unchanged when
		/// end is not above start.
		/// </summary>
		int GetBatchScope(DynamicArray<DrawSpriteSettings<T, D>> settings, int start, int end)
		{
			if (end > settings.Count)
				end = settings.Count;
			D texture = settings[start].texture;
			while (start < end && settings[start].texture.Compare(texture))
				start++;
			return start;
		}





		public event Action<D> OnNewBatch;
		public event Action OnDrawEnd;

		public void GetNextBatch(D texture)
		{
			// Reuses current_batch while it has the same texture and at least one free sprite
			// slot.
			if (current_batch == null || !current_batch.texture.Compare(texture) || current_batch.Space_left == 0)
				ForceNextBatch(texture);
		}

		public int GetNextBatch(D texture, int space_needed)
		{
			if (current_batch == null || !current_batch.texture.Compare(texture) || current_batch.Space_left < space_needed)
				ForceNextBatch(texture);
			// Returns the free sprite slots, which after a forced switch are those of a freshly
			// cleared batch.
			return current_batch.Space_left;
		}

		public void ForceNextBatch(D texture)
		{
			// Clearing removes any vertices the returned batch still holds, so every new batch
			// starts empty before its texture is set.
			current_batch = batches.GetNext();
			current_batch.Clear();
			current_batch.texture = texture;
		}

		/// <summary>
		/// Reset the event handlers
		/// </summary>
		public void ClearEvents()
		{
			OnNewBatch = null;
			OnDrawEnd = null;
		}

		public void Draw()
		{
			PrepareShader();
			for (int i = 0; i < batches.Count; i++)
			{
				// Each batch is uploaded and drawn while holding a lock on the device, because the
				// vertex buffer and device are static and shared by every batch.
				lock (DrawBatch<T, D>.device)
				{
					OnNewBatch?.Invoke(batches[i].texture);
					batches[i].Draw();
				}
			}
			OnDrawEnd?.Invoke();
		}
		/// <summary>
		/// Same as Draw, except it keeps whatever shader is already applied.
		/// </summary>
		public void DrawWithoutShader()
		{
			for (int i = 0; i < batches.Count; i++)
			{
				lock (DrawBatch<T, D>.device)
				{
					OnNewBatch?.Invoke(batches[i].texture);
					batches[i].Draw();
				}
			}
			OnDrawEnd?.Invoke();
		}
		/// <summary>
		/// Uses DrawBatch.DrawOnlyShape, which skips applying the batch texture, although
		/// OnNewBatch still receives that texture.
		/// </summary>
		public void DrawOnlyShape()
		{
			for (int i = 0; i < batches.Count; i++)
			{
				lock (DrawBatch<T, D>.device)
				{
					OnNewBatch?.Invoke(batches[i].texture);
					batches[i].DrawOnlyShape();
				}
			}
			OnDrawEnd?.Invoke();
		}

		/// <summary>
		/// Records the work into buffer instead of drawing it. PrepareShader and OnNewBatch are
		/// registered at the buffer's current vertex position so they fire just before the next
		/// batch is drawn, and OnDrawEnd is registered at the position after the last batch. Empty
		/// batches add no vertices.
		/// </summary>
		public void FillBufferOrDraw(DrawBuffer<T, D> buffer)
		{
			if (Batches_count == 0) 
				return;
			
			buffer.InsertAction(PrepareShader);
			for (int i = 0; i < batches.Count; i++)
			{
				if (OnNewBatch != null)
					buffer.InsertOnNewBatch(OnNewBatch);
				batches[i].FillBufferOrDraw(buffer);
			}
			if (OnDrawEnd != null)
				buffer.InsertOnDrawEnd(OnDrawEnd);
		}
	}

	public static class DrawBatchHelper
	{
		/// <summary>
		/// screen and uv hold left, top, right and bottom, and the corners are emitted in the lt rt
		/// lb rb order the batch expects.
		/// </summary>
		public static void Add(this DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, DrawTexture texture, Vector4 uv, Vector4 screen, Color color)
		{
			VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[]
			{
				new VertexPositionColorTexture(new Vector3(screen.X, screen.Y, 0), color, new Vector2(uv.X, uv.Y)),
				new VertexPositionColorTexture(new Vector3(screen.Z, screen.Y, 0), color, new Vector2(uv.Z, uv.Y)),
				new VertexPositionColorTexture(new Vector3(screen.X, screen.W, 0), color, new Vector2(uv.X, uv.W)),
				new VertexPositionColorTexture(new Vector3(screen.Z, screen.W, 0), color, new Vector2(uv.Z, uv.W))
			};
			layer.Add(texture, vertices);
		}
		
		/// <summary>
		/// Same as the overload above, but with uv covering the whole texture, from (0,0) to (1,1).
		/// </summary>
		public static void Add(this DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, DrawTexture texture, Vector4 screen, Color color)
		{
			VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[]
			{
				new VertexPositionColorTexture(new Vector3(screen.X, screen.Y, 0), color, new Vector2(0, 0)),
				new VertexPositionColorTexture(new Vector3(screen.Z, screen.Y, 0), color, new Vector2(1, 0)),
				new VertexPositionColorTexture(new Vector3(screen.X, screen.W, 0), color, new Vector2(0, 1)),
				new VertexPositionColorTexture(new Vector3(screen.Z, screen.W, 0), color, new Vector2(1, 1))
			};
			layer.Add(texture, vertices);
		}
	}
}

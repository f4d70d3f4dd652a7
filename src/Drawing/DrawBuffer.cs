/*
 * Packs the vertices of several DrawBatch objects into one array, so they are uploaded with a
 * single SetData and drawn with one DrawIndexedPrimitives call per batch. Callbacks are stored
 * with the vertex position at which they were inserted and fire when drawing reaches that
 * position. When an added batch would overflow the array, AddBatch draws what is already held and
 * keeps only the pending new-batch callbacks.
 */
using Microsoft.Xna.Framework.Graphics;
using STVisual;
using STVisual.Utility;
using System;
using System.Linq;

namespace JALVOTRO.Drawing
{
	public class DrawBuffer<T, D> where T : struct, IVertexType where D : IDrawTexture
	{
		/// <summary>
		/// Buffer that needs to be added for the draw
		/// </summary>
		GrowArray<DrawBatch<T, D>> batches;
		/// <summary>
		/// Events for whenever a new draw batch occurs
		/// </summary>
		GrowArray<Tuple<Action<D>, int>> on_new_batch;
		/// <summary>
		/// (Action, Vertex_position)
		/// </summary>
		GrowArray<Tuple<Action, int>> on_draw_end;

		/// <summary>
		/// Sized to vertex_max_size, which matches the shared dynamic vertex buffer.
		/// </summary>
		T[] vertices;

		int count;

		public DrawBuffer()
		{
			batches = new GrowArray<DrawBatch<T, D>>(8);
			vertices = new T[DrawBatch<T, D>.vertex_max_size];
			on_new_batch = new GrowArray<Tuple<Action<D>, int>>(8);
			on_draw_end = new GrowArray<Tuple<Action, int>>(8);
		}

		public void Draw()
		{
			if (count == 0)
				return;

			lock (DrawBatch<T, D>.device)
			{
				DrawBatch<T, D>.vertex_buffer.SetData(vertices, 0, count);
				DrawBatch<T, D>.device.SetVertexBuffer(DrawBatch<T, D>.vertex_buffer);

				DrawBatch<T, D>.PrepareDraw();

				var vertex_pos = 0;
				int on_new_batch_pos = 0;
				int on_draw_end_pos = 0;
				for (int i = 0; i < batches.Count; i++)
				{
					var item = batches[i];
					int vert_length = item.vertices.Count;

					while (on_new_batch.Count > on_new_batch_pos && on_new_batch[on_new_batch_pos].Item2 == vertex_pos)
					{
						on_new_batch[on_new_batch_pos].Item1.Invoke(item.texture);
						on_new_batch_pos++;
					}

					item.texture.Apply(DrawBatch<T, D>.device);
					// The start index reaches the batch's vertices through the shared pattern of
					// six indices per sprite. For example, a batch that begins at vertex 400
					// (sprite 100) starts at index 600, and its four vertices per sprite make two
					// triangles.
					DrawBatch<T, D>.device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, vertex_pos / 4 * 6, vert_length / 2);

					vertex_pos += vert_length;

					while (on_draw_end.Count > on_draw_end_pos && on_draw_end[on_draw_end_pos].Item2 == vertex_pos)
					{
						on_draw_end[on_draw_end_pos].Item1.Invoke();
						on_draw_end_pos++;
					}
				}
			}
		}

		public void Clear()
		{
			Clear(true);
		}

		void Clear(bool full)
		{
			batches.Clear();
			on_draw_end.Clear();
			if (full)
				on_new_batch.Clear(); 
			else
				GetUnusedNewBatches();
			count = 0;
		}

		void GetUnusedNewBatches()
		{
			// Keeps the callbacks registered at or past the flushed count and rebases them to
			// zero, so a callback inserted just before the overflowing batch still fires for that
			// batch in the next draw.
			int pos = -1;
			for (int i = 0; i < on_new_batch.Count; i++)
				if (on_new_batch[i].Item2 >= count)
				{
					pos = i;
					break;
				}
			if (pos == -1)
				on_new_batch.Clear();
			else
				on_new_batch.MoveLeft(pos);
			for (int i = 0; i < on_new_batch.Count; i++)
				on_new_batch[i] = new Tuple<Action<D>, int>(on_new_batch[i].Item1, on_new_batch[i].Item2 - count);
		}

		public void InsertAction(Action action)
		{
			on_new_batch.Add(new Tuple<Action<D>, int>((D t) => action(), count));
		}

		internal void InsertOnNewBatch(Action<D> action)
		{
			on_new_batch.Add(new Tuple<Action<D>, int>(action, count));
		}

		internal void InsertOnDrawEnd(Action action)
		{
			on_draw_end.Add(new Tuple<Action, int>(action, count));
		}

		internal void AddBatch(DrawBatch<T, D> batch)
		{
			// A batch is never split: if it does not fit, everything held is drawn first and the
			// batch begins the emptied buffer at position 0.
			if (count + batch.vertices.Count > vertices.Length)
			{
				Draw();
				Clear(false);
			}
			batches.Add(batch);
			Array.Copy(batch.vertices.Items, 0, vertices, count, batch.vertices.Count);
			count += batch.vertices.Count;
		}
	}
}

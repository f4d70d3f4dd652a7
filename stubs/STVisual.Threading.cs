// Stands in for the maker's STVisual.Threading library (not published). Written from its callers
// in src/ (Drawing/DrawBatchLayer.cs, DrawSpriteCollection.cs), only the members they use.
using System;
using System.Collections.Generic;
using System.Threading;

namespace STVisual.Threading
{
	/// <summary>
	/// A set of background threads that run the actions queued in tasks.
	/// </summary>
	public class ThreadWorkers : IDisposable
	{
		public readonly ThreadTasks tasks = new();
		readonly Thread[] threads;

		/// <param name="count">number of worker threads, at least one</param>
		public ThreadWorkers(int count)
		{
			threads = new Thread[Math.Max(count, 1)];
			for (int i = 0; i < threads.Length; i++)
			{
				threads[i] = new Thread(tasks.Run) { IsBackground = true, Name = "ThreadWorkers " + i };
				threads[i].Start();
			}
		}
		/// <summary>
		/// Lets the workers finish the queued actions, then ends them.
		/// </summary>
		public void Dispose()
		{
			tasks.Stop();
			foreach (Thread thread in threads)
				thread.Join();
		}
	}

	/// <summary>
	/// The queue of actions the workers take from, first in first out.
	/// </summary>
	public class ThreadTasks
	{
		readonly Queue<Action> queue = new();
		bool stopped;

		/// <summary>
		/// Queues the action. With wake the waiting workers are woken now; without it the action
		/// waits until a later Add wakes them or a worker finishes its current action.
		/// </summary>
		public void Add(Action action, bool wake)
		{
			lock (queue)
			{
				queue.Enqueue(action);
				if (wake)
					Monitor.PulseAll(queue);
			}
		}

		internal void Stop()
		{
			lock (queue)
			{
				stopped = true;
				Monitor.PulseAll(queue);
			}
		}

		internal void Run()
		{
			while (true)
			{
				Action action;
				lock (queue)
				{
					while (queue.Count == 0)
					{
						if (stopped)
							return;
						Monitor.Wait(queue);
					}
					action = queue.Dequeue();
				}
				action();
			}
		}
	}
}

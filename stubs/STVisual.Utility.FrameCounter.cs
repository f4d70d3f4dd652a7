// Stands in for FrameCounter of the maker's STVisual.Utility library (not published). Written
// from its caller in src/ (Engine/GameMetrics.cs), only the members it uses.
using System.Diagnostics;

namespace STVisual.Utility
{
	/// <summary>
	/// Averages the last frame durations, each timed from Start to End or given to Update.
	/// </summary>
	public class FrameCounter
	{
		readonly double[] samples;
		int count, next;
		double sum;
		readonly Stopwatch watch = new();

		/// <summary>
		/// The last duration in milliseconds.
		/// </summary>
		public double Last { get; private set; }

		public float Average_ms => count == 0 ? 0 : (float)(sum / count);

		/// <summary>
		/// How many frames of the average duration fit in a second.
		/// </summary>
		public float Frames_per_second => sum <= 0 ? 0 : (float)(1000 * count / sum);

		/// <param name="samples">How many of the last durations are averaged.</param>
		public FrameCounter(int samples)
		{
			this.samples = new double[samples];
		}

		public void Start()
		{
			watch.Restart();
		}

		public void End()
		{
			Update(watch.Elapsed.TotalMilliseconds);
		}

		/// <summary>
		/// Adds a duration in milliseconds, replacing the oldest once all samples are filled.
		/// </summary>
		public void Update(double ms)
		{
			Last = ms;
			if (count == samples.Length)
				sum -= samples[next];
			else
				count++;
			samples[next] = ms;
			sum += ms;
			next = (next + 1) % samples.Length;
		}
	}
}

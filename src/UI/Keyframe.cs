using System;

namespace JALVOTRO.UI
{
	/// <summary>
	/// A Keyframe with a Method, obj to change and an interpolation done.
	/// </summary>
	public struct Keyframe
	{
		/// <summary>
		/// The linear preset.
		/// </summary>
		public static readonly Func<float, float> Linear = (val) => val;
		/// <summary>
		/// The easeout preset.
		/// </summary>
		public static readonly Func<float, float> EaseOut = (val) => (float)Math.Sin((val * Math.PI) / 2);
		/// <summary>
		/// The easein preset.
		/// </summary>
		public static readonly Func<float, float> EaseIn = (val) => 1 - (float)Math.Cos((val * Math.PI) / 2);
		/// <summary>
		/// The easeinout preset.
		/// </summary>
		public static readonly Func<float, float> EaseInOut = (val) => (float)Math.Pow(Math.Sin(val * Math.PI / 2), 2);

		/// <summary>
		/// The obj to animate
		/// </summary>
		public object obj;
		/// <summary>
		/// The second in a timeline
		/// </summary>
		public float second;
		/// <summary>
		/// The interpolation animation to do
		/// </summary>
		public Func<float, float> Curve;

		/// <summary>
		/// Initializes a new instance of the <see cref="Keyframe"/> struct.
		/// </summary>
		/// <param name="obj">The obj.</param>
		/// <param name="curve">The curve.</param>
		public Keyframe(object obj, Func<float, float> curve = null)
		{
			this.obj = obj;
			// second is filled in by Timeline.AddKeyframe with the key's total time, not by the
			// caller.
			second = 0;
			if(curve == null)
			{
				// EaseOut is the default curve when none is given.
				Curve = EaseOut;
			}
			else
			{
				Curve = curve;
			}
		}
	}
}

using JALVOTRO.UI.Control;
using System;

namespace JALVOTRO.UI
{
	/// <summary>
	/// To use on the Animations a timeline tool with keypoints and smoot animations easy to add
	/// </summary>
	public class Timeline
	{
		/// <summary>
		/// The timeline keys
		/// </summary>
		private Keyframe[] keys;
		/// <summary>
		/// The count of keys
		/// </summary>
		private int count;
		/// <summary>
		/// The total seconds
		/// </summary>
		private float total_seconds;

		/// <summary>
		/// The on interpolate animation call
		/// </summary>
		public Action<IControl, object, object, float> OnInterpolate;
		/// <summary>
		/// Gets the first key in this timeline
		/// </summary>
		public Func<IControl, object> GetFirstKey;

		/// <summary>
		/// Gets the length in this seconds.
		/// </summary>
		public float Length_in_seconds => total_seconds;
		/// <summary>
		/// Gets the keyframes.
		/// </summary>
		public int Keys => count;
		/// <summary>
		/// count must be at least 1 here; with no keys this reads before the start of the array.
		/// </summary>
		private Keyframe Last_key => keys[count - 1];

		/// <summary>
		/// Create a timeline of keyframes and animation on.
		/// </summary>
		public Timeline()
		{
			// The array starts with room for one key and doubles when full.
			keys = new Keyframe[1];
		}

		/// <summary>
		/// Adds a keyframe
		/// </summary>
		/// <param name="keyframe_point">The keyframe point.</param>
		/// <param name="seconds">The seconds.</param>
		public void AddKeyframe(Keyframe keyframe_point, float seconds)
		{
			if (count == keys.Length)
			{
				Keyframe[] new_keys = new Keyframe[keys.Length * 2];
				keys.CopyTo(new_keys, 0);
				keys = new_keys;
			}
			total_seconds += seconds;
			// Keys store the total time at their end. Example: adding 0.5 and then 1 gives times
			// 0.5 and 1.5.
			keyframe_point.second = total_seconds;
			keys[count++] = keyframe_point;
		}
		/// <summary>
		/// Offsets all the keys
		/// </summary>
		/// <param name="seconds">The seconds.</param>
		public void Offset(float seconds)
		{
			for (int a = 0; a < count; a++)
			{
				keys[a].second += seconds;
			}
			total_seconds += seconds;
		}

		/// <summary>
		/// Updates the keyframe animation
		/// </summary>
		/// <param name="control">The control.</param>
		/// <param name="second">The second.</param>
		/// <param name="first_key">The first key.</param>
		internal void Update(IControl control, float second, object first_key)
		{
			// Before zero, for example during an offset delay, the value stays at the start key.
			if (second <= 0)
			{
				OnInterpolate(control, first_key, first_key, 0);
				return;
			}
			if (second >= total_seconds)
			{
				OnInterpolate(control, Last_key.obj, Last_key.obj, 1);
				return;
			}
			for (int a = 0; a < count; a++)
			{
				if (second <= keys[a].second)
				{
					if (a == 0)
					{
						// The first segment blends from the start value taken from the control,
						// since no earlier key exists.
						OnInterpolate(control, first_key, keys[a].obj, keys[a].Curve.Invoke(second / keys[a].second));
						return;
					}
					else
					{
						// The local fraction goes through the curve of the end key. Example: keys
						// at 0.5 and 1.5 at time 1 give 0.5.
						OnInterpolate(control, keys[a - 1].obj, keys[a].obj, keys[a].Curve.Invoke((second - keys[a - 1].second) / (keys[a].second - keys[a - 1].second)));
						return;
					}
				}
			}
		}
		/// <summary>
		/// Finish the animation if its the same.
		/// </summary>
		/// <param name="control">The control.</param>
		/// <param name="keyframes">The keyframes.</param>
		/// <returns></returns>
		internal bool FinishIfDifferent(IControl control, Timeline[] keyframes)
		{
			if (Keys == 0)
			{
				return false;
			}
			if (keyframes != null)
			{
				for (int a = 0; a < keyframes.Length; a++)
				{
					// Timelines count as the same when their final values have the same runtime
					// type.
					if (keyframes[a].Keys > 0 && keyframes[a].Last_key.obj.GetType() == Last_key.obj.GetType())
					{
						return false;
					}
				}
			}
			OnInterpolate(control, Last_key.obj, Last_key.obj, 1);
			return true;
		}
		/// <summary>
		/// Finishes the animation.
		/// </summary>
		/// <param name="control">The control.</param>
		internal void Finish(IControl control)
		{
			OnInterpolate(control, Last_key.obj, Last_key.obj, 1);
		}
	}
}

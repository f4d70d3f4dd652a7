using JALVOTRO.UI.Control;

namespace JALVOTRO.UI
{
	/// <summary>
	/// Creates an animation with the keyframes of a control
	/// </summary>
	public class Animation
	{
		// ANIMATION //
		/// <summary>
		/// Determies keyframe speed.
		/// </summary>
		public float speed;
		/// <summary>
		/// Determines progress.
		/// </summary>
		public float progress;
		/// <summary>
		/// Determines if the animation will be looped.
		/// </summary>
		public bool loop;

		/// <summary>
		/// The keyframes
		/// </summary>
		private Timeline[] keyframes;
		/// <summary>
		/// The first keys
		/// </summary>
		private object[] first_keys;
		/// <summary>
		/// Gets the keyframes.
		/// </summary>
		public Timeline[] Keyframes => keyframes;

		/// <summary>
		/// Creates an animation with the keyframes of a control
		/// </summary>
		public Animation()
		{
			// A speed of 1 plays progress in real seconds.
			SetSpeedInSeconds(1);
		}

		/// <summary>
		/// Determine if the animation is finished
		/// </summary>
		/// <returns>Returns true if it is finished.</returns>
		public bool Finished()
		{
			if (keyframes != null)
			{
				for (int a = 0; a < keyframes.Length; a++)
				{
					// The animation has finished only when progress has passed the end of every
					// timeline, so the longest one decides.
					if (progress < keyframes[a].Length_in_seconds)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Sets the speed in seconds
		/// </summary>
		/// <param name="seconds">The seconds.</param>
		public void SetSpeedInSeconds(float seconds)
		{
			speed = seconds;
		}
		/// <summary>
		/// Sets the the offset in seconds
		/// </summary>
		/// <param name="seconds">The seconds.</param>
		public void SetOffsetInSeconds(float seconds)
		{
			// A positive offset pushes progress below zero; timelines hold their first key until
			// progress climbs back to zero.
			progress -= (seconds * speed);
		}
		/// <summary>
		/// Gets a copy of this animation linked to this one.
		/// </summary>
		/// <returns>Returns a linked copy.</returns>
		public Animation GetLinkedCopy()
		{
			// The copy shares the timeline array but gets its own progress, its own first keys and
			// speed 1; loop is not copied.
			return new Animation
			{
				keyframes = keyframes
			};
		}
		/// <summary>
		/// Sets the keyframes.
		/// </summary>
		/// <param name="keyframe">The keyframe.</param>
		public void SetKeyframes(Timeline keyframe)
		{
			keyframes = new[] { keyframe };
		}
		/// <summary>
		/// Sets the keyframes.
		/// </summary>
		/// <param name="keyframes">The keyframes.</param>
		public void SetKeyframes(Timeline[] keyframes)
		{
			this.keyframes = keyframes;
		}
		/// <summary>
		/// Adds the specified keyframes.
		/// </summary>
		/// <param name="animation">The animation.</param>
		public void Add(Animation animation)
		{
			if (animation.keyframes == null)
			{
				return;
			}
			if (keyframes == null)
			{
				keyframes = animation.keyframes;
			}
			else
			{
				// Timelines are joined into a new array, so arrays already held by linked copies
				// are left unchanged.
				Timeline[] new_keyframes = new Timeline[keyframes.Length + animation.keyframes.Length];
				keyframes.CopyTo(new_keyframes, 0);
				animation.keyframes.CopyTo(new_keyframes, keyframes.Length);
				keyframes = new_keyframes;
			}
		}
		/// <summary>
		/// Runs this specified control.
		/// </summary>
		/// <param name="control">The control.</param>
		/// <param name="frame_time">The frame time.</param>
		internal virtual void Run(IControl control, float frame_time)
		{
			if (keyframes == null)
			{
				return;
			}
			progress += speed * frame_time;
			if (loop && Finished())
			{
				// Subtracting the longest length keeps the overshoot. Example: a 2 second loop at
				// progress 2.3 goes on from 0.3.
				progress -= GetMaxProgress();
			}
			// The start values are read once from the control and again whenever the number of
			// timelines changes.
			if (first_keys == null || first_keys.Length != keyframes.Length)
			{
				GetFirstKeys(control);
			}
			for (int a = 0; a < keyframes.Length; a++)
			{
				keyframes[a].Update(control, progress, first_keys[a]);
			}
		}
		/// <summary>
		/// Gets first keyframes from the control.
		/// </summary>
		/// <param name="control">The control.</param>
		internal void GetFirstKeys(IControl control)
		{
			if (keyframes == null)
			{
				return;
			}
			if (first_keys == null || first_keys.Length != keyframes.Length)
			{
				first_keys = new object[keyframes.Length];
			}
			for (int a = 0; a < first_keys.Length; a++)
			{
				first_keys[a] = keyframes[a].GetFirstKey(control);
			}
		}
		/// <summary>
		/// Finishes the animation if it can.
		/// </summary>
		/// <param name="control">The control.</param>
		/// <param name="new_animation">The new animation.</param>
		internal virtual void Finish(IControl control, Animation new_animation)
		{
			if (keyframes == null)
			{
				return;
			}
			if (new_animation != null)
			{
				for (int a = 0; a < keyframes.Length; a++)
				{
					// Timelines whose final value type also appears in the new animation are left
					// for it to blend from; the rest jump to their end.
					keyframes[a].FinishIfDifferent(control, new_animation.keyframes);
				}
				return;
			}
			else
			{
				for (int a = 0; a < keyframes.Length; a++)
				{
					keyframes[a].Finish(control);
				}
			}
		}
		/// <summary>
		/// blend with last animation.
		/// </summary>
		/// <param name="control">The control.</param>
		/// <param name="animation">The animation.</param>
		internal virtual void BlendWithLastAnimation(IControl control, Animation animation)
		{
			if (animation.keyframes == null)
			{
				return;
			}
			// The old animation finishes against this one, so shared properties carry on from
			// where they are now.
			animation.Finish(control, this);
		}
		/// <summary>
		/// Gets the maximum progress.
		/// </summary>
		/// <returns></returns>
		private float GetMaxProgress()
		{
			// Only called while keyframes is non-null; an empty array would throw here.
			float max = keyframes[0].Length_in_seconds;
			for (int a = 1; a < keyframes.Length; a++)
			{
				max = max > keyframes[a].Length_in_seconds ? max : keyframes[a].Length_in_seconds;
			}
			return max;
		}
	}
}

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace JALVOTRO.Utility
{
	/// <summary>
	/// One sound instance whose volume moves toward volume_target; it plays while it can be heard
	/// and pauses once it has faded to nothing.
	/// </summary>
	public class AmbienceSoundItem
	{
		public SoundEffectInstance Instance { get; private set; }
		public float volume_target;

		public AmbienceSoundItem(SoundEffectInstance instance, int priority, bool loop)
		{
			Instance = instance;
			Instance.IsLooped = loop;
			// A new instance is at full volume; the item starts silent and rises to its target.
			Instance.Volume = 0;
		}

		public void UpdateVolume(float step)
		{
			if (Instance.Volume < volume_target)
				Instance.Volume = MathHelper.Min(Instance.Volume + step, volume_target);
			else
				Instance.Volume = MathHelper.Max(Instance.Volume - step, volume_target);
		}

		public void UpdateState()
		{
			if (Instance.Volume > 0)
			{
				if (Instance.State != SoundState.Playing)
					Instance.Play();
			}
			else if (Instance.State == SoundState.Playing)
			{
				if (Instance.IsLooped)
					Instance.Pause();
				else
					Instance.Stop();
			}
		}

		public void Stop()
		{
			volume_target = 0;
			Instance.Volume = 0;
			Instance.Stop();
		}
	}
}

using STVisual.Utility;

namespace JALVOTRO.Utility
{
	/// <summary>
	/// The ambience items, stepped once a frame by SoundSystem.
	/// </summary>
	public class AmbienceSounds
	{
		private GrowArray<AmbienceSoundItem> items;

		public AmbienceSounds()
		{
			items = new GrowArray<AmbienceSoundItem>(4);
		}

		public void Update(float time)
		{
			for (int i = 0; i < items.Count; i++)
			{
				items[i].UpdateVolume(time);
				items[i].UpdateState();
			}
		}
	}
}

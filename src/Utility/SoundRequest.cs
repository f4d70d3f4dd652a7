/*
 * Holds one playing one-shot sound. PlayRequest stops and disposes the previous instance before
 * taking the new one, and Update sets pan and volume from a screen position using the same rules
 * as SoundEffectList.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace JALVOTRO.Utility
{
    public class SoundRequest
    {
        public SoundEffectInstance Instance { get; private set; }


        public void PlayRequest(SoundEffectInstance instance, Vector2 position, float strength, Vector2 screen_size)
        {
            if (Instance != null)
            {
                if (Instance.State != SoundState.Stopped)
                {
                    Instance.Stop(true);
                }

                Instance.Dispose();
            }

            Instance = instance;
            Instance.Play();
            Update(position, strength, screen_size, 0f);
        }
        public void Update(Vector2 position, float strength, Vector2 screen_size, float pitch)
        {
            if (IsFinished())
            {
                return;
            }

            // The position is given in screen coordinates and measured from the centre; the volume
            // is the lower of strength and the distance cap.
            position -= screen_size / 2f;
            Instance.Pan = SoundEffectList.GetPan(position, screen_size);
            Instance.Volume = MathHelper.Min(strength, SoundEffectList.GetMaxStrength(position, screen_size));
            Instance.Pitch = pitch;
        }
        public bool IsFinished()
        {
            // Paused counts as finished, so Update stops adjusting a paused sound.
            return Instance == null || Instance.State == SoundState.Stopped || Instance.State == SoundState.Paused;
        }
    }
}

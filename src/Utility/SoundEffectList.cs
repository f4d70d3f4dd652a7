/*
 * Mixes many sources of one looping sound into a single instance. During a frame each source calls
 * Register, which sums positions and strengths, keeps the highest speed and counts samples. One
 * Update then averages the sums, derives pan and a strength cap from where the average lands on
 * screen, eases pitch toward the speed and sets the target volume. Finally it clears the sums for
 * the next frame; with no samples the target volume drops to 0.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace JALVOTRO.Utility
{
    public class SoundEffectList
    {
        private AmbienceSoundItem sound;

        private int samples;

        private Vector3 position;
        private float strength;
        private float speed;

        /// <summary>
        /// Constructor volume, which scales the target in CalculatePitchAndVolume; the volume
        /// passed to Update is a separate cap applied afterwards.
        /// </summary>
        private float volume;

        public int Samples => samples;

        /// <summary>
        /// Speed used in the last update; pitch follows speed by at most the step per update,
        /// starting from 1.
        /// </summary>
        private float last_speed = 1f;

        public bool samples_adjuct_pitch = true;

        public SoundEffectList(SoundEffectInstance instance, int priority = 0, float volume = 1f, bool loop = true)
        {
            sound = new AmbienceSoundItem(instance, priority, loop);
            this.volume = volume;
        }

        public void Update(float step, Matrix camera, Vector2 screen_size, float volume, float pitch_factor = 1f)
        {
            Update(step, step, camera, screen_size, volume, pitch_factor);

        }
        public void Update(float step, float pitch_step, Matrix camera, Vector2 screen_size, float volume, float pitch_factor = 1f)
        {
            if (samples > 0)
            {
                position /= samples;
                strength /= samples;

                CalculateDirection(camera, screen_size);

                CalculatePitchAndVolume(pitch_step, pitch_factor);
            }
            else
            {
                sound.volume_target = 0;
                last_speed = 1f;
            }

            if (sound.volume_target > volume)
            {
                sound.volume_target = volume;
            }

            sound.UpdateVolume(step);

            sound.UpdateState();

            position = Vector3.Zero;
            strength = 0f;
            speed = 0f;
            samples = 0;
        }
        public void Register(Vector3 position, float strength, float speed)
        {
            // Sources weaker than 0.1 are ignored and do not count as samples.
            if (strength < 0.1)
            {
                return;
            }

            this.position += position;
            this.strength += strength;
            this.speed = MathHelper.Max(this.speed, speed);
            samples++;
        }

        public void Stop()
        {
            samples = 0;
            sound.Stop();
        }

        private void CalculatePitchAndVolume(float step, float pitch_factor)
        {
            if (last_speed > speed)
            {
                // Example: a last speed of 1, a highest speed of 2 and a step of 0.25 give 1.25 in
                // this update.
                speed = MathHelper.Max(last_speed - step, speed);
            }
            else if (last_speed < speed)
            {
                speed = MathHelper.Min(last_speed + step, speed);
            }

            last_speed = speed;

            if (samples > 1 && samples_adjuct_pitch)
            {
                // Each extra sample raises pitch by 2%: speed 1, three samples and factor 1 give 1
                // * 1.04 - 1 = 0.04, clamped to -1..0.5.
                sound.Instance.Pitch = MathHelper.Clamp(speed * ((samples - 1) * 0.02f + 1) * pitch_factor - 1, -1f, 0.5f);
            }
            else
            {
                sound.Instance.Pitch = MathHelper.Clamp(speed * pitch_factor - 1, -1f, 0.5f);
            }

            if(sound.Instance.Pitch < -0.5)
            {
                // Below a pitch of -0.5 the volume fades with pitch: at -0.8 the strength is
                // multiplied by 0.2 * 1.5 = 0.3.
                sound.volume_target = MathHelper.Clamp(strength * (sound.Instance.Pitch + 1) * 1.5f, 0f, 1f) * volume;
            }
            else
            {
                sound.volume_target = MathHelper.Clamp(strength, 0f, 1f) * volume;
            }
        }

        private void CalculateDirection(Matrix camera, Vector2 screen_size)
        {
            // The code treats the camera-transformed position as screen coordinates and measures
            // it from the screen centre.
            Vector3 projected = Vector3.Transform(position, camera);
            Vector2 from_center = new Vector2(projected.X, projected.Y);
            from_center -= screen_size / 2f;

            sound.Instance.Pan = GetPan(from_center, screen_size);

            float max_strength = GetMaxStrength(from_center, screen_size);
            if (strength > max_strength)
            {
                strength = max_strength;
            }
        }

        internal static float GetPan(Vector2 center, Vector2 screen_size)
        {
            // Example: an 800-wide screen and an offset of 200 give a pan of 0.25; the screen
            // edge, 400 away, gives 0.5.
            return MathHelper.Clamp(center.X / screen_size.X, -1f, 1f);
        }

        internal static float GetMaxStrength(Vector2 center, Vector2 screen_size)
        {
            float distance = center.Length();
            // Example: an 800x600 screen and a distance of 700 give 1 - 700 / 1400 / 1.5 = 0.667;
            // the cap reaches 0 at a distance of 2100.
            return MathHelper.Clamp(1f - distance / (screen_size.X + screen_size.Y) / 1.5f, 0f, 1f);
        }
    }
}

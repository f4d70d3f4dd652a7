/*
 * Plays one background song at a time through MediaPlayer and cross-fades to a newly requested
 * one. Play either starts a song at once when none is current or queues it as next. While a song
 * is queued, each Update fades the volume out and stops playback when it reaches zero. Once
 * MediaPlayer reports Stopped, the queued song starts and the volume fades back up to max_volume.
 */
using Microsoft.Xna.Framework.Media;

namespace JALVOTRO.Utility
{
    public class SongManager
    {
        /// <summary>
        /// Volume change per unit of time, scaled by max_volume: with time 1 per frame and
        /// max_volume 1, a full fade takes 60 updates.
        /// </summary>
        public static float Fade_speed = 1f / 60f;

        public float max_volume = 1f;
        private Song current;
        private Song next;
        
        public Song Current => current;

        public SongManager()
        {
            MediaPlayer.Volume = 0f;
        }

        public void Update(float time)
        {
            if (MediaPlayer.State == MediaState.Paused)
            {
                return;
            }

            if (current == null && next == null)
            {
                return;
            }

            if (next != null && MediaPlayer.Volume > 0f)
            {
                MediaPlayer.Volume -= Fade_speed * time * max_volume;
                if (MediaPlayer.Volume <= 0f)
                {
                    MediaPlayer.Stop();
                    MediaPlayer.Volume = 0f;
                }
            }
            else if (MediaPlayer.Volume != max_volume)
            {
                // This branch also pulls a volume set above max_volume back down: with max_volume
                // 0.5, after Play(song, 1f) the next Update sets 0.5.
                float volume = MediaPlayer.Volume + Fade_speed * time * max_volume;
                if (volume != MediaPlayer.Volume)
                {
                    if (volume >= max_volume)
                    {
                        MediaPlayer.Volume = max_volume;
                    }
                    else
                    {
                        MediaPlayer.Volume = volume;
                    }
                }
            }

            // A song that ends by itself with nothing queued also lands here, which leaves current
            // null.
            if (MediaPlayer.State == MediaState.Stopped)
            {
                current = next;
                next = null;
                if (current != null)
                {
                    MediaPlayer.Play(current);
                }
            }
        }

        public void Pause()
        {
            MediaPlayer.Pause();
        }
        public void Resume()
        {
            MediaPlayer.Resume();
        }
        public void Stop()
        {
            current = null;
            next = null;
            MediaPlayer.Stop();
            MediaPlayer.Volume = 0f;
        }

        public void Play(Song song, float volume, bool force = false)
        {
            MediaPlayer.Volume = volume;
            if (current == song)
            {
                return;
            }

            if (force)
            {
                Stop();
            }

            if (current == null)
            {
                current = song;
                MediaPlayer.Play(current);
                // Set again because a forced Play runs Stop, which zeroes the volume.
                MediaPlayer.Volume = volume;
            }
            else
            {
                next = song;
            }

        }
    }
}

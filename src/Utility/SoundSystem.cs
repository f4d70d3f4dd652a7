/*
 * Owns the music and ambience players and updates both each frame.
 */
namespace JALVOTRO.Utility
{
    public class SoundSystem
    {
        public SongManager Song_manager { get; private set; }
        public AmbienceSounds Ambience { get; private set; }

        public SoundSystem()
        {
            // If SongManager construction throws, Song_manager stays null and Update skips music.
            try
            {
                Song_manager = new SongManager();
            }
            catch { }
            Ambience = new AmbienceSounds();
        }

        public void Update(float time)
        {
            Song_manager?.Update(time);
            Ambience.Update(time);
        }
    }
}

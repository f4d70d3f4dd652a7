using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using JALVOTRO.Utility;
using Xunit;

namespace JALVOTRO.Tests
{
	/// <summary>
	/// Sound plays on OpenAL Soft's wave writer (tests/alsoft.conf, named by ALSOFT_CONF): the mixed
	/// output, 16-bit stereo at 44100 Hz, goes on growing in the file the config names while the
	/// device is open, so a test reads what was written after it started a sound.
	/// </summary>
	public class SoundTests
	{
		static readonly Vector2 screen = new Vector2(800, 600);

		static SoundEffect Tone()
		{
			// One second of a 440 Hz sine, 16-bit mono.
			byte[] pcm = new byte[44100 * 2];
			for (int i = 0; i < 44100; i++)
				BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(12000 * Math.Sin(2 * Math.PI * 440 * i / 44100)));
			return new SoundEffect(pcm, 44100, AudioChannels.Mono);
		}

		static string OutputPath() => File.ReadAllLines(Environment.GetEnvironmentVariable("ALSOFT_CONF"))
			.Select(l => l.Trim()).First(l => l.StartsWith("file=")).Substring(5);

		static long OutputLength() => new FileInfo(OutputPath()).Length;

		/// <summary>
		/// The stereo frames written to the output after byte <paramref name="from"/>, after waiting
		/// <paramref name="wait"/> ms for the device to mix them.
		/// </summary>
		static short[] Output(long from, int wait)
		{
			Thread.Sleep(wait);
			using FileStream file = new FileStream(OutputPath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			byte[] head = new byte[256];
			file.ReadExactly(head);
			int start = 12;
			while (Encoding.ASCII.GetString(head, start, 4) != "data")
				start += 8 + BitConverter.ToInt32(head, start + 4);
			start += 8;
			from = Math.Max(from, start);
			file.Position = from - (from - start) % 4;
			byte[] data = new byte[(file.Length - file.Position) / 4 * 4];
			file.ReadExactly(data);
			short[] samples = new short[data.Length / 2];
			Buffer.BlockCopy(data, 0, samples, 0, data.Length);
			return samples;
		}

		/// <summary>
		/// The root mean square of one channel (0 left, 1 right).
		/// </summary>
		static double Loudness(short[] samples, int channel)
		{
			double sum = 0;
			for (int i = channel; i < samples.Length; i += 2)
				sum += (double)samples[i] * samples[i];
			return Math.Sqrt(sum / Math.Max(1, samples.Length / 2));
		}

		[Fact]
		public void SoundEffectListMergesSourcesOfAFrameAndPlaysThem()
		{
			using SoundEffect effect = Tone();
			SoundEffectInstance instance = effect.CreateInstance();
			SoundEffectList list = new SoundEffectList(instance);
			long before = OutputLength();

			// Two sources right of the centre, one too weak to count: pan from the average
			// position, volume target from the average strength, pitch 2% up for the second one.
			for (int frame = 0; frame < 3; frame++)
			{
				list.Register(new Vector3(800, 300, 0), 0.8f, 1f);
				list.Register(new Vector3(600, 300, 0), 0.4f, 1f);
				list.Register(new Vector3(0, 0, 0), 0.05f, 3f);
				Assert.Equal(2, list.Samples);
				list.Update(0.25f, Matrix.Identity, screen, 1f);
				Assert.Equal(SoundState.Playing, instance.State);
				Assert.Equal(Math.Min(0.25f * (frame + 1), 0.6f), instance.Volume, 4);
			}
			Assert.Equal(0.375f, instance.Pan, 4);
			Assert.Equal(0.02f, instance.Pitch, 4);
			Assert.True(instance.IsLooped);

			short[] played = Output(before, 400);
			Assert.True(Loudness(played, 0) > 300);
			Assert.True(Loudness(played, 1) > Loudness(played, 0) * 1.2);

			// Nothing registers: the volume falls by the step, then the looped instance pauses,
			// and the output falls silent.
			foreach (float volume in new[] { 0.35f, 0.1f, 0f })
			{
				list.Update(0.25f, Matrix.Identity, screen, 1f);
				Assert.Equal(volume, instance.Volume, 4);
			}
			Assert.Equal(SoundState.Paused, instance.State);
			Thread.Sleep(100);
			before = OutputLength();
			Assert.True(Loudness(Output(before, 300), 1) < 50);

			list.Register(new Vector3(400, 300, 0), 1f, 1f);
			list.Update(0.25f, Matrix.Identity, screen, 1f);
			Assert.Equal(SoundState.Playing, instance.State);
			list.Stop();
			Assert.Equal(SoundState.Stopped, instance.State);
			Assert.Equal(0f, instance.Volume);
			instance.Dispose();
		}

		[Fact]
		public void SoundEffectListPitchGlidesAndLowPitchesAreQuieter()
		{
			using SoundEffect effect = Tone();
			using SoundEffectInstance instance = effect.CreateInstance();
			SoundEffectList list = new SoundEffectList(instance);

			// Speed 0.2 is neared by 0.15 a frame; below pitch -0.5 the volume falls with it.
			float[] pitches = { -0.15f, -0.3f, -0.45f, -0.6f };
			float[] volumes = { 1f, 1f, 1f, 0.6f };
			for (int frame = 0; frame < pitches.Length; frame++)
			{
				list.Register(new Vector3(400, 300, 0), 1f, 0.2f);
				list.Update(1f, 0.15f, Matrix.Identity, screen, 1f);
				Assert.Equal(pitches[frame], instance.Pitch, 4);
				Assert.Equal(volumes[frame], instance.Volume, 4);
			}

			// The volume argument caps the target; a frame with no sources restarts the glide.
			list.Register(new Vector3(400, 300, 0), 1f, 0.2f);
			list.Update(1f, 0.15f, Matrix.Identity, screen, 0.3f);
			Assert.Equal(0.3f, instance.Volume, 4);
			list.Update(1f, 0.15f, Matrix.Identity, screen, 1f);
			list.Register(new Vector3(400, 300, 0), 1f, 0.2f);
			list.Update(1f, 0.15f, Matrix.Identity, screen, 1f);
			Assert.Equal(-0.15f, instance.Pitch, 4);
			list.Stop();
		}

		[Fact]
		public void SoundRequestPlaysAndReplacesItsInstance()
		{
			using SoundEffect effect = Tone();
			SoundEffectInstance first = effect.CreateInstance();
			SoundRequest request = new SoundRequest();
			long before = OutputLength();

			request.PlayRequest(first, new Vector2(600, 300), 0.5f, screen);
			Assert.Equal(SoundState.Playing, first.State);
			Assert.Equal(0.25f, first.Pan, 4);
			Assert.Equal(0.5f, first.Volume, 4);

			// Played at its own pitch: about 440 rises through zero a second.
			short[] played = Output(before, 400);
			int rises = 0, first_rise = 0, last_rise = 0;
			bool low = false;
			for (int i = 0; i < played.Length; i += 2)
			{
				if (played[i] < -200)
					low = true;
				else if (played[i] > 200 && low)
				{
					low = false;
					if (rises++ == 0)
						first_rise = i;
					last_rise = i;
				}
			}
			Assert.InRange((rises - 1) * 44100.0 / ((last_rise - first_rise) / 2), 400, 480);

			// Far below the centre the distance caps the volume.
			request.Update(new Vector2(400, 1000), 1f, screen, 0.2f);
			Assert.Equal(0f, first.Pan, 4);
			Assert.Equal(1f - 700f / 1400f / 1.5f, first.Volume, 4);
			Assert.Equal(0.2f, first.Pitch, 4);

			// A paused instance counts as finished and is left as it is.
			first.Pause();
			Assert.True(request.IsFinished());
			request.Update(new Vector2(800, 300), 1f, screen, 0f);
			Assert.Equal(0f, first.Pan, 4);

			SoundEffectInstance second = effect.CreateInstance();
			request.PlayRequest(second, new Vector2(400, 300), 1f, screen);
			Assert.True(first.IsDisposed);
			Assert.Same(second, request.Instance);
			Assert.Equal(SoundState.Playing, second.State);
			second.Stop();
			Assert.True(request.IsFinished());
			second.Dispose();
		}

		[Fact]
		public void SoundSystemCrossFadesToTheQueuedSong()
		{
			string path = Path.Combine(AppContext.BaseDirectory, "tone.ogg");
			using Song first = Song.FromUri("first", new Uri(path));
			using Song second = Song.FromUri("second", new Uri(path));
			SoundSystem system = new SoundSystem();
			SongManager songs = system.Song_manager;
			Assert.Equal(0f, MediaPlayer.Volume);

			songs.Play(first, 1f);
			Assert.Same(first, songs.Current);
			Assert.Equal(MediaState.Playing, MediaPlayer.State);
			songs.Play(second, 1f);

			// With time 20 a frame the volume falls by a third a frame, then the queued song starts
			// from silence and rises back to full.
			float volume = 1f;
			for (int frame = 0; frame < 5 && songs.Current != second; frame++)
			{
				system.Update(20f);
				Assert.True(MediaPlayer.Volume < volume);
				volume = MediaPlayer.Volume;
			}
			Assert.Same(second, songs.Current);
			Assert.Same(second, MediaPlayer.Queue.ActiveSong);
			Assert.Equal(MediaState.Playing, MediaPlayer.State);
			Assert.Equal(0f, MediaPlayer.Volume);
			long before = OutputLength();
			for (int frame = 0; frame < 3; frame++)
				system.Update(20f);
			Assert.Equal(1f, MediaPlayer.Volume);
			short[] played = Output(before, 300);
			Assert.True(Loudness(played, 0) > 300);

			// While paused nothing moves; a forced song replaces the current one at once.
			songs.Play(first, 0.5f);
			songs.Pause();
			system.Update(20f);
			Assert.Equal(0.5f, MediaPlayer.Volume);
			songs.Resume();
			songs.Play(first, 0.5f, true);
			Assert.Same(first, songs.Current);
			Assert.Same(first, MediaPlayer.Queue.ActiveSong);
			songs.Stop();
			Assert.Equal(MediaState.Stopped, MediaPlayer.State);
		}
	}
}

using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]


namespace JALVOTRO.Tests
{
	/// <summary>
	/// The game a test drives: it starts the engine as a game does. One game lives on one thread
	/// for the whole test run, since OpenGL and SDL belong to the thread that made them.
	/// </summary>
	public class TestGame : Game
	{
		public GraphicsDeviceManager graphics;
		public GameEngine engine;
		public InputKey keys;
		public bool active = true;

		public TestGame()
		{
			// Load switches to the highest profile the adapter supports; asking for it here keeps
			// the device, and all that Load put on it, from being made anew.
			graphics = new GraphicsDeviceManager(this) { GraphicsProfile = GraphicsProfile.HiDef };
		}
		protected override void Initialize()
		{
			base.Initialize();
			keys = new InputKey(new[]
			{
				new KeyData { key = Keys.S, id = 0 },
				new KeyData { key = Keys.S, id = 1, ctrl = true },
				new KeyData { key = Keys.F11, id = 2 },
			});
			keys.InitialiseTyping(this);
			engine = new GameEngine();
			engine.Initialise(graphics, GraphicsDevice, Window, keys);
			LoadData load = new LoadData();
			load.AddDefaultItems();
			engine.Load(load);
		}
		protected override void Update(GameTime game_time)
		{
			engine.Update(game_time, active);
		}
		protected override void Draw(GameTime game_time)
		{
			engine.Draw();
			// Read before the frame is presented: after the swap the back buffer's content is
			// undefined.
			var parameters = GraphicsDevice.PresentationParameters;
			frame = new Color[parameters.BackBufferWidth * parameters.BackBufferHeight];
			GraphicsDevice.GetBackBufferData(frame);
		}
		private Color[] frame;

		static readonly BlockingCollection<Action> queue = new();
		static TestGame game;

		static TestGame()
		{
			Thread thread = new Thread(() =>
			{
				foreach (Action action in queue.GetConsumingEnumerable())
					action();
			}) { IsBackground = true };
			thread.Start();
		}

		/// <summary>
		/// Runs the action on the game's thread, after the game ran its first frame.
		/// </summary>
		public static void Run(Action<TestGame> action)
		{
			Exception error = null;
			using ManualResetEventSlim done = new();
			queue.Add(() =>
			{
				try
				{
					if (game == null)
					{
						game = new TestGame();
						game.RunOneFrame();
					}
					action(game);
					// Tests that draw on their own leave shared draw state behind: the last applied
					// pass, and the default effects' projection that any UIHandler's SizeChange sets.
					EffectPassUtility.last_effect = null;
					Point size = game.engine.Window_control.Size;
					new DrawBatchSystem<VertexPositionColorTexture, DrawTexture>(1).UpdateMatrix(size.X, size.Y);
					new DrawBatchSystem<VertexPositionColor2Texture, DrawMultiTexture>(1).UpdateMatrix(size.X, size.Y);
				}
				catch (Exception e)
				{
					error = e;
				}
				done.Set();
			});
			done.Wait();
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}

		/// <summary>
		/// The back buffer's pixels of the last drawn frame.
		/// </summary>
		public Color[] GetBackBuffer() => frame;
	}
}

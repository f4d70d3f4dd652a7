using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.UI;
using JALVOTRO.Utility;
using STVisual.Utility;
using JALVOTRO.Engine.Prototypes;
using STVisual.DefReader;
namespace JALVOTRO.Engine
{
	public class GameEngine:IDisposable
	{
		/// <summary>
		/// Small amount of data, that is also used for Loading
		/// </summary>
		public PlatformWindowControl Window_control { get; private set; }
		/// <summary>
		/// The content put into a easy to aceess struct, only availible when Loaded
		/// </summary>
		public GameData Data { get; private set; }
		public InputMouse Mouse { get; private set; }
		public InputKey Keys { get; private set; }
		public GraphicsDeviceManager Graphics { get; private set; }
		/// <summary>
		/// The graphics device, shorthand for graphics.GraphicsDevice
		/// </summary>
		public GraphicsDevice Device { get; private set; }
		public UIHandler UI { get; private set; }
		public GameMetrics Metrics { get;private set; }
		/// <summary>
		/// All the scenes, can only contain one for now
		/// </summary>
		private GrowArray<Scene> scenes;
		/// <summary>
		/// Initialised means Initialise ran; Loaded also needs Load to have finished building Data.
		/// </summary>
		public bool Initialized { get { return Window_control!=null; } }
		public bool Loaded { get { return Initialized && Data != null; } }
		private Point? size_change;
		public Scene Main_scene
		{
			get
			{
				if (scenes.Count == 0)
					return null;
				return scenes[0];
			}
		}
		public GameEngine()
		{

		}
		/// <summary>
		/// Initialises with everything basic
		/// </summary>
		public void Initialise(GraphicsDeviceManager graphics,GraphicsDevice device, GameWindow window,InputKey keys)
		{
			if (Initialized)
				return;
			Graphics = graphics;
			Device = device;
			Window_control = new PlatformWindowControl(Graphics, window);
			Mouse = new InputMouse();
			Keys = keys;
			// Size changes are only recorded, then applied at the start of the next Update, and
			// those before loading are ignored.
			Window_control.OnSizeChange += () =>
			{
				if (!Loaded)
					return;
				size_change = Window_control.Size;
			};
			Metrics = new GameMetrics();
		}
		/// <summary>
		/// Loads with the preset
		/// </summary>
		public void Load(LoadData load)
		{
			if (!Initialized || Loaded)
				return;
			// The window is resized before the data loads, so the UI starts at the final size.
			Window_control.SetSizeOnCenter(0.75f);
			Data = new GameData(this,load);
			scenes = new GrowArray<Scene>(2);
			UI = new UIHandler(Device, Keys);
			UI.SizeChange(Window_control.Size);
		}

		public void Dispose()
		{
			// Dispose does nothing before loading, and calling it twice is a no-op because Data is
			// cleared.
			if (!Loaded)
				return;
			Data.Dispose();
			Data = null;
			UI.Dispose();
			UI = null;
			for (int i = 0; i < scenes.Count; i++)
				scenes[i].Dispose();
			scenes = null;
		}

		public void Update(GameTime game_time, bool active)
		{
			if (!Loaded)
				return;
			Metrics.StartUpdateLoop(game_time);
			if (size_change != null)
				UpdateSizeChange();
			Mouse.Update(Window_control.current_bounds, active);
			// The elapsed time is scaled to 60 per second, so one frame at 60 fps counts as 1.
			Keys.Update(active, (float)game_time.ElapsedGameTime.TotalSeconds * 60);
			UI.Update(Mouse, game_time, true);
			for (int i = 0; i < scenes.Count; i++)
				scenes[i].Update();
			Metrics.EndUpdateLoop();
		}
		public void Draw()
		{
			if (!Loaded)
				return;
			// The draw metrics bracket the whole frame, including the UI.
			Metrics.StartDrawLoop(this);
			Device.Clear(Color.Gray);
			if (Main_scene != null)
				Main_scene.Draw();
			UI.Draw();
			Metrics.EndDrawLoop(this);
		}

		/// <summary>
		/// Creates a new Scene
		/// </summary>
		public Scene CreateScene()
		{
			// Only valid after Load, because scenes is created there.
			Scene scene = new Scene(this);
			scenes.Add(scene);
			return scene;
		}
		/// <summary>
		/// Deletes a scene
		/// </summary>
		public void DeleteScene(Scene scene)
		{
			for (int i = 0; i < scenes.Count; i++)
				if (scenes[i] == scene)
				{
					scenes.RemoveAt(i);
					scene.Dispose();
					return;
				}
		}

		private void UpdateSizeChange()
		{
			UI.SizeChange(size_change.Value);
			size_change = null;
		}
	}
}

/*
 * Sets up a game that runs everything through a GameEngine. The constructor configures the
 * graphics manager. Initialize binds keys, creates and loads the engine, then transfers the stats
 * overlay and four demo controls into engine.UI.controls. Each frame, Update and Draw pass
 * straight to the engine, and Update also toggles fullscreen. On exit the engine is disposed
 * before the base handler runs.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.Drawing.Sprite;
using JALVOTRO.Engine;
using JALVOTRO.Engine.Prototypes;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;

namespace JALVOTRO.Example
{
	/// <summary>
	/// The shortest game on the library: the engine with its stats overlay, a label, a button that
	/// changes it, a text block, a slider, and F11 for fullscreen.
	/// </summary>
	public class ExampleGame : Game
	{
		/// <summary>
		/// F11 and Alt+Enter share this id, so the single GetKey check in Update handles both
		/// bindings.
		/// </summary>
		private const int key_fullscreen = 0;

		private GraphicsDeviceManager graphics;
		private GameEngine engine;

		public ExampleGame()
		{
			// Load switches to the highest profile; asking for it here keeps the device.
			graphics = new GraphicsDeviceManager(this) { GraphicsProfile = GraphicsProfile.HiDef };
			IsMouseVisible = true;
		}

		protected override void Initialize()
		{
			base.Initialize();
			// This needs the GraphicsDevice, so it comes after base.Initialize.
			InputKey keys = new InputKey(new[]
			{
				new KeyData { key = Keys.F11, id = key_fullscreen },
				new KeyData { key = Keys.Enter, id = key_fullscreen, alt = true },
			});
			keys.InitialiseTyping(this);
			engine = new GameEngine();
			engine.Initialise(graphics, GraphicsDevice, Window, keys);
			LoadData load = new LoadData();
			load.AddDefaultItems();
			// Load must come before the font and sprite prototypes below are read from
			// engine.Data.
			engine.Load(load);

			var font = engine.Data.Font_default.Get(engine);
			SimpleSprite sprite = engine.Data.GetPrototype<PrototypeSprite>("sprite_empty").GetSimpleSprite();
			// The stats overlay is transferred first, so it sits in controls ahead of the demo
			// controls.
			engine.UI.controls.Transfer(new GameEngineStats(engine).Main_control);

			Label label = new Label(font) { Text = "Press the button", Location_local = new Vector2(40, 200) };
			Button button = new Button(new ContentRectangle(40, 240, 200, 40), sprite) { Color = Color.SteelBlue };
			// The lambda captures this local, so every press increments it and rewrites the label,
			// and the third press shows "Pressed 3 times".
			int presses = 0;
			button.OnButtonPress += () => label.Text = $"Pressed {++presses} times";
			TextBlock text = new TextBlock(font) { Text = "Type here", Location_local = new Vector2(40, 300) };
			// The one empty sprite is reused for the button and for both slider sprites, and each
			// control's Color tints it.
			Slider slider = new Slider(new ContentRectangle(40, 360, 300, 20), new Vector2(20, 20), sprite, sprite) { Color = Color.DimGray };
			engine.UI.controls.Transfer(label);
			engine.UI.controls.Transfer(button);
			engine.UI.controls.Transfer(text);
			engine.UI.controls.Transfer(slider);
		}

		protected override void Update(GameTime game_time)
		{
			engine.Update(game_time, IsActive);
			// This reads engine.Keys after engine.Update has already run for this frame.
			if (engine.Keys.GetKey(key_fullscreen, Utility.KeyState.Pressed))
				engine.Window_control.ToggleFullScreen();
		}

		protected override void Draw(GameTime game_time)
		{
			engine.Draw();
		}

		protected override void OnExiting(object sender, ExitingEventArgs args)
		{
			engine.Dispose();
			base.OnExiting(sender, args);
		}

		public static void Main()
		{
			using ExampleGame game = new ExampleGame();
			game.Run();
		}
	}
}

/*
 * Runs the engine through the shared test game: its first frames and a window resize, loading
 * prototype definitions from two files and disposing them, and the per-frame metrics. Tests that
 * change the shared engine undo it in finally blocks or right after the frame, so later tests see
 * the engine as the game set it up. Such changes include added controls, handlers or a new window
 * size. The prototype test builds its own GameEngine from the game's device and window, and
 * disposes it along with its window control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Engine;
using JALVOTRO.Engine.Prototypes;
using JALVOTRO.UI.Control;
using STVisual.DefReader;
using Xunit;

namespace JALVOTRO.Tests
{
	public class EngineTests
	{
		[Fact]
		public void EngineStartsAndDrawsFrames()
		{
			TestGame.Run(game =>
			{
				GameEngine engine = game.engine;
				Assert.True(engine.Loaded);
				var display = System.Windows.Forms.Screen.GetBounds(new System.Drawing.Point(0, 0));
				// The game window opens at three quarters of the primary display's width.
				Assert.Equal((int)(display.Width * 0.75f), game.Window.ClientBounds.Width);

				Label label = new Label(engine.Data.Font_default.Get(engine)) { Text = "Hello", Color = Color.Red };
				IControl stats = new GameEngineStats(engine).Main_control;
				engine.UI.controls.Transfer(stats);
				engine.UI.controls.Transfer(label);
				int resized = 0;
				Action on_resize = () => resized++;
				try
				{
					for (int i = 0; i < 3; i++)
						game.RunOneFrame();
					engine.UI.OnSizeChange += on_resize;
					// After three frames the label and the stats panel have been drawn, so
					// triangles were counted and the red label text shows in the back buffer.
					Assert.True(engine.Metrics.Triangles > 0);
					Assert.Contains(game.GetBackBuffer(), c => c.R > 200 && c.G < 60 && c.B < 60);

					// A resize is recorded by the window's size event and relays the UI on the
					// next Update.
					engine.Window_control.SetSizeOnCenter(0.5f);
					Assert.Equal(0, resized);
					game.RunOneFrame();
					Assert.Equal(1, resized);
					Assert.Equal(new Vector2(display.Width / 2, display.Height / 2), engine.UI.controls.Size);
				}
				finally
				{
					engine.UI.OnSizeChange -= on_resize;
					engine.UI.controls.Remove(stats);
					engine.UI.controls.Remove(label);
					// Restoring 0.75 and running a frame relays the UI at the size that other
					// tests expect.
					engine.Window_control.SetSizeOnCenter(0.75f);
					game.RunOneFrame();
				}
			});
		}

		/// <summary>
		/// Each construction is recorded in the static list, so the test can count constructions
		/// and check disposal after loading.
		/// </summary>
		public class TestPrototype : IPrototype
		{
			public static readonly List<TestPrototype> made = new();
			public readonly string value;
			public bool disposed;
			public TestPrototype(GameEngine engine, DefValueArray definition) : base(engine, definition)
			{
				value = definition.GetString("value");
				made.Add(this);
			}
			public override void Dispose() => disposed = true;
		}
		/// <summary>
		/// It has no constructor taking a GameEngine and a definition, and the test expects loading
		/// to reject it.
		/// </summary>
		public class WrongConstructorPrototype : IPrototype
		{
			public WrongConstructorPrototype(DefValueArray definition) : base(null, definition) { }
			public override void Dispose() { }
		}

		[Fact]
		public void DefinitionsLoadPrototypesAndDisposeFreesThem()
		{
			string first = Path.GetTempFileName(), second = Path.GetTempFileName();
			// Of these entries only the first 'one' and 'my_font' become prototypes. A repeated
			// name keeps the first entry. Entries whose type lacks the constructor, is not a
			// prototype, or is unregistered are dropped.
			File.WriteAllText(first, "one {\n type = test\n value = 1\n}\none {\n type = test\n value = 2\n}\n"
				+ "wrong {\n type = wrong\n}\nnot_a_prototype {\n type = text\n}\nstranger {\n type = nothing\n}\n"
				+ "my_font {\n type = font\n embedded = JALVOTRO.Engine.Assets.DejaVuSans.ttf\n}\ndefaults {\n font = my_font\n}\n");
			// a name taken by another type is dropped too; an unknown default keeps the last one
			File.WriteAllText(second, "my_font {\n type = test\n}\ndefaults {\n font = nothing\n}\n");
			TestGame.Run(game =>
			{
				// The list is static and shared across tests, so it is cleared before counting.
				TestPrototype.made.Clear();
				GameEngine engine = new GameEngine();
				engine.Initialise(game.graphics, game.GraphicsDevice, game.Window, game.keys);
				LoadData load = new LoadData();
				load.AddPrototype("test", typeof(TestPrototype));
				load.AddPrototype("wrong", typeof(WrongConstructorPrototype));
				load.AddPrototype("text", typeof(string));
				load.AddPrototype("font", typeof(PrototypeFont));
				load.AddDefinition(first);
				load.AddDefinition(second);
				int made_before_action = -1;
				load.AddAfterLoadAction(() => made_before_action = TestPrototype.made.Count);
				engine.Load(load);
				try
				{
					// Three constructions ran before the after-load action: both 'one' entries and
					// the second file's 'my_font', though only the first 'one' is kept.
					Assert.Equal(3, made_before_action);
					GameData data = engine.Data;
					Assert.Equal(new[] { "one", "my_font" }, Enumerable.Range(0, data.Prototypes.Count).Select(i => data.Prototypes[i].Name));
					Assert.Equal("1", data.GetPrototype<TestPrototype>("one").value);
					Assert.Null(data.GetPrototype<PrototypeFont>("one"));
					Assert.Same(data.GetPrototype<PrototypeFont>("my_font"), data.Font_default);

					// Disposing the engine unloads it and disposes its prototypes; the finally
					// block disposes again so an early failed assertion still frees them.
					engine.Dispose();
					Assert.False(engine.Loaded);
					Assert.True(TestPrototype.made[0].disposed);
				}
				finally
				{
					engine.Dispose();
					engine.Window_control.Dispose();
					File.Delete(first);
					File.Delete(second);
				}
			});
		}

		[Fact]
		public void MetricsCountFramesDrawCallsAndVram()
		{
			TestGame.Run(game =>
			{
				GameEngine engine = game.engine;
				Label label = new Label(engine.Data.Font_default.Get(engine)) { Text = "Hello" };
				engine.UI.controls.Transfer(label);
				int updates = 0;
				Action on_update = () => updates++;
				engine.UI.OnUpdateBegin += on_update;
				TimeSpan played = engine.Metrics.Time_played;
				// drawn outside the frame: the frame's counts must leave it out
				engine.UI.Draw();
				game.RunOneFrame();
				engine.UI.OnUpdateBegin -= on_update;
				engine.UI.controls.Remove(label);
				Assert.True(engine.Metrics.Draw_calls > 0);
				// Equal counts show that the frame's draw calls were reset at its start, leaving
				// out the earlier Draw.
				Assert.Equal(engine.UI.metric_ui_draw_calls, engine.Metrics.Draw_calls);
				// Each sprite is two triangles.
				Assert.Equal(engine.UI.metric_ui_sprites * 2, engine.Metrics.Triangles);
				// Play time advances one target elapsed time for each update the frame ran,
				// counted through OnUpdateBegin.
				Assert.Equal(played + updates * game.TargetElapsedTime, engine.Metrics.Time_played);
				// the reduced fps counts game time steps, 60 a second
				Assert.Equal(60, engine.Metrics.Frames_per_second, 1);
				Assert.True(engine.Metrics.Fps > 0 && engine.Metrics.Ups > 0);

				// Collecting first lets pending finalizers release GPU memory before the baseline
				// is taken, so the baseline does not shift during the measurement.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				long vram = GameMetrics.GetVram(game.GraphicsDevice);
				using (new RenderTarget2D(game.GraphicsDevice, 64, 32, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8))
					Assert.Equal(vram + 64 * 32 * 4 * 2, GameMetrics.GetVram(game.GraphicsDevice));
				// Once the render target is disposed, its memory leaves the total.
				Assert.Equal(vram, GameMetrics.GetVram(game.GraphicsDevice));
			});
		}
	}
}

using System.Linq;
using Microsoft.Xna.Framework;
using JALVOTRO.Engine;
using JALVOTRO.Engine.Prototypes;
using JALVOTRO.UI.Control;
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
				Assert.Equal((int)(display.Width * 0.75f), game.Window.ClientBounds.Width);

				Label label = new Label(engine.Data.Font_default.Get(engine)) { Text = "Hello", Color = Color.Red };
				engine.UI.controls.Transfer(new GameEngineStats(engine).Main_control);
				engine.UI.controls.Transfer(label);
				for (int i = 0; i < 3; i++)
					game.RunOneFrame();
				Assert.True(engine.Metrics.Triangles > 0);
				Assert.Contains(game.GetBackBuffer(), c => c.R > 200 && c.G < 60 && c.B < 60);
			});
		}
	}
}

/*
 * Builds an on-screen panel of engine statistics: a row of three frame-rate labels, then rows for
 * play time, draw counts and video memory, over a half-transparent black backing. The constructor
 * stacks rows top to bottom by passing a running y position by reference through each builder. It
 * also hooks the collection's update event, so Update rewrites every label from engine.Metrics
 * whenever the collection updates. The engine must already be loaded, because labels take
 * Data.Font_default and the backing takes the "sprite_empty" sprite prototype.
 */
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.Sprite;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using STVisual.Utility;
using JALVOTRO.Engine.Prototypes;

namespace JALVOTRO.Engine
{
	public class GameEngineStats
	{
		public IControl Main_control { get { return main_collection; } }
		private ControlCollection main_collection;
		//height of lines, default space between lines
		private const int Line_height=36, Margin=8;
		//all the labels
		private Label rfps, fps, ups, time, draw, vram;

		public GameEngineStats(GameEngine engine)
		{
			main_collection = new ControlCollection(ContentRectangle.Zero);
			// The lambda captures engine, so the panel keeps reading this engine's metrics
			// whenever the collection raises OnUpdate.
			main_collection.OnUpdate += () => { Update(engine); };
			float pos = 0;

			//get the fps
			GetFPS(engine, ref pos);
			//get the labels
			GetLine(engine, ref pos, out time);
			GetLine(engine, ref pos, out draw);
			GetLine(engine, ref pos, out vram);
			// Built last so that pos already holds the summed height of every row and the backing
			// spans them all; for example, four rows of Line_height give 144.
			GetBack(engine, (int)pos);
		}
		private void Update(GameEngine engine)
		{
			// Adding 0.5 before the int cast rounds a non-negative rate to the nearest whole
			// number: 59.6 becomes 60 and 59.4 becomes 59.
			rfps.Text = StrConversions.CleanNumber((int)(engine.Metrics.Frames_per_second + 0.5f));
			//write the fps and ups
			//make sure it does not contain ms
			if (engine.Metrics.Fps_ms < 0.1f)
				fps.Text = "fps: >9,999(<0.1ms)";
			else
				fps.Text = $"fps: {StrConversions.CleanNumber((int)(engine.Metrics.Fps + 0.5f))}({StrConversions.GetRounded(engine.Metrics.Fps_ms)}ms)";
			if (engine.Metrics.Ups_ms < 0.1f)
				ups.Text = "ups: >9,999(<0.1ms)";
			else
				ups.Text = $"ups: {StrConversions.CleanNumber((int)(engine.Metrics.Ups+0.5f))}({StrConversions.GetRounded(engine.Metrics.Ups_ms)}ms)";
			//get the time played
			time.Text = engine.Metrics.Time_played.ToString("hh\\:mm\\:ss");
			//get the draw call
			draw.Text= $"Triangles (Draw Calls): {StrConversions.GetRounded(engine.Metrics.Triangles)} ({StrConversions.GetRounded(engine.Metrics.Draw_calls)})";
			vram.Text = "VRam: " + StrConversions.GetBytes(GameMetrics.GetVram(engine.Device));
		}

		//creates the labels
		private void GetFPS(GameEngine engine,ref float pos)
		{
			// One row and three weighted columns; column 0 gets weight 0.25 and holds the
			// left-aligned reduced rate, followed by ups and then fps.
			Grid fps_grid = new Grid(new ContentRectangle(Margin, pos, 700, Line_height, 1), 3, 1, SizeType.Weight);
			fps_grid.SetColumn(0, SizeType.Weight, 0.25f);
			main_collection.Transfer(fps_grid);
			//reduced fps
			rfps = GetLabel(engine);
			rfps.horizontal_alignment = HorizontalAlignment.Left;
			fps_grid.Transfer(rfps, 0, 0, 1, 1);
			//ups
			ups = GetLabel(engine);
			fps_grid.Transfer(ups, 1, 0, 1, 1);
			//fps
			fps = GetLabel(engine);
			fps_grid.Transfer(fps, 2, 0, 1, 1);
			//move position
			pos += fps_grid.Size_local.Y;
		}
		private void GetLine(GameEngine engine, ref float pos, out Label label)
		{
			ControlContainer cont = new ControlContainer(new ContentRectangle(Margin, pos, 100, Line_height, 1));
			main_collection.Transfer(cont);

			label = GetLabel(engine);
			label.horizontal_alignment = HorizontalAlignment.Left;
			cont.TransferContent(label);
			//move position
			pos += cont.Size_local.Y;
		}
		/// <summary>
		/// Creates a label
		/// </summary>
		private static Label GetLabel(GameEngine engine)
		{
			return new Label(engine.Data.Font_default.Get(engine))
			{
				horizontal_alignment = HorizontalAlignment.Center,
				vertical_alignment = VerticalAlignment.Center,
				Text = "0",
			};
		}
		private void GetBack(GameEngine engine, int height)
		{
			// Needs a sprite prototype named sprite_empty among the loaded prototypes;
			// GetPrototype returns null when there is none.
			SimpleSprite sprite = engine.Data.GetPrototype<PrototypeSprite>("sprite_empty").GetSimpleSprite();
			UI.Control.Image image = new UI.Control.Image(new ContentRectangle(0, 0, 700, height, 1), sprite);
			// Multiplying the Color by 0.5 scales all four channels, which gives half-transparent
			// black.
			image.Color = Color.Black * 0.5f;
			main_collection.Transfer(image);
			main_collection.MoveToBottom(image);
		}
	}
}

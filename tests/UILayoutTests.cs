/*
 * Checks the UI layout and drawing code by building control trees inside a 400×300 UIHandler,
 * running an update through Step and comparing the global rectangles, draw offsets, opacities or
 * rendered pixels that result. Step feeds a mouse state and a frame time into InputMouse and then
 * UIHandler.Update, so positions are compared only after at least one Step. Box and Global are
 * shorthands for making a plain collection and for reading its global rectangle. Probe overrides
 * Draw to record what its parent hands it, which lets the culling test see where culled
 * collections, stacks and grids place their children.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.Sprite;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using STVisual.Utility;
using Xunit;

namespace JALVOTRO.Tests
{
	public class UILayoutTests
	{
		/// <summary>
		/// Makes a plain ControlCollection at the given local position and size; UIInteractionTests
		/// imports it as well.
		/// </summary>
		internal static ControlCollection Box(float x, float y, float width, float height) => new(new ContentRectangle(x, y, width, height));

		/// <summary>
		/// Packs the global rectangle as (x, y, width, height) so a whole rectangle can be checked
		/// with one Assert.Equal.
		/// </summary>
		static Vector4 Global(IControl control)
		{
			var r = control.GetRectangleGlobal().global;
			return new Vector4(r.x, r.y, r.width, r.height);
		}

		/// <summary>
		/// Runs one UI update with the mouse resting at a point, as the engine does each frame.
		/// </summary>
		internal static void Step(UIHandler ui, InputMouse mouse, int x = 0, int y = 0, bool left = false, int wheel = 0, float seconds = 0.1f)
		{
			// The wheel value and the left button go into the MonoGame MouseState; every other
			// button stays released.
			mouse.Update(new Microsoft.Xna.Framework.Input.MouseState(x, y, wheel, left ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
			// Elapsed time is the given seconds (0.1 by default) and total time is zero, so each
			// call advances timed behaviour by one fixed step.
			ui.Update(mouse, new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds)));
		}

		[Fact]
		public void GridStackScrollPanelLongTextAndZoomGiveGlobalRectangles()
		{
			TestGame.Run(game =>
			{
				UIHandler ui = new UIHandler(game.GraphicsDevice, game.keys);
				ui.SizeChange(new Point(400, 300));
				InputMouse mouse = new InputMouse();
				// Content of the root starts at (15, 25): its position plus the 5 px padding.
				var root = new ControlCollection(new(10, 20, 300, 200)) { Padding_local = new(5, 5, 5, 5) };
				ui.AddControl(root);

				// Columns of 50 px, auto, weight 1 and weight 3; the one auto row takes the tallest child.
				var grid = new Grid(new ContentRectangle(0, 0, 280, 0), 4, 1);
				// Worked widths: 280 − 50 px − 40 px for the auto column (its widest child) leaves
				// 190, which weights 1 and 3 split into 47.5 and 142.5.
				grid.SetColumn(0, SizeType.Pixels, 50);
				grid.SetColumn(2, SizeType.Weight, 1);
				grid.SetColumn(3, SizeType.Weight, 3);
				root.Transfer(grid);
				var cells = new[] { Box(0, 0, 30, 10), Box(0, 0, 40, 12), Box(0, 0, 20, 10), new(new(0, 0, 20, 10)) { horizontal_alignment = HorizontalAlignment.Right, Margin_local = new(0, 0, 5, 0) } };
				for (int i = 0; i < 4; i++)
					grid.Transfer(cells[i], i, 0);

				var zoomed = new ControlCollection(new(10, 50, 20, 10)) { Zoom_local = 2 };
				var inner = new ControlCollection(new(0, 0, 5, 5)) { Margin_local = new(3, 3, 0, 0) };
				zoomed.Transfer(inner);
				root.Transfer(zoomed);

				var stack = new Stack(new ContentRectangle(200, 50, 60, 0));
				root.Transfer(stack);
				foreach (int h in new[] { 10, 20, 30 })
					stack.Transfer(Box(0, 0, 60, h));

				var panel = new ScrollPanel(new ContentRectangle(0, 100, 100, 80));
				root.Transfer(panel);
				var content = Box(0, 0, 90, 300);
				panel.TransferContent(content);
				var bar = Box(0, 0, 10, 20);
				panel.AddScrollControls(new ScrollControl(ScrollControl.Direction.Vertical, Box(0, 0, 10, 10), Box(0, 0, 10, 10), bar, 5));
				panel.Max_offset = new Vector2(0, 220);

				var text_box = new ControlCollection(new(150, 150, 70, 40)) { Padding_local = new(5, 0, 5, 0) };
				var text = new LongText(BitmapFontTests.MakeFont(game.GraphicsDevice)) { horizontal_alignment = HorizontalAlignment.Stretch, Text = "abc abc abc" };
				text_box.Transfer(text);
				root.Transfer(text_box);

				Step(ui, mouse);
				Assert.Equal(new Vector4(15, 25, 280, 12), Global(grid));
				// Column starts are 15, 15 + 50, 65 + 40 and 105 + 47.5; the last cell is
				// right-aligned in a column ending at 295, so 295 − 5 margin − 20 width gives 270.
				Assert.Equal(new[] { 15f, 65, 105, 270 }, cells.Select(c => Global(c).X));
				// Zoom 2 scales the collection's own position and size too: 15 + 10·2 = 35, 25 +
				// 50·2 = 125, 20×10 becomes 40×20; the inner box's 3 px margin and 5 px size
				// double to 6 and 10.
				Assert.Equal(new Vector4(35, 125, 40, 20), Global(zoomed));
				Assert.Equal(new Vector4(41, 131, 10, 10), Global(inner));
				// The stack's zero height grows to the sum of its rows, 10 + 20 + 30 = 60, and its
				// third row sits at 75 + 10 + 20 = 105.
				Assert.Equal(new Vector4(215, 75, 60, 60), Global(stack));
				Assert.Equal(105, Global(stack[2]).Y);
				Assert.Equal(new Vector4(15, 125, 90, 300), Global(content));
				// The bar's x of 105 equals the panel's left edge 15 plus the content width 90.
				Assert.Equal(105, Global(bar).X);
				// Text stretched inside the 70 px box with 5 px padding on each side is 60 px wide
				// and starts at 165 + 5 = 170.
				Assert.Equal(new Vector4(170, 175, 60, 20), Global(text));

				panel.Offset = new Vector2(0, -50);
				text_box.Size_local = new Vector2(50, 40);
				Step(ui, mouse);
				Assert.Equal(75, Global(content).Y);
				// The bar travels over what remains after the two 10 px buttons and the 20 px bar:
				// 80 − 10 − 10 − 20 = 40 px, so offset 50 of 220 puts it 40·50/220 ≈ 9.1 px below
				// the track start at 135.
				Assert.Equal(125 + 10 + 40 * 50 / 220f, Global(bar).Y, 3);
				// Narrowing the box to 50 leaves the text 40 px wide, and its height grows from
				// the 20 seen above to 30.
				Assert.Equal(30, text.Size.Y);
				panel.Offset = new Vector2(5, -500);
				// The offset is clamped per axis between −Max_offset and zero: x has no room, so 5
				// becomes 0, and −500 stops at −220.
				Assert.Equal(new Vector2(0, -220), panel.Offset);
				// With nothing to scroll, the bar rests at the start of its track.
				panel.Max_offset = Vector2.Zero;
				Step(ui, mouse);
				Assert.Equal(135, Global(bar).Y);
				int unset = 0;
				panel.OnContentUnset += () => unset++;
				panel.RemoveContent();
				// The second call finds no content and raises no further OnContentUnset.
				panel.RemoveContent();
				Assert.Equal(1, unset);

				// A grid child moving itself to the top while the grid updates skips no sibling.
				int[] updates = new int[3];
				for (int i = 0; i < 3; i++)
				{ int k = i; cells[k].OnUpdate += () => { if (updates[k]++ == 0 && k == 0) grid.MoveToTop(cells[0]); }; }
				Step(ui, mouse);
				Assert.Equal(new[] { 2, 1, 1 }, updates);
				// Nor does a collection's child removing itself.
				var list = Box(0, 0, 10, 10);
				root.Transfer(list);
				var kids = new[] { Box(0, 0, 1, 1), Box(0, 0, 1, 1) };
				int later = 0;
				list.Transfer(kids[0]);
				list.Transfer(kids[1]);
				// kids[0] removes itself during its own update, and kids[1] must still be reached
				// in the same pass.
				kids[0].OnUpdate += () => list.Remove(kids[0]);
				kids[1].OnUpdate += () => later++;
				Step(ui, mouse);
				Assert.Equal(1, later);
			});
		}

		/// <summary>
		/// Records the opacity and offset that its parent draws it with.
		/// </summary>
		class Probe : ControlCollection
		{
			public float drawn_opacity = -1;
			public Vector2 drawn_at = new(-1);
			/// <summary>
			/// Width is fixed at 20 px; only the height comes from the caller.
			/// </summary>
			public Probe(float height) : base(new ContentRectangle(0, 0, 20, height)) { }
			public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
			{
				(drawn_opacity, drawn_at) = (opacity, offset);
				base.Draw(layer, opacity, offset);
			}
		}

		[Fact]
		public void CulledCollectionsAndStacksDrawWhatShows()
		{
			TestGame.Run(game =>
			{
				UIHandler ui = new UIHandler(game.GraphicsDevice, game.keys);
				ui.SizeChange(new Point(400, 300));
				var view = Box(0, 100, 400, 300);
				ui.AddControl(view);
				// A half-transparent culled collection passes its opacity on once.
				var faded = new ControlCollection(new(0, 0, 100, 100)) { draw_only_on_parent = true, Opacity = 0.5f };
				var in_faded = new Probe(10);
				faded.Transfer(in_faded);
				// An optimized stack that starts below the view's top draws its rows from the first.
				var rows = new Stack(new ContentRectangle(100, 100, 20, 0)) { draw_only_on_parent = true, Optimized = true };
				var row = new Probe(20);
				rows.Transfer(row);
				rows.Transfer(new Probe(20));
				// An absolutely placed culled stack draws its rows at its own place.
				var placed = new Stack(new ContentRectangle(200, 50, 20, 0) { absolute_position = true }) { draw_only_on_parent = true };
				var in_placed = new Probe(20);
				placed.Transfer(in_placed);
				// A culled grid that starts above the view draws the row that shows.
				var grid = new Grid(new ContentRectangle(300, -150, 20, 0), 1, 2) { draw_only_on_parent = true };
				grid.SetRow(SizeType.Pixels, 200);
				var in_grid = new Probe(20);
				grid.Transfer(in_grid, 0, 1);
				foreach (IControl control in new IControl[] { faded, rows, placed, grid })
					view.Transfer(control);
				Step(ui, new InputMouse());
				ui.Draw();
				// 0.5 rather than 0.25 shows the collection's opacity is applied once and not
				// again on the way to the child.
				Assert.Equal(0.5f, in_faded.drawn_opacity);
				// The row's y is the view's top 100 plus the stack's own 100.
				Assert.Equal(new Vector2(100, 200), row.drawn_at);
				// The absolute position ignores the view's 100 px offset.
				Assert.Equal(new Vector2(200, 50), in_placed.drawn_at);
				// The 200 px first row puts the second row at −150 + 200 = 50, which becomes 150
				// once the view's 100 is added.
				Assert.Equal(new Vector2(300, 150), in_grid.drawn_at);
			});
		}

		[Fact]
		public void SamplerSwitchChangesFilteringMidDraw()
		{
			TestGame.Run(game =>
			{
				GraphicsDevice device = game.GraphicsDevice;
				Texture2D texture = new Texture2D(device, 2, 1);
				texture.SetData(new[] { Color.Black, Color.White });
				var sprite = new SimpleSprite(new TextureData(texture));
				UIHandler ui = new UIHandler(device, game.keys) { use_scissors = true };
				ui.SizeChange(new Point(64, 16));
				ui.AddControl(new UI.Control.Image(new ContentRectangle(0, 0, 32, 16), sprite));
				// Images added before the switch draw with the default filtering, those after it
				// with PointClamp.
				ui.AddControl(new ControlSamplerSwitch(SamplerState.PointClamp));
				ui.AddControl(new UI.Control.Image(new ContentRectangle(32, 0, 32, 16), sprite));
				using RenderTarget2D target = new RenderTarget2D(device, 64, 16);
				device.SetRenderTarget(target);
				device.Clear(Color.Red);
				ui.Draw();
				device.SetRenderTarget(null);
				var pixels = new Color[64 * 16];
				target.GetData(pixels);
				// Linear filtering blends the two texels, point filtering keeps them apart.
				Assert.InRange(pixels[64 * 8 + 15].R, 80, 180);
				Assert.Equal(Color.Black, pixels[64 * 8 + 47]);
				Assert.Equal(Color.White, pixels[64 * 8 + 48]);
			});
		}
	}
}

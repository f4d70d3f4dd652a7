using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using Xunit;
using static JALVOTRO.Tests.UILayoutTests;

namespace JALVOTRO.Tests
{
	public class UIInteractionTests
	{
		// Sets the keys MonoGame reports as down (the list its SDL loop fills) and updates InputKey.
		static void Keys_down(TestGame game, params Keys[] keys)
		{
			var list = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			list.Clear();
			list.AddRange(keys);
			game.keys.Update(true, 1);
		}

		[Fact]
		public void ButtonFocusTabSliderAndWheel()
		{
			TestGame.Run(game =>
			{
				UIHandler ui = new UIHandler(game.GraphicsDevice, game.keys);
				ui.SizeChange(new Point(400, 300));
				InputMouse mouse = new InputMouse();
				var buttons = new[] { 100, 200, 300 }.Select(x => new Button(new ContentRectangle(x, 100, 50, 30), null) { can_focus = true }).ToArray();
				Button a = buttons[0], b = buttons[1];
				a.focus_next = b; b.focus_next = buttons[2]; b.focus_previous = a;
				int presses = 0;
				a.OnButtonPress += () => presses++;
				foreach (var button in buttons)
					ui.AddControl(button);

				Step(ui, mouse);
				Step(ui, mouse, 110, 110);
				Assert.Equal(Button.State.Hover, a.Current_state);
				Step(ui, mouse, 110, 110, true);
				Assert.Equal(Button.State.Pressed, a.Current_state);
				Assert.Same(a, ui.Focused);
				Click(ui, mouse, 112, 110);
				Step(ui, mouse, 112, 110);
				// Released away from the button: no press.
				Step(ui, mouse, 110, 110, true);
				Click(ui, mouse, 10, 10);
				Step(ui, mouse, 10, 10);
				Assert.Equal(1, presses);
				Assert.Equal(Button.State.Enabled, a.Current_state);

				// One Tab press moves focus one step; Shift+Tab moves it back.
				foreach (var keys in new[] { new[] { Keys.Tab }, new[] { Keys.Tab }, new[] { Keys.LeftShift }, new[] { Keys.LeftShift, Keys.Tab }, new Keys[0], new Keys[0] })
				{
					Keys_down(game, keys);
					Step(ui, mouse, 10, 10);
					Assert.Same(keys.Length == 1 ? b : a, ui.Focused);
				}

				// A slider dragged along its track snaps to quarter steps and stops at its maximum.
				Slider slider = new Slider(new ContentRectangle(0, 200, 200, 20), new Vector2(20, 20), null) { Steps = 4 };
				ui.AddControl(slider);
				Step(ui, mouse, 50, 210);
				Step(ui, mouse, 50, 210, true);
				Step(ui, mouse, 110, 250, true);
				Assert.Equal(0.25f, slider.Value);
				Click(ui, mouse, 399, 250);
				Assert.Equal(1f, slider.Value);
				Assert.Equal(190, slider.knob.GetRectangleGlobal().global.x);
				// Steps count from the minimum and stay under the maximum.
				(slider.MinValue, slider.MaxValue) = (0.1f, 0.8f);
				slider.Value = 0.6f;
				Assert.Equal(0.6f, slider.Value, 4);
				slider.Value = 0.8f;
				Assert.Equal(0.8f, slider.Value, 4);

				// The wheel goes to the scroll panel under the mouse; the bar drags it back.
				ScrollPanel panel = new ScrollPanel(new ContentRectangle(300, 150, 100, 100)) { Max_offset = new Vector2(0, 300) };
				panel.TransferContent(new UI.Control.Image(new ContentRectangle(0, 0, 100, 400), null));
				panel.OnMouseWheel += () => panel.Offset += new Vector2(0, panel.Ui.Mouse.Scroll_value / 6f);
				Button bar = new Button(new ContentRectangle(0, 0, 10, 20), null);
				panel.AddScrollControls(new ScrollControl(ScrollControl.Direction.Vertical, Box(0, 0, 10, 10), Box(0, 0, 10, 10), bar, 5));
				ui.AddControl(panel);
				foreach (int wheel in new[] { 0, -240, -240 })
					Step(ui, mouse, 350, 200, wheel: wheel);
				Assert.Equal(new Vector2(0, -40), panel.Offset);
				Step(ui, mouse, 350, 200, wheel: -240 * 20);
				Assert.Equal(new Vector2(0, -300), panel.Offset);
				// 30 px up over a 60 px free track scrolls back half of 300.
				Step(ui, mouse, 395, 230);
				Step(ui, mouse, 395, 230, true);
				Step(ui, mouse, 395, 200, true);
				Assert.Equal(new Vector2(0, -150), panel.Offset);
				Assert.Equal(190, bar.GetRectangleGlobal().global.y);
				Step(ui, mouse, 395, 200);
			});
		}

		static void Click(UIHandler ui, InputMouse mouse, int x, int y)
		{
			Step(ui, mouse, x, y, true);
			Step(ui, mouse, x, y);
			Step(ui, mouse, x, y);
		}

		[Fact]
		public void PopupTooltipAndTags()
		{
			TestGame.Run(game =>
			{
				UIHandler ui = new UIHandler(game.GraphicsDevice, game.keys);
				ui.SizeChange(new Point(400, 300));
				InputMouse mouse = new InputMouse();
				Button button = new Button(new ContentRectangle(100, 100, 50, 30), null);
				var popup = Box(100, 150, 80, 60);
				var tip = Box(0, 0, 40, 10);
				popup.SetTag(7);
				tip.SetTag(7);
				button.OnButtonPress += () => { ui.AddControl(popup); ui.AddNestedControl(popup, button); };
				button.OnMouseStillTime += () => { ui.AddControl(tip); ui.SetTooltip(tip, button); };
				ui.AddControl(button);

				// Resting on the button opens its tooltip, which closes once the mouse leaves.
				Step(ui, mouse, 110, 110);
				for (int i = 0; i < 3; i++)
					Step(ui, mouse, 110, 110);
				Assert.Same(ui, tip.Ui);
				Assert.Same(tip, ui.GetTagged(7));
				Step(ui, mouse, 10, 290);
				Assert.Null(tip.Ui);

				// A click opens the popup, a click inside keeps it, a click outside closes it.
				Click(ui, mouse, 110, 110);
				Assert.True(ui.HasNestedControl(button));
				Assert.Same(popup, ui.GetTagged(7, 0));
				Click(ui, mouse, 120, 170);
				Assert.Same(ui, popup.Ui);
				Click(ui, mouse, 10, 290);
				Assert.Null(popup.Ui);
				Assert.False(ui.HasNestedControl(button));
				Assert.Null(ui.GetTagged(7));

				// A second popup on the button, opened without closing the first, stays open.
				var second = Box(200, 150, 80, 60);
				Click(ui, mouse, 110, 110);
				ui.AddControl(second);
				ui.AddNestedControl(second, button, false, false);
				Click(ui, mouse, 210, 170);
				Assert.Same(ui, second.Ui);
				Assert.True(ui.RemoveNestedControlsByParent(button));
			});
		}

		[Fact]
		public void IdItemsSortInNaturalOrder()
		{
			var items = new[] { "item10b", "item10", "itemb3", "v2.10", "item2", "boxes", "box", "v2.9", "itema3", "item1" }.Select((n, i) => new IdItem(i, n)).ToArray();
			Array.Sort(items, (x, y) => IdItem.Smaller(x, y) ? -1 : IdItem.Smaller(y, x) ? 1 : 0);
			// A name that starts another comes first.
			Assert.Equal(new[] { "box", "boxes", "item1", "item2", "item10", "item10b", "itema3", "itemb3", "v2.9", "v2.10" }, items.Select(i => i.name));
		}
	}
}

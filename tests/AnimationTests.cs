using Microsoft.Xna.Framework;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using Xunit;
using static JALVOTRO.Tests.UILayoutTests;

namespace JALVOTRO.Tests
{
	public class AnimationTests
	{
		// An opacity timeline with one linear key a second.
		static Timeline Fade(params float[] values)
		{
			var timeline = new Timeline { OnInterpolate = (c, a, b, p) => c.Opacity = MathHelper.Lerp((float)a, (float)b, p), GetFirstKey = c => c.Opacity };
			foreach (float value in values)
				timeline.AddKeyframe(new Keyframe(value, Keyframe.Linear), 1);
			return timeline;
		}

		static Animation Make(params Timeline[] timelines)
		{
			var animation = new Animation();
			animation.SetKeyframes(timelines);
			return animation;
		}

		[Fact]
		public void KeyframesRunBlendAndCloseWithAnimation()
		{
			TestGame.Run(game =>
			{
				UIHandler ui = new UIHandler(game.GraphicsDevice, game.keys);
				ui.SizeChange(new Point(400, 300));
				InputMouse mouse = new InputMouse();
				var box = Box(0, 0, 10, 10);
				ui.AddControl(box);
				var move = new Timeline { OnInterpolate = (c, a, b, p) => c.Location_local = Vector2.Lerp((Vector2)a, (Vector2)b, p), GetFirstKey = c => c.Location_local };
				move.AddKeyframe(new Keyframe(new Vector2(100, 0), Keyframe.Linear), 2);
				int ended = 0;
				box.OnAnimationEnd += () => ended++;

				box.SetAnimation(Make(Fade(0.5f, 1f), move));
				float[] opacity = { 0.75f, 0.5f, 0.75f, 1f };
				for (int i = 0; i < 4; i++)
				{
					Assert.Equal(0, ended);
					Step(ui, mouse, seconds: 0.5f);
					Assert.Equal(opacity[i], box.Opacity, 4);
					Assert.Equal(25 * (i + 1), box.Location.X, 4);
				}
				Assert.Equal(1, ended);

				// A second animation carries on from the first one's opacity; the first one's move,
				// which the second lacks, jumps to its end.
				box.Location_local = Vector2.Zero;
				box.SetAnimation(Make(Fade(0.5f, 1f), move));
				Step(ui, mouse, seconds: 0.5f);
				box.SetAnimation(Make(Fade(0f)));
				Assert.Equal(new Vector2(100, 0), box.Location_local);
				Step(ui, mouse, seconds: 0.5f);
				Assert.Equal(0.375f, box.Opacity, 4);
				Step(ui, mouse, seconds: 0.5f);
				Assert.Equal(0f, box.Opacity, 4);

				// Closing with an animation: the control stays, ignores other animations and the
				// mouse, and closes when the animation ends.
				int closed = 0;
				box.OnClose += () => closed++;
				box.SetCloseAnimation(Make(Fade(0.2f)));
				box.CloseWithAnimation(true);
				box.SetAnimation(Make(Fade(0f)));
				Assert.False(box.Mouse_visible);
				Step(ui, mouse, seconds: 0.5f);
				Assert.Equal(0.1f, box.Opacity, 4);
				Assert.Same(ui, box.Ui);
				Step(ui, mouse, seconds: 0.5f);
				Assert.Null(box.Ui);
				Assert.Equal(1, closed);
				Assert.Equal(2, ended);

				// With instant animations, an end handler may start the next animation.
				var next = Box(0, 0, 10, 10);
				ui.AddControl(next);
				ui.instant_animation = true;
				Animation follow = Make(Fade(0.5f));
				int follows = 0;
				next.OnAnimationEnd += () => { if (follows++ == 0) next.SetAnimation(follow); };
				next.SetAnimation(Make(Fade(0f)));
				Step(ui, mouse);
				Assert.Same(follow, next.Current_animation);
			});
		}
	}
}

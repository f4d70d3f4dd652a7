using Microsoft.Xna.Framework;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using System;

namespace JALVOTRO.UI
{
	/// <summary>
	/// The mouse logic used for the UIHandler class
	/// </summary>
	public class Mouse
	{
		/// <summary>
		/// The actual control
		/// </summary>
		private IControl actual_control;
		/// <summary>
		/// The position
		/// </summary>
		private Point position;
		/// <summary>
		/// The still time invoked
		/// </summary>
		private bool still_time_invoked;
		/// <summary>
		/// The control lock
		/// </summary>
		public bool control_lock;
		/// <summary>
		/// The control pressed
		/// </summary>
		private bool control_pressed;
		/// <summary>
		/// Gets the control that is in edition in this moment.
		/// </summary>
		public IControl Control { get; private set; }
		/// <summary>
		/// The state of the cursor
		/// </summary>
		public MouseState State { get; private set; }
		/// <summary>
		/// Gets the mouse button.
		/// </summary>
		public MouseButton Button { get; private set; }
		/// <summary>
		/// Determines if the mouse button is holding
		/// </summary>
		public bool Mouse_button_holding => State == MouseState.Pressed || State == MouseState.Holding || State == MouseState.Released;
		/// <summary>
		/// The scroll wheel
		/// </summary>
		public int Scroll_value { get; private set; }
		/// <summary>
		/// The thumb stick
		/// </summary>
		public float Thumbstic_scroll { get; private set; }
		/// <summary>
		/// Gets the positon of the mouse.
		/// </summary>
		public Point Position { get => position; set { Past_position = position; position = value; } }
		/// <summary>
		/// Gets the past position of the cursor
		/// </summary>
		public Point Past_position { get; private set; }
		/// <summary>
		/// Gets the position where the mouse button was pressed.
		/// </summary>
		public Point Pressed_position { get; private set; }
		/// <summary>
		/// Gets the time that the mouse is still.
		/// </summary>
		public float Still_time { get; private set; }
		/// <summary>
		/// Gets the time, that the mouse button pressed in the screen.
		/// </summary>
		public float Last_pressed_time { get; private set; }

		/// <summary>
		/// When the mouse button is pressed in the scene
		/// </summary>
		public event Action OnMousePress;
		/// <summary>
		/// When the mouse enters in a control collision
		/// </summary>
		public event Action OnEnter;
		/// <summary>
		/// When the mouse exits of a control's CollisionRectangle
		/// </summary>
		public event Action OnExit;
		/// <summary>
		/// The logic for the mouse.
		/// </summary>
		public Mouse()
		{

		}
		/// <summary>
		/// Updates the control that the mouse is.
		/// </summary>
		/// <param name="new_control">The new control.</param>
		/// <param name="force">if set to <c>true</c> [force].</param>
		public void UpdateControl(IControl new_control, bool force = false)
		{
			// Enter and exit fire only when the pointer moves between no control and some control,
			// not between two controls.
			if (new_control == null && actual_control != null)
			{
				OnExit?.Invoke();
			}
			else if (new_control != null && actual_control == null)
			{
				OnEnter?.Invoke();
			}
			actual_control = new_control;
			// The focused control stays while locked or while a button is held, so dragging
			// outside it keeps its events; force overrides this.
			if (force || !(control_lock || Control == new_control || Mouse_button_holding))
			{
				Control?.MouseLeave(this);
				Control = new_control;
				Control?.MouseEnter(this);
			}
		}
		/// <summary>
		/// Updates the mouse state.
		/// </summary>
		/// <param name="mouse">The mouse.</param>
		/// <param name="time">The time.</param>
		/// <param name="ui">The ui.</param>
		/// <param name="active">if set to <c>true</c> [active].</param>
		public void UpdateState(InputMouse mouse, float time, UIHandler ui, bool active)
		{
			Scroll_value = mouse.scroll_wheel;
			// The right thumbstick of gamepad 0 is read every frame, even when active is false.
			Thumbstic_scroll = Microsoft.Xna.Framework.Input.GamePad.GetState(0).ThumbSticks.Right.Y;
			if (active)
			{
				// Past_position is only updated by the Position setter, so a frame with no new
				// position counts as still time.
				if (Past_position == position)
				{
					Still_time += time;
					if (!still_time_invoked && Control != null && Still_time > Control.mouse_still_time)
					{
						still_time_invoked = true;
						Control.OnMouseStillTime.Invoke();
					}
				}
				else
				{
					Still_time = 0;
					still_time_invoked = false;
					Control?.OnMouseMove.Invoke();
				}
			}
			bool press = false;
			Button = MouseButton.None;
			if (active)
			{
				// Only one button is recorded per frame, in the order left, right, middle.
				if (mouse.left == KeyState.Pressed || mouse.left == KeyState.Holding)
				{
					Button |= MouseButton.Left;
					press = true;
				}
				else if (mouse.right == KeyState.Pressed || mouse.right == KeyState.Holding)
				{
					Button |= MouseButton.Right;
					press = true;
				}
				else if (mouse.middle == KeyState.Pressed || mouse.middle == KeyState.Holding)
				{
					Button |= MouseButton.Middle;
					press = true;
				}
			}
			else 
			{
				if (mouse.left == KeyState.Pressed || mouse.right == KeyState.Pressed || mouse.middle == KeyState.Pressed)
				{
					OnMousePress?.Invoke();
				}
			}
			if (press && Control != null)
			{
				// Parents are told of a press only on the first pressed frame, not every frame the
				// button is held.
				if (State == MouseState.Released || State == MouseState.Up)
				{
					IControl parent = Control.Parent;
					while (parent != null)
					{
						parent.OnMouseActionPress.Invoke();
						parent = parent.Parent;
					}
				}
			}
			switch (State)
			{
				case MouseState.Up:
					if (press)
					{
						Pressed_position = position;
						State = MouseState.Pressed;
						ui.MouseChangeFocus();
						OnMousePress?.Invoke();
						if (Control != null && (Control.button & Button) != 0)
						{
							Control.MousePress(this);
							control_pressed = true;
						}
					}
					break;
				case MouseState.Pressed:
					if (press)
					{
						State = MouseState.Holding;
						if (Control != null && (Control.button & Button) != 0)
						{
							Control.MouseHold(this);
						}
					}
					else
					{
						State = MouseState.Released;
						// control_pressed makes sure the release reaches the control that took the
						// press, even if the button mask no longer matches.
						if ((Control != null && (Control.button & Button) != 0) || control_pressed)
						{
							Control?.MouseRelease(this);
							control_pressed = false;
						}
					}
					break;
				case MouseState.Holding:
					if (!press)
					{
						State = MouseState.Released;
						if ((Control != null && (Control.button & Button) != 0) || control_pressed)
						{
							// Controls that need a hit to release only get MouseRelease while the
							// pointer is still over them.
							if (Control != null && (actual_control == Control || !Control.require_collision_for_mouse_release))
							{
								Control.MouseRelease(this);
							}
							control_pressed = false;
						}
					}
					else
					{
						if (Control != null && (Control.button & Button) != 0)
						{
							Control.MouseHold(this);
						}
					}
					break;
				case MouseState.Released:
					if (press)
					{
						Pressed_position = position;
						State = MouseState.Pressed;
						if (Control != null && (Control.button & Button) != 0)
						{
							Control.MousePress(this);
							control_pressed = true;
						}
					}
					else
					{
						State = MouseState.Up;
						// Returning to Up calls MouseEnter again to bring back the hover state
						// after the release.
						Control?.MouseEnter(this);
					}
					break;
			}
			if ((Scroll_value != 0 || Thumbstic_scroll != 0) && active)
			{
				Control?.MouseWheel(this);
			}
			if (press)
			{
				Last_pressed_time = 0;
			}
			else
			{
				Last_pressed_time += time;
			}
		}
	}
}

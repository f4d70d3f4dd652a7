using JALVOTRO.UI.Control;
using STVisual.Utility;

namespace JALVOTRO.UI
{
	/// <summary>
	/// A nested control with a parent to check if the mouse is in the control
	/// </summary>
	internal class NestedControl
	{
		/// <summary>
		/// Gets the previous parent of the control in the tree.
		/// </summary>
		public IControl Main_parent { get; private set; }
		/// <summary>
		/// Gets the control.
		/// </summary>
		public IControl Control { get; private set; }
		/// <summary>
		/// Gets the parent of this struct in the tree.
		/// </summary>
		public NestedControl Parent { get; private set; }
		/// <summary>
		/// Determines if the mouse intersects.
		/// </summary>
		private bool mouse_intersects;
		/// <summary>
		/// Determines if it is to check if the mouse is inside the control
		/// </summary>
		public bool check_for_mouse_over;
		/// <summary>
		/// The mouse over limit
		/// </summary>
		public IControl mouse_over_limit;
		/// <summary>
		/// Determines if this has a child
		/// </summary>
		public bool has_child;
		/// <summary>
		/// Determines if its a tooltip element
		/// </summary>
		public bool tooltip;
		/// <summary>
		/// Initalizes a nested control
		/// </summary>
		/// <param name="main_parent">The main parent control to get</param>
		/// <param name="control">The control to check</param>
		/// <param name="parent">The parent to check if its intersecting the mouse position</param>
		public NestedControl(IControl main_parent, IControl control, NestedControl parent = null, bool check_for_mouse_over = false)
		{
			Main_parent = main_parent;
			Control = control;
			if (parent != null)
			{
				Parent = parent;
				Parent.has_child = true;
			}
			this.mouse_intersects = true;
			this.check_for_mouse_over = check_for_mouse_over;
		}
		/// <summary>
		/// Check if its valid for the mouse check
		/// </summary>
		/// <param name="ui">The ui to check.</param>
		/// <returns></returns>
		public bool Valid(UIHandler ui)
		{
			// A node is valid only if every ancestor is valid too, so closing a parent makes all
			// its children invalid.
			if((Parent != null && !Parent.Valid(ui)) || !mouse_intersects)
			{
				return false;
			}
			// Only leaf nodes check for the pointer; a node with children stays open while any
			// child does.
			if(!has_child && check_for_mouse_over && !Intersects(ui))
			{
				return false;
			}
			return Control != null && Main_parent != null && Control.Ui == ui && Main_parent.Ui == ui && !Control.closing && !Main_parent.closing;
		}
		/// <summary>
		/// Get if it intersects
		/// </summary>
		/// <param name="mouse">The mouse.</param>
		public void GetIfIntersects(Mouse mouse)
		{
			// Tooltips never take the pointer, so the pointer passes through to what lies under
			// them.
			if(tooltip)
			{
				mouse_intersects = false;
				return;
			}
			mouse_intersects = Intersects(mouse.Position.X, mouse.Position.Y);
		}
		/// <summary>
		/// Check if its intersecting
		/// </summary>
		/// <param name="x">The position x to check.</param>
		/// <param name="y">The position y to check.</param>
		/// <returns></returns>
		private bool Intersects(int x, int y)
		{
			// A child counts as hit whenever its parent is hit; this depends on parents being
			// checked before their children.
			if(Parent != null && Parent.mouse_intersects)
			{
				return true;
			}
			// Only the root checks its main parent's rectangle, as the outer bound of the whole
			// tree.
			if(Parent == null && Main_parent != null)
			{
				ContentRectangle rectangle = Main_parent.GetRectangleGlobal();
				if (rectangle.CollisionRectangle.Intersects(x, y))
				{
					return MarkIntersects();
				}
			}
			if (Control != null)
			{
				if (Control.GetRectangleGlobal().CollisionRectangle.Intersects(x, y))
				{
					return MarkIntersects();
				}
			}
			return false;
		}
		/// <summary>
		/// Marks this as intersect and the parents too.
		/// </summary>
		/// <returns></returns>
		private bool MarkIntersects()
		{
			if(Parent != null)
			{
				// A hit on a node marks every ancestor as hit as well, up to the root.
				Parent.mouse_intersects = true;
				Parent.MarkIntersects();
			}
			return true;
		}
		/// <summary>
		/// Closes this with the animation.
		/// </summary>
		/// <param name="ui">The ui to check.</param>
		public void Close(UIHandler ui)
		{
			if (Control != null && Control.Ui == ui)
			{
				Control.CloseWithAnimation(true);
			}
			if(Parent != null)
			{
				// Clearing has_child lets the parent run its own pointer check again on the next
				// Valid call.
				Parent.has_child = false;
			}
			Control = null;
		}
		/// <summary>
		/// Checks if the mouse is inside this control or its limits.
		/// </summary>
		/// <param name="ui">The ui.</param>
		/// <returns></returns>
		private bool Intersects(UIHandler ui)
		{
			if(Control == null)
			{
				return false;
			}
			ContentRectangle rect = Control.GetRectangleGlobal();
			if (rect.CollisionRectangle.Intersects(ui.Mouse.Position.X, ui.Mouse.Position.Y))
			{
				return true;
			}
			// A limit control replaces the walk up the parents; a limit that is closing or
			// detached counts as a miss.
			if (mouse_over_limit != null)
			{
				if (mouse_over_limit.closing || mouse_over_limit.Ui == null)
				{
					return false;
				}
				ContentRectangle rectangle = mouse_over_limit.GetRectangleGlobal();
				return rectangle.CollisionRectangle.Intersects(ui.Mouse.Position.X, ui.Mouse.Position.Y);
			}
			else if (Parent != null)
			{
				return Parent.Intersects(ui);
			}
			else if (Main_parent != null && !Main_parent.closing && Main_parent.Ui == ui)
			{
				ContentRectangle rectangle = Main_parent.GetRectangleGlobal();
				return rectangle.CollisionRectangle.Intersects(ui.Mouse.Position.X, ui.Mouse.Position.Y);
			}
			return false;
		}
	}
}

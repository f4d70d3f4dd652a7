/*
 * Keeps an ordered list of child controls and passes update, sizing, drawing, hit testing, UI
 * attach and detach, dirty marking and closing on to them. ControlCollection is the control
 * itself, and ControlCollectionHandler holds the storage: a growable array plus a count. The list
 * order is the drawing order, so index 0 draws first and the last item draws on top, which is why
 * hit testing walks backwards. A cursor kept in the handler tracks the child being updated, and
 * every removal or move adjusts it, so a child can leave or reorder the list during its own
 * Update.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using STVisual.Utility;
using System;

namespace JALVOTRO.UI.Control
{
    public class ControlCollection : IControl
    {
        protected ControlCollectionHandler items;
        /// <summary>
        /// The update cursor lives in the handler because Remove and the Move methods there change
        /// it while Update below is iterating.
        /// </summary>
        private short c
        {
            get
            {
                return items.c;
            }
            set
            {
                items.c = value;
            }
        }
        protected IControl Last => items.Last;

        public int Count => items.Count;
        public IControl this[int i] => items[i];
        /// <summary>
        /// This is the whole backing array, so its length can exceed Count, and the slots past
        /// Count are not live children.
        /// </summary>
        public IControl[] Items => items.Items;
        internal bool update_children_size = true;
        /// <summary>
        /// When false, this control leaves its children out of Update, Close, AttachUI, DetatchUI,
        /// MakeDirtyDraw and EndDraw. Drawing, hit testing and sizing still reach them.
        /// </summary>
        public bool update_children = true;
        /// <summary>
        /// Makes Draw skip children whose draw rectangle does not meet the parent's rectangle.
        /// </summary>
        public bool draw_only_on_parent;
        /// <summary>
        /// When true, which the constructor sets, a point that hits no child falls through this
        /// control instead of GetCollision returning it.
        /// </summary>
        public bool mouse_pass;
        /// <summary>
        /// Lets GetCollision search the children even when the point lies outside this control's
        /// own bounds.
        /// </summary>
        public bool always_collide;

        public ControlCollection(ContentRectangle rectangle) : base(rectangle)
        {
            items = new ControlCollectionHandler(this);
            mouse_pass = true;
        }
        /// <summary>
        /// The handler detaches the item from any old parent and appends it on top, and OnItemAdd
        /// is raised afterwards.
        /// </summary>
        public virtual void Transfer(IControl item)
        {
            items.Transfer(item);
            OnItemAdd?.Invoke();
        }
        /// <summary>
        /// OnItemRemove is raised only when the item really was a child, and the handler has closed
        /// it by then.
        /// </summary>
        public virtual bool Remove(IControl item)
        {
            bool removed = items.Remove(item);
            if (removed)
                OnItemRemove?.Invoke();
            return removed;
        }
        public virtual void MoveAbove(IControl a, IControl b)
        {
            items.MoveAbove(a, b);
        }
        public virtual void MoveToTop(IControl item)
        {
            items.MoveToTop(item);
        }
        public virtual void MoveToBottom(IControl item)
        {
            items.MoveToBottom(item);
        }
        /// <summary>
        /// Returns the item's index, or -1 when it is not a child.
        /// </summary>
        public virtual int Find(IControl item) => items.Find(item);
        /// <summary>
        /// Closes and drops every child without raising OnItemRemove.
        /// </summary>
        public virtual void Clear()
        {
            items.Clear();
        }
        /// <summary>
        /// Runs from the last index down, so a child that leaves the list during its call does not
        /// shift a child still to be visited.
        /// </summary>
        public void ClearWithAnimation()
        {
            for (int i = Count - 1; i >= 0; i--)
                items[i].CloseWithAnimation(true);
        }
        /// <summary>
        /// Children get false so they only animate out; the caller's flag applies to this control
        /// alone.
        /// </summary>
        public override void CloseWithAnimation(bool close_if_no_animation)
        {
            base.CloseWithAnimation(close_if_no_animation);
            for (int i = Count - 1; i >= 0; i--)
                items[i].CloseWithAnimation(false);
        }
        /// <summary>
        /// Children are closed first with keep_parent true, and then this control. With
        /// update_children false the children are left untouched.
        /// </summary>
        public override void Close(bool keep_parent = false)
        {
            if (update_children)
                for (int i = Count - 1; i >= 0; i--) items[i].Close(true);
            base.Close(keep_parent);
        }
        public ControlEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
        /// <summary>
        /// Children update in index order through the shared cursor c. If the child at index 2
        /// removes itself, Remove lowers c to 1 and the c++ here brings it back to 2, which now
        /// holds the next child, so no child is skipped.
        /// </summary>
        internal override void Update()
        {
            base.Update();
            if (update_children)
            {
                c = 0;
                while (c < Count)
                {
                    items[c]?.Update();
                    c++;
                }
            }
        }
        protected override void DoUpdateSize(ContentRectangle? reference = null)
        {
            base.DoUpdateSize(reference);
            if (update_children_size)
                for (int i = 0; i < Count; i++)
                    items[i]?.UpdateSize();
        }
        /// <summary>
        /// An absolute control replaces the offset with its global location. A relative one adds
        /// its location only after base.Draw, so children receive the origin of this control.
        /// Children draw in index order, later ones covering earlier ones, at this control's
        /// opacity times the inherited one.
        /// </summary>
        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            if (rectangle.absolute_position)
                offset = rectangle.global.Location;
            base.Draw(layer, opacity, offset);

            if (!rectangle.absolute_position)
                offset += rectangle.global.Location;

            if (draw_only_on_parent)
            {
                // Children whose draw rectangle misses the parent's rectangle are skipped. The
                // cull rectangle is measured in the parent's space, so this control's own location
                // and the parent's are taken back off the offset.
                DrawCulled(layer, opacity, offset,
                    Parent.GetRectangle().GetDrawRectangle(offset - rectangle.global.Location - Parent.GetRectangle().global.Location));
            }
            else
            {
                for (int i = 0; i < Count; i++)
                    items[i]?.Draw(layer, this.opacity * opacity, offset);
            }
        }
        /// <summary>
        /// Draws, in index order, only the children whose draw rectangle at this offset intersects
        /// cull.
        /// </summary>
        void DrawCulled(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset, VectorRectangle cull)
        {
            for (int i = 0; i < Count; i++)
                if (items[i].GetRectangle().GetDrawRectangle(offset).Intersects(cull))
                    items[i]?.Draw(layer, this.opacity * opacity, offset);
        }
        internal override void AttachUI(UIHandler ui)
        {
            base.AttachUI(ui);
            if (update_children)
                for (int i = 0; i < Count; i++)
                    items[i].AttachUI(ui);
        }
        internal override void DetatchUI()
        {
            base.DetatchUI();
            if (update_children)
                for (int i = 0; i < Count; i++)
                    items[i].DetatchUI();
        }
        internal override void RemoveItem(IControl control)
        {
            Remove(control);
        }
        /// <summary>
        /// The point is made local to this control, with the global point standing in for an
        /// absolute control, and then the children are tried from the last index down so the
        /// topmost one wins. If no child is hit, this control is returned only when mouse_pass is
        /// false; otherwise null lets the search go on below it.
        /// </summary>
        internal override IControl? GetCollision(Vector2 location, Vector2 global)
        {
            if (always_collide || base.GetCollision(location, global) != null)
            {
                if (rectangle.absolute_position)
                    location = global;
                location -= rectangle.global.Location;
                for (int i = Count - 1; i >= 0; i--)
                    if (items[i] is IControl ctrl)
                    {
                        IControl? hit = ctrl.GetCollision(location, global);
                        if (hit != null)
                            return hit;
                    }
                if (!mouse_pass)
                    return this;
            }
            return null;
        }
        public override void MakeDirtyDraw()
        {
            base.MakeDirtyDraw();
            if (update_children)
                for (int i = 0; i < Count; i++)
                    items[i]?.MakeDirtyDraw();
        }
        internal override void EndDraw()
        {
            base.EndDraw();
            if (update_children)
                for (int i = 0; i < Count; i++)
                    items[i]?.EndDraw();
        }
        /// <summary>
        /// Raised after Transfer and after a successful Remove; Clear raises neither event.
        /// </summary>
        public event Action OnItemAdd;
        public event Action OnItemRemove;
    }

    /// <summary>
    /// A growable array plus a count for one parent's children, with the update cursor c kept in
    /// step by every removal and move.
    /// </summary>
    public class ControlCollectionHandler
    {
        /// <summary>
        /// Index of the child being updated by the owner's Update. Removing the item at 0 takes it
        /// to -1, and the owner's c++ brings it back to 0.
        /// </summary>
        internal short c = 0;
        protected Control.IControl Parent { get; private set; }
        internal Control.IControl[] Items { get; private set; }
        /// <summary>
        /// Valid only when Count is above zero.
        /// </summary>
        internal Control.IControl Last => Items[Count - 1];
        public int Count { get; private set; }
        public Control.IControl this[int i] => Items[i];
        public ControlCollectionHandler(Control.IControl parent)
        {
            Items = new Control.IControl[8];
            Parent = parent;
        }
        /// <summary>
        /// The item is first taken from any current parent through that parent's RemoveItem. The
        /// array doubles when full (8 to 16, 16 to 32). The item is then attached to the parent's
        /// UI, given this parent, flagged for re-sizing and appended on top.
        /// </summary>
        public virtual void Transfer(Control.IControl item)
        {
            if (item.Parent != null)
                item.Parent.RemoveItem(item);

            if (Items.Length == Count)
            {
                Control.IControl[] arr = new Control.IControl[Items.Length * 2];
                Items.CopyTo(arr, 0);
                Items = arr;
            }
            item.AttachUI(Parent.Ui);
            item.Parent = Parent;
            item.dirty_size = true;
            Items[Count++] = item;
        }
        /// <summary>
        /// Matches by reference and stops at the first match. After the loop the item is unparented
        /// and closed. An item that is not a child is left alone, and false is returned.
        /// </summary>
        public virtual bool Remove(Control.IControl item)
        {
            bool removed = false;
            for (int i = 0; i < Count; i++)
            {
                if (Items[i] == item)
                {
                    removed = true;
                    // Items after the removed one shift down by one. Example: removing index 1 of
                    // [A,B,C] leaves [A,C], and the cursor moves back if it was at or past index 1.
                    Items[i] = null;
                    for (int j = i; j < Count - 1; j++)
                        Items[j] = Items[j + 1];
                    Count--;
                    if (i <= c)
                        c--;

                    break;
                }
            }
            if (removed)
            {
                item.Parent = null;
                item.Close();
            }
            return removed;
        }
        /// <summary>
        /// Lifts a into b's slot when a sits below b, and the items between move down one. Example:
        /// for [A,B,C,D] with a=A and b=C, a_id is 0 and b_id is 2, giving [B,C,A,D]. When a is
        /// already at or above b, nothing changes.
        /// </summary>
        public virtual void MoveAbove(Control.IControl a, Control.IControl b)
        {
            int a_id = Find(a);
            int b_id = Find(b);
            if (a_id >= b_id)
                return;
            for (int i = a_id; i < b_id; i++)
                Items[i] = Items[i + 1];
            Items[b_id] = a;
            if (c >= a_id && c <= b_id)
                c--;
        }
        /// <summary>
        /// Moves the item to the last slot so it draws on top, and an item not in the list is
        /// ignored. Example: [A,B,C] with B gives [A,C,B]. If B was being updated at cursor 1, the
        /// cursor drops to 0 so the next c++ lands on C.
        /// </summary>
        public virtual void MoveToTop(Control.IControl item)
        {
            int id = -1;
            for (int i = 0; i < Count; i++)
            {
                if (Items[i] == item)
                {
                    id = i;
                    break;
                }
            }
            if (id == -1)
                return;
            for (int a = id; a < Count - 1; a++)
                Items[a] = Items[a + 1];
            Items[Count - 1] = item;
            if (c >= id)
                c--;
        }
        /// <summary>
        /// Moves the item to slot 0 so it draws first. Example: [A,B,C] with C gives [C,A,B], and a
        /// cursor at 0 rises to 1 so it still points at A.
        /// </summary>
        public virtual void MoveToBottom(Control.IControl item)
        {
            int id = -1;
            for (int i = 0; i < Count; i++)
            {
                if (Items[i] == item)
                {
                    id = i;
                    break;
                }
            }
            if (id == -1)
                return;

            for (int a = id; a > 0; a--)
                Items[a] = Items[a - 1];
            Items[0] = item;
            if (c < id)
                c++;
        }
        /// <summary>
        /// Unparents, closes and nulls each live slot, then resets Count; the array keeps its size.
        /// </summary>
        public virtual void Clear()
        {
            for (int i = 0; i < Count; i++)
            {
                Items[i].Parent = null;
                Items[i].Close();
                Items[i] = null;
            }
            Count = 0;
        }
        public virtual int Find(Control.IControl item)
        {
            for (int i = 0; i < Count; i++)
            {
                if (Items[i] == item)
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// The count is fixed when the enumerator is made, and the enumerator keeps whichever array
        /// is current at that moment.
        /// </summary>
        public ControlEnumerator GetEnumerator()
        {
            return new ControlEnumerator(Items, Count);
        }
    }
}

/*
 * Lays child controls out in a table of columns and rows, each sized in pixels, from its
 * children's measured size (Auto), or by weight from the space left over. Insert records each
 * child with its cell and span. DoUpdateSize measures the Auto parts, computes every column width
 * and row height, stores each child's cell origin and sizes the child to its cell. Drawing and hit
 * testing then offset each child by that origin, and later children draw on top. As in the control
 * collection, a cursor c tracks the child being updated, and each insert, removal and move adjusts
 * it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using STVisual.Utility;
using System;

namespace JALVOTRO.UI.Control
{
    public class Grid : IControl
    {
        /// <summary>
        /// Cell records in drawing order; the array starts at 4 and doubles when full.
        /// </summary>
        GridControl[] items;
        /// <summary>
        /// Capacity can exceed Columns_count, and only the first Columns_count parts take part in
        /// layout; rows follow the same rule.
        /// </summary>
        GridPart[] columns;
        GridPart[] rows;
        /// <summary>
        /// Index of the child being updated, shifted by Insert, Remove and the Move methods so that
        /// Update keeps its place.
        /// </summary>
        short c;
        private IControl Last => items[Items_count - 1].control;
        public int Items_count { get; private set; }
        public int Columns_count { get; private set; }
        public int Rows_count { get; private set; }
        public IControl this[int i] => items[i].control;

        public bool mouse_pass;
        public bool draw_only_on_parent;

        /// <summary>
        /// The given counts become both the capacity and the number of parts, all set to type with
        /// value 1.
        /// </summary>
        public Grid(ContentRectangle rectangle, int columns = 1, int rows = 1, SizeType type = SizeType.Auto) : base(rectangle)
        {
            items = new GridControl[4];
            Items_count = 0;
            mouse_pass = true;
            this.columns = new GridPart[columns];
            this.rows = new GridPart[rows];
            Columns_count = columns;
            Rows_count = rows;
            SetSizeType(type);
        }
        /// <summary>
        /// Only Pixels parts count, unscaled by zoom. Example: columns Pixels 40, Pixels 60 and
        /// Weight 1 give a width of 100.
        /// </summary>
        public void CalculateSizeFromParts()
        {
            float x = 0, y = 0;
            for (int i = 0; i < Columns_count; i++)
                if (columns[i].size_type == SizeType.Pixels)
                    x += columns[i].val;
            for (int i = 0; i < Rows_count; i++)
                if (rows[i].size_type == SizeType.Pixels)
                    y += rows[i].val;

            Size_local = new Vector2(x, y);
        }
        public void SetSizeType(SizeType type)
        {
            SetColumn(type, 1.0f);
            SetRow(type, 1.0f);
        }
        #region Columns

        public void SetColumn(int id, SizeType size_type, float value = 1.0f)
        {
            columns[id].size_type = size_type;
            columns[id].val = value;
            dirty_size = true;
        }
        /// <summary>
        /// Sets every slot in the array, including those beyond Columns_count.
        /// </summary>
        public void SetColumn(SizeType size_type, float value = 1.0f)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i].size_type = size_type;
                columns[i].val = value;
            }
            dirty_size = true;
        }
        /// <summary>
        /// Skips the call when nothing would change, so the grid is not flagged for re-layout.
        /// </summary>
        public void TrySetColumn(int id, SizeType size_type, float value = 1.0f)
        {
            if (columns[id].size_type == size_type && columns[id].val == value)
                return;

            SetColumn(id, size_type, value);
        }
        public void AddColumn(SizeType size_type, int value = 1)
        {
            if (Columns_count == columns.Length)
            {
                GridPart[] arr = new GridPart[columns.Length * 2];
                columns.CopyTo(arr, 0);
                columns = arr;
            }

            columns[Columns_count++] = new GridPart(size_type, value);
            dirty_size = true;
        }
        /// <summary>
        /// Leaves a single Weight column of 1. The other slots keep their old values but fall
        /// outside Columns_count until AddColumn overwrites them.
        /// </summary>
        public void ClearColumns()
        {
            columns[0].size_type = SizeType.Weight;
            columns[0].val = 1.0f;
            Columns_count = 1;
            dirty_size = true;
        }
        /// <summary>
        /// Returns the raw value whatever the part's type.
        /// </summary>
        public float GetColumnWeight(int id)
        {
            return columns[id].val;
        }
        #endregion
        #region Rows

        public void SetRow(int id, SizeType size_type, float value = 1.0f)
        {
            rows[id].size_type = size_type;
            rows[id].val = value;
            dirty_size = true;
        }
        public void SetRow(SizeType size_type, float value = 1.0f)
        {
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i].size_type = size_type;
                rows[i].val = value;
            }
            dirty_size = true;
        }
        public void TrySetRow(int id, SizeType size_type, float value = 1.0f)
        {
            if (rows[id].size_type == size_type && rows[id].val == value)
                return;
            SetRow(id, size_type, value);
        }
        public void AddRow(SizeType size_type, int value = 1)
        {
            if (Rows_count == rows.Length)
            {
                GridPart[] arr = new GridPart[rows.Length * 2];
                rows.CopyTo(arr, 0);
                rows = arr;
            }

            rows[Rows_count++] = new GridPart(size_type, value);
            dirty_size = true;
        }
        public void ClearRows()
        {
            rows[0].size_type = SizeType.Weight;
            rows[0].val = 1.0f;
            Rows_count = 1;
            dirty_size = true;
        }
        public float GetRowWeight(int id)
        {
            return rows[id].val;
        }
        #endregion

        public void Transfer(IControl item, int column, int row, int column_span = 1, int row_span = 1)
        {
            Insert(item, Items_count, column, row, column_span, row_span);
        }
        /// <summary>
        /// A position beyond Items_count is ignored. The child is taken from its old parent, and
        /// can_update_size is switched off so that only this grid's DoUpdateSize sizes it. Items at
        /// and after position move up one, and a cursor past position moves with them.
        /// </summary>
        public void Insert(IControl item, int position, int column, int row, int column_span = 1, int row_span = 1)
        {
            if (position > Items_count)
                return;

            if (item.Parent != null)
                item.Parent.RemoveItem(item);

            if (items.Length == Items_count)
            {
                GridControl[] arr = new GridControl[items.Length * 2];
                items.CopyTo(arr, 0);
                items = arr;
            }

            item.AttachUI(Ui);
            item.Parent = this;
            item.can_update_size = false;
            Items_count++;
            for (int i = Items_count - 1; i > position; i--)
                items[i] = items[i - 1];
            items[position] = new GridControl(item, column, row, column_span, row_span);
            if (position < c)
                c++;
            dirty_size = true;

            OnItemAdd?.Invoke();
        }
        /// <summary>
        /// Lowers the cursor when it was at or past the removed slot, as the collection handler
        /// does. The child is then unparented, closed, and OnItemRemove is raised.
        /// </summary>
        public bool Remove(IControl item)
        {
            bool removed = false;
            for (int i = 0; i < Items_count; i++)
            {
                if (items[i].control == item)
                {
                    removed = true;
                    items[i] = null;
                    for (int j = i; j < Items_count - 1; j++)
                        items[j] = items[j + 1];
                    Items_count--;
                    if (i <= c)
                        c--;
                    break;
                }
            }
            if (removed)
            {
                item.Parent = null;
                item.Close();
                OnItemRemove?.Invoke();
            }
            return removed;
        }
        /// <summary>
        /// Unparents, closes and drops every child without raising OnItemRemove; columns and rows
        /// stay as they are.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < Items_count; i++)
            {
                items[i].control.Parent = null;
                items[i].control.Close();
                items[i] = null;
            }
            Items_count = 0;
        }
        /// <summary>
        /// Runs from the last child down, so one that leaves the grid during its call does not
        /// shift one still to be visited.
        /// </summary>
        public void ClearWithAnimation()
        {
            for (int i = Items_count - 1; i >= 0; i--)
                items[i].control.CloseWithAnimation(true);
        }
        public override void CloseWithAnimation(bool close_if_no_animation)
        {
            base.CloseWithAnimation(close_if_no_animation);
            for (int i = Items_count - 1; i >= 0; i--)
                items[i].control.CloseWithAnimation(false);
        }
        /// <summary>
        /// Children are closed with keep_parent true before the grid itself.
        /// </summary>
        public override void Close(bool keep_parent = false)
        {
            for (int i = Items_count - 1; i >= 0; i--)
                items[i].control.Close(true);
            base.Close(keep_parent);
        }
        public virtual void MoveToTop(IControl item)
        {
            int id = -1;
            for (int i = 0; i < Items_count; i++)
                if (items[i].control == item)
                {
                    id = i;
                    break;
                }
            if (id == -1)
                return;
            GridControl t = items[id];
            for (int a = id; a < Items_count - 1; a++)
                items[a] = items[a + 1];
            items[Items_count - 1] = t;
            // Shifts the cursor back when it was at or after the moved item; items after id move
            // down one slot.
            if (c >= id)
                c--;
        }
        public virtual void MoveToBottom(IControl item)
        {
            int id = -1;
            for (int i = 0; i < Items_count; i++)
                if (items[i].control == item)
                {
                    id = i;
                    break;
                }
            if (id == -1)
                return;
            GridControl t = items[id];
            for (int a = id; a > 0; a--)
                items[a] = items[a - 1];
            items[0] = t;
            // Shifts the cursor when it was before the moved item; items before id move up one
            // slot.
            if (c < id)
                c++;
        }
        /// <summary>
        /// If a child removes itself, Remove lowers c, and the next c++ lands on the child that
        /// slid into its slot.
        /// </summary>
        internal override void Update()
        {
            base.Update();
            c = 0;
            while (c < Items_count)
            {
                items[c].control.Update();
                c++;
            }
        }
        /// <summary>
        /// Auto parts are measured and weights summed before sizes are computed against the grid's
        /// global width and height. For each child, the grid's local rectangle serves as scratch:
        /// it is set to the cell's size and applied with OverrideSize, and the child is sized with
        /// can_update_size briefly on. The saved rectangle is put back after the loop. The cell
        /// origin sums the columns to its left, so with widths 50 and 80, column 2 starts at X 130.
        /// </summary>
        protected override void DoUpdateSize(ContentRectangle? reference = null)
        {
            base.DoUpdateSize(reference);

            GetAutoSizes(out float[] max_columns, out float[] max_rows);
            GetWeights(out float weight_columns, out float weight_rows);

            float[] all_columns = GetSizes(max_columns, weight_columns, columns, Columns_count, rectangle.global.width, rectangle.global.zoom);
            float[] all_rows = GetSizes(max_rows, weight_rows, rows, Rows_count, rectangle.global.height, rectangle.global.zoom);

            ContentRectangle saved_rectangle = rectangle;
            for (int i = 0; i < Items_count; i++)
            {
                rectangle.local.x = 0;
                rectangle.local.y = 0;
                rectangle.local.width = 0;
                rectangle.local.height = 0;

                items[i].location = Vector2.Zero;
                for (int j = 0; j < items[i].column; j++)
                    items[i].location.X += all_columns[j];
                for (int j = 0; j < items[i].row; j++)
                    items[i].location.Y += all_rows[j];

                for (int j = 0; j < items[i].column_span; j++)
                    rectangle.local.width += all_columns[items[i].column + j];
                for (int j = 0; j < items[i].row_span; j++)
                    rectangle.local.height += all_rows[items[i].row + j];

                rectangle.OverrideSize(saved_rectangle, rectangle.local.x, rectangle.local.y, rectangle.local.width, rectangle.local.height);
                items[i].control.can_update_size = true;
                items[i].control.UpdateSize();
                items[i].control.can_update_size = false;
            }
            rectangle = saved_rectangle;
            // A single non-weighted row sets the grid's height: Pixels scaled by zoom, or the Auto
            // measurement. A single column sets the width the same way below.
            if (Rows_count == 1 && rows[0].size_type != SizeType.Weight)
            {
                if (rows[0].size_type == SizeType.Pixels)
                    rectangle.OverrideHeight(rows[0].val * rectangle.global.zoom);
                else
                    rectangle.OverrideHeight(all_rows[0]);
            }
            if (Columns_count == 1 && columns[0].size_type != SizeType.Weight)
            {
                if (columns[0].size_type == SizeType.Pixels)
                    rectangle.OverrideWidth(columns[0].val * rectangle.global.zoom);
                else
                    rectangle.OverrideWidth(all_columns[0]);
            }
        }
        /// <summary>
        /// For a child of this grid, returns its cell origin negated; any other control gets the
        /// base result.
        /// </summary>
        protected override Vector2 GetPositionOffset(IControl item)
        {
            for (int i = 0; i < Items_count; i++)
            {
                if (items[i].control == item)
                    return -items[i].location;
            }
            return base.GetPositionOffset(item);
        }
        /// <summary>
        /// Pixels parts come first, scaled by zoom, then Auto parts at their measured maximum, and
        /// both are taken from size_to_use. A positive remainder is shared among Weight parts in
        /// proportion to their value. Example: width 300 at zoom 1 with Pixels 100, Weight 1 and
        /// Weight 2 leaves 200, so the weights get 66.67 and 133.33. With no space left, Weight
        /// parts stay 0.
        /// </summary>
        private static float[] GetSizes(float[] maxes, float total_weights, GridPart[] parts, int parts_count, float size_to_use, float zoom)
        {
            float[] result = new float[parts_count];
            float space_left = size_to_use;
            //Static
            for (int i = 0; i < parts_count; i++)
                if (parts[i].size_type == SizeType.Pixels)
                {
                    result[i] = parts[i].val * zoom;
                    space_left -= result[i];
                }

            //Automatic
            for (int i = 0; i < parts_count; i++)
                if (parts[i].size_type == SizeType.Auto)
                {
                    result[i] = maxes[i];
                    space_left -= result[i];
                }

            //Weighted
            if (space_left > 0)
            {
                float weighted_space = space_left;
                for (int i = 0; i < parts_count; i++)
                {
                    if (parts[i].size_type == SizeType.Weight)
                    {
                        result[i] = (weighted_space / total_weights) * parts[i].val;
                        space_left -= result[i];
                    }
                }
            }

            // Example: width 300 with only Pixels 100 and a last Auto part of 50 leaves 150, so
            // the Auto part grows to 200.
            if (space_left > 0)
                result[parts_count - 1] += space_left;
            return result;
        }
        /// <summary>
        /// Each child is measured with its alignment forced to Left and Top. Its alignment is
        /// restored afterwards and its dirty flag cleared. A child's size is split evenly over the
        /// parts it spans, and each part keeps its largest share: a width of 120 over 3 columns
        /// asks at least 40 of each.
        /// </summary>
        private void GetAutoSizes(out float[] max_columns, out float[] max_rows)
        {
            max_columns = new float[Columns_count];
            max_rows = new float[Rows_count];
            for (int i = 0; i < Items_count; i++)
            {
                HorizontalAlignment horizontal = items[i].control.horizontal_alignment;
                VerticalAlignment vertical = items[i].control.vertical_alignment;
                items[i].control.horizontal_alignment = HorizontalAlignment.Left;
                items[i].control.vertical_alignment = VerticalAlignment.Top;
                items[i].control.can_update_size = true;
                items[i].control.UpdateSize();
                items[i].control.can_update_size = false;
                items[i].control.horizontal_alignment = horizontal;
                items[i].control.vertical_alignment = vertical;
                items[i].control.dirty_size = false;

                float x = items[i].control.Size.X / items[i].column_span;
                for (int j = 0; j < items[i].column_span; j++)
                    max_columns[j + items[i].column] = Math.Max(max_columns[j + items[i].column], x);
                float y = items[i].control.Size.Y / items[i].row_span;
                for (int j = 0; j < items[i].row_span; j++)
                    max_rows[j + items[i].row] = Math.Max(max_rows[j + items[i].row], y);
            }
        }
        /// <summary>
        /// Sums only Weight values; GetSizes divides by these totals.
        /// </summary>
        private void GetWeights(out float weight_columns, out float weight_rows)
        {
            weight_columns = 0;
            for (int i = 0; i < Columns_count; i++)
            {
                if (columns[i].size_type == SizeType.Weight)
                    weight_columns += columns[i].val;
            }
            weight_rows = 0;
            for (int i = 0; i < Rows_count; i++)
            {
                if (rows[i].size_type == SizeType.Weight)
                    weight_rows += rows[i].val;
            }
        }
        /// <summary>
        /// An absolute grid takes its global location as the offset; otherwise its location is
        /// added before the children draw, either here or in DrawCulled. Each child draws at the
        /// offset plus its cell origin, with the grid's opacity multiplied in.
        /// </summary>
        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            if (rectangle.absolute_position)
                offset = rectangle.global.Location;
            base.Draw(layer, opacity, offset);

            if (draw_only_on_parent)
            {
                // The offset does not yet hold this grid's location here, so only the parent's
                // location is taken off to reach the parent's space.
                DrawCulled(layer, opacity, offset,
                    Parent.GetRectangle().GetDrawRectangle(offset - Parent.GetRectangle().global.Location));
            }
            else
            {
                if (!rectangle.absolute_position)
                    offset += rectangle.global.Location;
                for (int i = 0; i < Items_count; i++)
                    items[i].control.Draw(layer, this.opacity * opacity, offset + items[i].location);
            }
        }
        void DrawCulled(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset, VectorRectangle cull)
        {
            // DrawCulled adds this grid's location itself, unlike the other draw path, which does
            // it in Draw; an absolute grid's offset already holds it.
            if (!rectangle.absolute_position)
                offset += rectangle.global.Location;
            for (int i = 0; i < Items_count; i++)
                if (items[i].control.GetRectangle().GetDrawRectangle(offset + items[i].location).Intersects(cull))
                    items[i].control.Draw(layer, this.opacity * opacity, offset + items[i].location);
        }
        internal override void AttachUI(UIHandler ui)
        {
            base.AttachUI(ui);
            for (int i = 0; i < Items_count; i++)
                items[i].control.AttachUI(ui);
        }
        internal override void DetatchUI()
        {
            base.DetatchUI();
            for (int i = 0; i < Items_count; i++)
                items[i].control.DetatchUI();
        }
        internal override void RemoveItem(IControl control)
        {
            Remove(control);
        }
        /// <summary>
        /// The point is made local to the grid, then to each cell by subtracting the cell origin.
        /// Children are tried from the last drawn down, so the topmost one wins.
        /// </summary>
        internal override IControl? GetCollision(Vector2 location, Vector2 global)
        {
            if (base.GetCollision(location, global) != null)
            {
                if (rectangle.absolute_position)
                    location = global;
                location -= rectangle.global.Location;
                for (int i = Items_count - 1; i >= 0; i--)
                {
                    IControl? hit = items[i].control.GetCollision(location - items[i].location, global);
                    if (hit != null)
                        return hit;
                }
                if (!mouse_pass)
                    return this;
            }
            return null;
        }
        /// <summary>
        /// Returns null when the control is not in this grid.
        /// </summary>
        internal GridControl GetGridControl(IControl control)
        {
            for (int i = 0; i < Items_count; i++)
            {
                if (items[i].control == control)
                    return items[i];
            }
            return null;
        }
        public override void MakeDirtyDraw()
        {
            base.MakeDirtyDraw();
            for (int i = 0; i < Items_count; i++)
                items[i].control.MakeDirtyDraw();
        }
        internal override void EndDraw()
        {
            base.EndDraw();
            for (int i = 0; i < Items_count; i++)
                items[i].control.EndDraw();
        }
        public event Action OnItemAdd;
        public event Action OnItemRemove;
    }
    /// <summary>
    /// Cell record for one grid child: column, row and spans are fixed at insertion, while
    /// location, the cell origin, is recomputed by DoUpdateSize.
    /// </summary>
    internal class GridControl
    {
        public IControl control;
        public Vector2 location;
        public int column, row, column_span, row_span;
        public GridControl(IControl control, int column, int row, int column_span, int row_span)
        {
            this.control = control;
            this.column = column;
            this.row = row;
            this.column_span = column_span;
            this.row_span = row_span;
        }
    }
    /// <summary>
    /// Size rule for one column or row: val is a pixel size for Pixels and a share for Weight, and
    /// the layout ignores it for Auto.
    /// </summary>
    internal struct GridPart
    {
        public SizeType size_type;
        public float val;
        public GridPart(SizeType size_type, int val)
        {
            this.size_type = size_type;
            this.val = val;
        }
    }
}

/*
 * Holds one sprite quad with its texture and a sort key, and orders quads by that key for
 * Array.Sort in DrawSpriteCollection.
 */
using Microsoft.Xna.Framework.Graphics;
using System;
using STVisual.Utility;

namespace JALVOTRO.Drawing
{
    public class DrawSpriteSettings<T, D> : IWeightSort, IComparable<DrawSpriteSettings<T, D>> where T : struct, IVertexType where D : IDrawTexture
    {
        public D texture;
        public T vert_lt, vert_rt, vert_lb, vert_rb;
        public float sort_position;
        public uint buffer;

        public float Weight => sort_position;

        public DrawSpriteSettings() : base() { }
        /// <summary>
        /// Needs at least four vertices; elements 0 to 3 go to vert_lt, vert_rt, vert_lb and
        /// vert_rb in that order.
        /// </summary>
        public DrawSpriteSettings(D texture, T[] vertices, float sort_position)
        {
            this.texture = texture;
            this.vert_lt = vertices[0];
            this.vert_rt = vertices[1];
            this.vert_lb = vertices[2];
            this.vert_rb = vertices[3];
            this.sort_position = sort_position;
        }

        /// <summary>
        /// Orders by ascending sort_position; float.CompareTo ranks NaN below every number.
        /// </summary>
        public int CompareTo(DrawSpriteSettings<T, D> item)
        {
            return this.sort_position.CompareTo(item.sort_position);
        }
    }
}

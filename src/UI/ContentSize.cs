using STVisual.Utility;
using Microsoft.Xna.Framework;

namespace JALVOTRO.UI
{
	/// <summary>
	/// Determines a Object size
	/// </summary>
	public struct ContentSize
	{
		/// <summary>
		/// The x.
		/// </summary>
		public float x;
		/// <summary>
		/// The y.
		/// </summary>
		public float y;
		/// <summary>
		/// The width.
		/// </summary>
		public float width;
		/// <summary>
		/// The height.
		/// </summary>
		public float height;
		/// <summary>
		/// The zoom.
		/// </summary>
		public float zoom;
		/// <summary>
		/// The padding
		/// </summary>
		public FloatSpace padding;
		/// <summary>
		/// The margin
		/// </summary>
		public FloatSpace margin;

		/// <summary>
		/// Gets the location.
		/// </summary>
		public Vector2 Location => new Vector2(x, y);
		/// <summary>
		/// Gets the size.
		/// </summary>
		public Vector2 Size => new Vector2(width, height);
		/// <summary>
		/// Gets the size plus the margin.
		/// </summary>
		public Vector2 Size_total => new Vector2(width + margin.Width, height + margin.Height);
		/// <summary>
		/// Gets the center.
		/// </summary>
		public Vector2 Center => new Vector2(x + width / 2, y + height / 2);

		/// <summary>
		/// Gets the calculated width with the calculated padding.
		/// </summary>
		/// <returns></returns>
		public ContentSize GetCalculated()
		{
			// Every field is multiplied by the zoom and zoom itself is kept as it is. Example:
			// width 100 at zoom 1.5 becomes 150.
			return new ContentSize
			{
				x = x * zoom,
				y = y * zoom,
				width = width * zoom,
				height = height * zoom,
				zoom = zoom,
				padding = padding * zoom,
				margin = margin * zoom,
			};
		}
		/// <summary>
		/// Snaps all our values to pixels to avoid pixelization
		/// </summary>
		public void SnapToPixel()
		{
			// Adding 0.5 before truncating rounds to the nearest pixel for positive values;
			// negative values are rounded toward zero instead.
			x = (int)(x + 0.5f);
			y = (int)(y + 0.5f);
			width = (int)(width + 0.5f);
			height = (int)(height + 0.5f);
			padding.SnapToPixel();
			margin.SnapToPixel();
		}
		/// <summary>
		/// Offsets this content with another content
		/// </summary>
		/// <param name="content">The content.</param>
		public void Offset(ContentSize content)
		{
			x += content.x;
			y += content.y;
		}
		/// <summary>
		/// Offsets this content
		/// </summary>
		public void Offset(float x, float y)
		{
			this.x += x;
			this.y += y;
		}
		/// <summary>
		/// Interpolates the variables
		/// </summary>
		/// <param name="content">The content to make the interpolation</param>
		/// <param name="percent">The percent to interpolate.</param>
		public void Interpolate(ContentSize content, float percent)
		{
			// A percent of 0 leaves this unchanged and 1 copies the target; values in between move
			// that fraction of the way.
			x += (content.x - x) * percent;
			y += (content.y - y) * percent;
			width += (content.width - width) * percent;
			height += (content.height - height) * percent;
			zoom += (content.zoom - zoom) * percent;
			padding += (content.padding - padding) * percent;
			margin += (content.margin - margin) * percent;
		}
	}
}

// Stands in for DynamicRectTree of the maker's STVisual.Utility library (not published). Written
// from its caller in src/ (Drawing/FreeType/FreeFontSystem.cs), only the members it uses.
using STVisual.Image;

namespace STVisual.Utility
{
	/// <summary>
	/// Packs rectangles into an atlas rectangle. Each node is a free area that is split in two
	/// when a rectangle is placed in it.
	/// </summary>
	public class DynamicRectTree
	{
		/// <summary>
		/// Sizes given to Insert are rounded up to a multiple of this.
		/// </summary>
		public int block_size = 1;
		AtlasRectangle rect;
		DynamicRectTree first, second;
		bool used;

		public int X => rect.X;
		public int Y => rect.Y;

		public DynamicRectTree(AtlasRectangle rect)
		{
			this.rect = rect;
		}

		/// <summary>
		/// Places a rectangle of the size and returns its node (X, Y is its top left), or null
		/// when there is no room.
		/// </summary>
		public DynamicRectTree Insert(int width, int height)
		{
			int block = block_size > 1 ? block_size : 1;
			return Place((width + block - 1) / block * block, (height + block - 1) / block * block);
		}

		DynamicRectTree Place(int width, int height)
		{
			if (first != null)
				return first.Place(width, height) ?? second.Place(width, height);
			if (used || width > rect.Width || height > rect.Height)
				return null;
			if (width == rect.Width && height == rect.Height)
			{
				used = true;
				return this;
			}
			// Split along the side with more room left, so the first part fits the width or height.
			if (rect.Width - width > rect.Height - height)
			{
				first = new DynamicRectTree(new AtlasRectangle(rect.X, rect.Y, width, rect.Height));
				second = new DynamicRectTree(new AtlasRectangle(rect.X + width, rect.Y, rect.Width - width, rect.Height));
			}
			else
			{
				first = new DynamicRectTree(new AtlasRectangle(rect.X, rect.Y, rect.Width, height));
				second = new DynamicRectTree(new AtlasRectangle(rect.X, rect.Y + height, rect.Width, rect.Height - height));
			}
			return first.Place(width, height);
		}
	}
}

/*
 * A pair of textures bound to slots 0 and 1, which batches compare by reference to decide when a
 * new batch is needed.
 */
using Microsoft.Xna.Framework.Graphics;
using STVisual;

namespace JALVOTRO.Drawing
{
	public class DrawMultiTexture : IDrawTexture
	{
		public Texture2D A { get; private set; }
		public Texture2D B { get; private set; }

		public DrawMultiTexture(Texture2D a, Texture2D b)
		{
			A = a;
			B = b;
		}

		public void Apply(GraphicsDevice device)
		{
			device.Textures[0] = A;
			device.Textures[1] = B;
		}

		public bool Compare(IDrawTexture texture)
		{
			// The cast requires the other texture to be a DrawMultiTexture as well.
			DrawMultiTexture other = (DrawMultiTexture)texture;
			return A == other.A && B == other.B;
		}
	}
}

/*
 * A vertex holding a position, a colour and two texture coordinates. Sequential layout with Pack =
 * 1 keeps the fields at byte offsets 0, 12, 16 and 24, matching the VertexDeclaration. That is
 * Vector3 (12 bytes), then Color (4), then two Vector2 (8 each), for a 32-byte stride.
 */
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Drawing
{
	/// <summary>
	/// A vertex with a colour and two texture coordinates, one for each texture of a DrawMultiTexture.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct VertexPositionColor2Texture : IVertexType
	{
		public Vector3 Position;
		public Color Color;
		public Vector2 TextureCoordinate;
		public Vector2 TextureCoordinate2;

		/// <summary>
		/// The two texture coordinates differ only in usage index, 0 and 1. Reordering or retyping
		/// a field requires changing these offsets to match.
		/// </summary>
		public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
			new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
			new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
			new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
			new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1));

		/// <summary>
		/// Every vertex returns the same static declaration.
		/// </summary>
		VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;

		public VertexPositionColor2Texture(Vector3 position, Color color, Vector2 texture_coordinate, Vector2 texture_coordinate2)
		{
			Position = position;
			Color = color;
			TextureCoordinate = texture_coordinate;
			TextureCoordinate2 = texture_coordinate2;
		}
	}
}

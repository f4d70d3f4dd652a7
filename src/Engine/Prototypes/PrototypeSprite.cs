using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.Sprite;
using STVisual.DefReader;

namespace JALVOTRO.Engine.Prototypes
{
	public class PrototypeSprite : IPrototype
	{
		/// <summary>
		/// Represents the path of the image
		/// </summary>
		private string path;
		/// <summary>
		/// The texture with its name and data. Is null once disposed
		/// </summary>
		private TextureData texture;
		///<param name="engine">Used to access the Device to send texture to the GPU</param>
		public PrototypeSprite(GameEngine engine, DefValueArray definition) : base(engine, definition)
		{
			// A file path takes priority; otherwise the "embedded" resource name is used.
			string url = definition.GetString("path");
			if (url != null)
				path = url;
			else
				path = definition.GetString("embedded");
			texture = new TextureData(path);
			//send it to the gpu, clearing rom
			texture.GetTexture2D(engine.Device);
			texture.ClearData();
		}
		/// <summary>
		/// Creates a simple sprite object
		/// </summary>
		public SimpleSprite GetSimpleSprite()
		{
			// Throws or breaks after Dispose, because texture is null then.
			return new SimpleSprite(texture);
		}
		public override void Dispose()
		{
			if (texture != null)
				texture.Dispose();
			texture = null;
		}
	}
}

/*
 * Loads a compiled effect from the file at the definition's path or, when no path is given, from
 * the embedded resource it names, and disposes that effect along with the prototype.
 */
using Microsoft.Xna.Framework.Graphics;
using STVisual.DefReader;
using System.IO;

namespace JALVOTRO.Engine.Prototypes
{
	public class PrototypeShader:IPrototype
	{
		/// <summary>
		/// The shader data
		/// </summary>
		public Effect Effect { get; private set; }

		public PrototypeShader(GameEngine engine,DefValueArray definition):base(engine,definition)
		{
			string url = definition.GetString("path");
			if (url != null)
				Effect = new Effect(engine.Device, File.ReadAllBytes(url));
			else
				Effect = new Effect(engine.Device, Utility.AssemblyLoading.LoadFile(definition.GetString("embedded")));
		}
		public override void Dispose()
		{
			Effect.Dispose();
		}
	}
}

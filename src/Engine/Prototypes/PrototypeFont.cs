using System;
using System.Text;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing.FreeType;
using STVisual.DefReader;
using System.IO;

namespace JALVOTRO.Engine.Prototypes
{
	public class PrototypeFont : IPrototype
	{
		private FreeFontSystem font;
		public int Atlas { get; private set; }
		public PrototypeFont(GameEngine engine, DefValueArray definition) : base(engine, definition)
		{
			// Atlas size used when the font is first loaded; 512 when unset.
			Atlas = definition.GetInt("atlas", 512);
			string url = definition.GetString("path");
			if (url != null)
			{
				//if the font is not local to the executable, look in the system fonts
				if (!File.Exists(url))
					url = Environment.GetFolderPath(Environment.SpecialFolder.Fonts) + Path.DirectorySeparatorChar + url;

				font = new FreeFontSystem(url, definition.GetInt("size", 16));
			}
			else
			{
				font = new FreeFontSystem
					(
						Utility.AssemblyLoading.LoadFile(definition.GetString("embedded")),
						definition.GetInt("size", 16)
					);
			}
			// An empty mono_space string would throw here; any character other than a space
			// switches to mono rendering.
			font.mono_space = definition.GetString("mono_space", " ")[0];
			if(font.mono_space!=' ')
				font.Font.load_target = SharpFont.LoadTarget.Mono;
		}
		/// <summary>
		/// Gets the Font, and loads it if needed
		/// </summary>
		public FreeFontSystem Get(GameEngine engine)
		{
			//this might be loaded first time
			if (!font.Loaded)
				font.Load(engine.Device,Atlas);
			return font;
		}
		public override void Dispose()
		{
			font.Dispose();
		}
	}
}

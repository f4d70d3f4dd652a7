using System;
using System.Text;
using STVisual.DefReader;
using STVisual.Utility;
using JALVOTRO.Drawing;
using JALVOTRO.Engine.Prototypes;
namespace JALVOTRO.Engine
{
	/// <summary>
	/// Holds every loaded prototype; the first prototype with a given name wins, later ones with
	/// the same name are dropped.
	/// </summary>
	public class GameData:IDisposable
	{
		/// <summary>
		/// All the prototypes in the data
		/// </summary>
		private GrowArray<IPrototype> prototypes;
		/// <summary>
		/// The prototypes in the Data
		/// </summary>
		public GrowArrayRead<IPrototype> Prototypes { get { return prototypes.GetReadOnly(); } }
		/// <summary>
		/// The default shader, is used if nothing is specified
		/// </summary>
		public PrototypeShader Shader_default { get; private set; }
		/// <summary>
		/// Same as the default shader, but for multi textured sprites
		/// </summary>
		public PrototypeShader Shader_multiply { get; private set; }
		/// <summary>
		/// The default font
		/// </summary>
		public PrototypeFont Font_default { get; private set; }
		internal GameData(GameEngine engine, LoadData load)
		{
			// Created before Load so that lookups made during loading, like the defaults, can see
			// earlier prototypes.
			prototypes = new GrowArray<IPrototype>(8);
			Load(engine, load);
		}
		/// <summary>
		/// Removes everything and invokes Dispose on every prototype
		/// </summary>
		public void Dispose()
		{
			for (int i = 0; i < prototypes.Count; i++)
				prototypes[i].Dispose();
			prototypes = null;
		}
		/// <summary>
		/// Gets a prototype with the name and the type.
		/// </summary>
		/// <returns>maybe null</returns>
		public T GetPrototype<T>(string name) where T : IPrototype
		{
			// Matching needs both the name and the exact runtime type, so a subclass of T is not
			// returned.
			for (int i = 0; i < prototypes.Count; i++)
				if (prototypes[i].Name == name && prototypes[i].GetType() == typeof(T))
					return (T)prototypes[i];
			return null;
		}
		/// <summary>
		/// Gets a prototype with the type and name
		/// </summary>
		protected IPrototype GetPrototype(GameEngine engine, LoadData load, DefValueArray definition)
		{
			// Definitions without a "type" entry, or with an unregistered type, give null and are
			// skipped by the caller.
			string type = definition.GetString("type", null);
			if (type == null)
				return null;
			for (int i = 0; i < load.prototypes.Count; i++)
				if (load.prototypes[i].Name == type)
					return load.prototypes[i].GetPrototype(engine, definition);
			return null;
		}

		/// <summary>
		/// Loads everything up
		/// </summary>
		private void Load(GameEngine engine, LoadData load)
		{
			// Definitions are read in the order they were added, so a "defaults" block can only
			// refer to prototypes from its own or earlier definitions.
			for (int i = 0; i < load.definitions.Count; i++)
				ReadDefinition(engine, load, load.definitions[i]);
			//invoke every action
			for (int i = 0; i < load.after_load.Count; i++)
				load.after_load[i].Invoke();
			//apply new highest graphics profile
			if (engine.Device.Adapter.IsProfileSupported(Microsoft.Xna.Framework.Graphics.GraphicsProfile.HiDef))
				engine.Graphics.GraphicsProfile = Microsoft.Xna.Framework.Graphics.GraphicsProfile.HiDef;
			else
				engine.Graphics.GraphicsProfile = Microsoft.Xna.Framework.Graphics.GraphicsProfile.Reach;
			// Applied after the after-load actions, so a profile they set is overwritten.
			engine.Graphics.ApplyChanges();
		}
		/// <summary>
		/// reads a definition
		/// </summary>
		private void ReadDefinition(GameEngine engine, LoadData load, DefValueArray definition)
		{
			//load prototypes
			LoadPrototypes(engine, load, definition);
			// Defaults are read after this definition's prototypes, so they can name prototypes
			// defined alongside them.
			DefValueArray defaults = definition.GetChild("defaults");
			//load defaults
			if (defaults != null)
			{
				// A missing or unknown name keeps the previous default instead of clearing it.
				Shader_default = DefaultShader<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture>
					(engine, defaults.GetString("shader")) ?? Shader_default;
				Shader_multiply = DefaultShader<Drawing.VertexPositionColor2Texture, DrawMultiTexture>
					(engine, defaults.GetString("shader_multi")) ?? Shader_multiply;
				Font_default = GetPrototype<PrototypeFont>(defaults.GetString("font")) ?? Font_default;
			}
		}
		/// <summary>
		/// Sets up a default shader
		/// </summary>
		private PrototypeShader DefaultShader<T,D>(GameEngine engine,string name)where T: struct, Microsoft.Xna.Framework.Graphics.IVertexType
			where D:IDrawTexture
		{
			if (name == null)
				return null;
			PrototypeShader def= GetPrototype<PrototypeShader>(name);
			if (def == null)
				return null;
			// Sets up the shared batch state for this vertex and draw type, so it has to run
			// before anything draws with these batches.
			DrawBatchSystem<T, D>.SetUp(def.Effect, engine.Device);
			Drawing.DrawBatch<T, D>.device = engine.Device;
			return def;
		}
		/// <summary>
		/// reads and loads the prototypes
		/// </summary>
		private void LoadPrototypes(GameEngine engine, LoadData load, DefValueArray definition)
		{
			if (definition == null || definition.Children.Count == 0)
				return;
			for (int i = 0; i < definition.Children.Count; i++)
			{
				//get the prototype
				IPrototype _prototype = GetPrototype(engine, load, definition.Children[i]);
				// Duplicate names are ignored even across types, so a shader and a sprite cannot
				// share a name.
				if (_prototype != null && !prototypes.Contains(p => p.Name == _prototype.Name))
					prototypes.Add(_prototype);
			}
		}
	}
}

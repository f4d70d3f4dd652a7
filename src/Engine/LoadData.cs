using System;
using STVisual.DefReader;
using System.Reflection;
using JALVOTRO.Utility;
using JALVOTRO.Engine.Prototypes;
using STVisual.Utility;

namespace JALVOTRO.Engine
{
	/// <summary>
	/// Collects the definitions, prototype types and after-load actions that GameData consumes
	/// once, in the order they were added.
	/// </summary>
	public class LoadData
	{
		internal GrowArray<DefValueArray> definitions;
		internal GrowArray<Action> after_load;
		internal GrowArray<PrototypeInfo> prototypes;
		public LoadData()
		{
			definitions = new GrowArray<DefValueArray>(8);
			after_load = new GrowArray<Action>(8);
			prototypes = new GrowArray<PrototypeInfo>(8);
		}
		/// <summary>
		/// Path to a definition file
		/// </summary>
		public void AddDefinition(string file)
		{
			AddDefinition(DefValueParser.Get(file, true));
		}
		public void AddDefinition(DefValueArray definition)
		{
			definitions.Add(definition);
		}
		/// <summary>
		/// Adds an action to be called after all Prototypes have been loaded
		/// </summary>
		public void AddAfterLoadAction(Action action)
		{
			after_load.Add(action);
		}
		/// <summary>
		/// Adds a class as prototype to be able to be loaded with the specified name
		/// </summary>
		public void AddPrototype(string name, Type prototype)
		{
			// Types that are not prototypes or have no (GameEngine, DefValueArray) constructor are
			// silently ignored.
			if (typeof(IPrototype).IsAssignableFrom(prototype))
			{
				var constructor = prototype.GetConstructor(new Type[] { typeof(GameEngine), typeof(DefValueArray) });
				if (constructor != null)
					prototypes.Add(new PrototypeInfo(name, constructor));
			}
		}
		/// <summary>
		/// Loads the prototypes defined in this assembly and the default definitions.
		/// </summary>
		public void AddDefaultItems()
		{
			AddPrototype("shader", typeof(PrototypeShader));
			AddPrototype("font", typeof(PrototypeFont));
			AddPrototype("sprite", typeof(PrototypeSprite));
			// Loads the embedded default definitions, which are needed for the default prototypes
			// used elsewhere.
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JALVOTRO.Engine.Assets.default_definitions.txt"))
				AddDefinition(DefValueParser.Get(stream, true));
		}
	}
}

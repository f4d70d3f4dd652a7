using System;
using STVisual.DefReader;

namespace JALVOTRO.Engine.Prototypes
{
	/// <summary>
	/// A prototype is loaded once from the game data, but can be used by multiple objects, like Materials in ThreeJs
	/// </summary>
	public abstract class IPrototype:IDisposable
	{
		/// <summary>
		/// The name of the prototype
		/// </summary>
		public string Name { get; private set; }
		/// <summary>
		/// The prototype name is the definition's name, and that name is what GameData uses to
		/// prevent duplicates.
		/// </summary>
		public IPrototype(GameEngine engine,DefValueArray definition)
		{
			Name = definition.Name;
		}
		/// <summary>
		/// Disposes whatever needs to be disposed
		/// </summary>
		public abstract void Dispose();
	}
}

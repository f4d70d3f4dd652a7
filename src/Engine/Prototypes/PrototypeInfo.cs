using System.Reflection;
using STVisual.DefReader;

namespace JALVOTRO.Engine.Prototypes
{
	/// <summary>
	/// Holds all the starting data
	/// </summary>
	internal struct PrototypeInfo
	{
		public string Name { get; private set; }
		/// <summary>
		/// Constructor with (GameEngine engine,DefValueArray definition)
		/// </summary>
		private readonly ConstructorInfo constructor;
		/// <summary>
		/// The constructor is expected to take (GameEngine, DefValueArray), as checked in
		/// LoadData.AddPrototype.
		/// </summary>
		public PrototypeInfo(string name, ConstructorInfo constructor)
		{
			Name = name;
			this.constructor = constructor;
		}

		/// <summary>
		/// Gets the prototype with the constructor
		/// </summary>
		public IPrototype GetPrototype(GameEngine engine, DefValueArray definition)
		{
			// Exceptions thrown by the prototype constructor arrive wrapped by the reflection
			// call.
			return (IPrototype)constructor.Invoke(new object[] { engine, definition });
		}
	}
}

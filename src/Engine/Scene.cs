using System;

namespace JALVOTRO.Engine
{
	/// <summary>
	/// Currently a placeholder; update, draw and dispose do nothing.
	/// </summary>
	public class Scene:IDisposable
	{
		/// <summary>
		/// The game engine the scene is part of
		/// </summary>
		public GameEngine Engine { get; private set; }
		public Scene(GameEngine engine)
		{
			Engine = engine;
		}

		public void Update()
		{

		}
		public void Draw()
		{

		}

		public void Dispose()
		{

		}
	}
}

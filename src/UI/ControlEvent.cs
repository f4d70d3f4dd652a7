using System;

namespace JALVOTRO.UI
{
	/// <summary>
	/// A value-type event struct. Variables of this type can only two weights, comparable
	/// to a normal event, and support the += operator. Events of this kind should only be registered
	/// within the constructor of a class.
	/// </summary>
	public struct ControlEvent
	{
		/// <summary>
		/// Occurs when an event is triggered.
		/// </summary>
		private event Action OnEvent;
		/// <summary>
		/// Clears all registered methods.
		/// </summary>
		public void Clear()
		{
			OnEvent = null;
		}
		/// <summary>
		/// Invokes all methods registered to this event.
		/// </summary>
		public void Invoke()
		{
			OnEvent?.Invoke();
		}
		/// <summary>
		/// Registers a method to this event.
		/// </summary>
		/// <param name="a">The instance of the event.</param>
		/// <param name="b">The method to register.</param>
		/// <returns>Returns the event.</returns>
		public static ControlEvent operator +(ControlEvent a, Action b)
		{
			// The struct is passed by value, so the caller must store the result (e += f) or the
			// handler is lost.
			a.OnEvent += b;
			return a;
		}
		/// <summary>
		/// Removes a method that was registered to this event.
		/// Not safe, because anonymous methods can not be unregistered.
		/// </summary>
		/// <param name="a">The instance of the event.</param>
		/// <param name="b">The method to unregister.</param>
		/// <returns>Returns the event.</returns>
		public static ControlEvent operator -(ControlEvent a, Action b)
		{
			// Removal matches by delegate, so a lambda written out again is a new delegate and
			// does not remove the old one.
			a.OnEvent -= b;
			return a;
		}
	}
}

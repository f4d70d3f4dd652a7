/*
 * Key phases; unlike MouseState, Released is 1 and Pressed 2.
 */
namespace JALVOTRO.Utility;

public enum KeyState
{
    Up,
    Released,
    Pressed,
    Holding
}

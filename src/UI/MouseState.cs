/*
 * Four button phases; declaration order makes Up 0 and Released 3.
 */
namespace JALVOTRO.UI;

public enum MouseState
{
    Up,
    Pressed,
    Holding,
    Released
}

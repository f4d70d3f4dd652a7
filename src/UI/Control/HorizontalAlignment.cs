/*
 * Four horizontal alignment options: Left, Center, Right and Stretch.
 */
namespace JALVOTRO.UI.Control;

public enum HorizontalAlignment
{
    Left,
    Center,
    Right,
    Stretch,
}

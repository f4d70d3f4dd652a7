/*
 * Four vertical alignment options: Top, Center, Bottom and Stretch.
 */
namespace JALVOTRO.UI.Control;

public enum VerticalAlignment
{
    Top,
    Center,
    Bottom,
    Stretch,
}

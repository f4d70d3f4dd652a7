/*
 * Combinable button flags in a byte; Left|Right gives 5, and None is 0.
 */
using System;

namespace JALVOTRO.UI;

[Flags]
public enum MouseButton : byte
{
    None = 0,
    Left = 1,
    Middle = 2,
    Right = 4,
}

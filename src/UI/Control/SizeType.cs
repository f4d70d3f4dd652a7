using System.Linq;

namespace JALVOTRO.UI.Control;

/// <summary>
/// Specifies how grid rows or columns are sized.
/// </summary>
public enum SizeType
{
    /// <summary>
    /// The size is automatically determined.
    /// </summary>
    Auto,
    /// <summary>
    /// The size is specified in pixels.
    /// </summary>
    Pixels,
    /// <summary>
    /// The size is expressed as a proportion from remaining space after allocating space for <see cref="Pixels"/> rows/columns.
    /// </summary>
    Weight
}

/*
 * Contract for a batch that exposes its texture and can be drawn fully or as shape only.
 */
using STVisual.Utility;

namespace JALVOTRO.Drawing;

public interface IDrawBatch
{
    IDrawTexture Texture { get; }

    void Draw();
    void DrawOnlyShape();
}

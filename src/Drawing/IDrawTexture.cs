/*
 * Texture contract that applies itself to a GraphicsDevice and compares itself with another
 * texture.
 */
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Drawing;

public interface IDrawTexture
{
    void Apply(GraphicsDevice device);

    bool Compare(IDrawTexture texture);
}

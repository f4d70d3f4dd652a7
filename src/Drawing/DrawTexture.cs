/*
 * Wraps a TextureData as an IDrawTexture, so batches can bind it to texture slot 0 and tell
 * whether two quads share the same Texture2D.
 */
using Microsoft.Xna.Framework.Graphics;
using System;

namespace JALVOTRO.Drawing
{
    public class DrawTexture : IDrawTexture, IDisposable
    {
        private TextureData texture;

        public Texture2D Texture => texture.Texture_safe;
        public int Width => Texture.Width;
        public int Height => Texture.Height;
        public TextureData Data => texture;
        /// <summary>
        /// The cast throws InvalidCastException unless the texture is a RenderTarget2D.
        /// </summary>
        public RenderTarget2D Render_target => (RenderTarget2D)Texture;

        public DrawTexture(TextureData texture)
        {
            this.texture = texture;
        }
        public DrawTexture(Texture2D texture)
        {
            this.texture = new TextureData(texture);
        }

        public void Apply(GraphicsDevice device)
        {
            device.Textures[0] = Texture;
        }

        /// <summary>
        /// Equality is by reference to the same Texture2D, and the argument must be a DrawTexture
        /// or the cast throws.
        /// </summary>
        public bool Compare(IDrawTexture texture)
        {
            return Texture == ((DrawTexture)texture).Texture;
        }

        /// <summary>
        /// Disposes the wrapped TextureData, which other holders of the same TextureData, such as a
        /// Font, also lose.
        /// </summary>
        public void Dispose()
        {
            texture.Dispose();
        }
    }
}

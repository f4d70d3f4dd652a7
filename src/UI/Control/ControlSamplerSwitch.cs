/*
 * A zero-sized control that draws nothing itself. When drawn, it hands its sampler to the UI's
 * SetSamplerState, and it does nothing when it has no UI.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;

namespace JALVOTRO.UI.Control
{
    public class ControlSamplerSwitch : IControl
    {
        public SamplerState sampler;
        public ControlSamplerSwitch(SamplerState sampler) : base(ContentRectangle.Zero)
        {
            this.sampler = sampler;
        }
        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            Ui?.SetSamplerState(sampler);
        }
    }
}

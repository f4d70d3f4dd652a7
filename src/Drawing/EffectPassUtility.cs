/*
 * Skips re-applying an EffectPass when it is the last one applied through ApplyNew; last_effect is
 * shared static state that only ApplyNew updates.
 */
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Utility;

namespace JALVOTRO.Drawing
{
    public static class EffectPassUtility
    {
        public static EffectPass last_effect;

        public static void ApplyIfNew(this EffectPass effect)
        {
            if (last_effect == effect)
                return;
            effect.ApplyNew();
        }
        public static void ApplyNew(this EffectPass effect)
        {
            last_effect = effect;
            effect.Apply();
        }
    }
}

/*
 * Packs a color into 16 bits as 5 bits of red in the top bits, 6 of green and 5 of blue,
 * converting to and from 8-bit channels for the DXT encoders and decoders.
 */
namespace JALVOTRO.Image.DXT
{
    public struct RGB565
    {
        private readonly ushort value;

        /// <summary>
        /// Each channel expands to 0-255 and truncates, so a 5-bit value of 31 gives 255 and 16
        /// gives 131.
        /// </summary>
        public byte R => (byte)((this.value >> 11) / (31f) * 255f);

        public byte G => (byte)((this.value >> 5 & 0x3F) / (63f) * 255f);

        public byte B => (byte)((this.value & 0x1F) / (31f) * 255f);

        /// <summary>
        /// Right is the high byte and Left the low byte; the writers store Left first, which gives
        /// little-endian order.
        /// </summary>
        public byte Right => (byte)(this.value >> 8);

        public byte Left => (byte)(this.value & 0xFF);

        public ushort Value => this.value;

        public RGB565(ushort value)
        {
            this.value = value;
        }

        public RGB565(Microsoft.Xna.Framework.Color color)
        {
            var R = (byte)((color.R / 255f * 31) + 0.5f);
            var G = (byte)((color.G / 255f * 63) + 0.5f);
            var B = (byte)((color.B / 255f * 31) + 0.5f);

            this.value = (ushort)((R << 11) | (G << 5) | B);
        }

        /// <summary>
        /// Expects channels that are already quantized: r and b from 0 to 31, g from 0 to 63. The
        /// bits are not masked, so larger values spill into the neighbouring fields.
        /// </summary>
        public RGB565(byte r, byte g, byte b)
        {
            this.value = (ushort)((r << 11) | (g << 5) | b);
        }

        /// <summary>
        /// Rounds each 8-bit channel to the nearest step; for example, r = 128 gives 128 / 255 * 31
        /// + 0.5 = 16.06, so 16.
        /// </summary>
        public static RGB565 FromRGB24(byte r, byte g, byte b)
        {
            return new RGB565(
                (byte)((r / 255f * 31) + 0.5f),
                (byte)((g / 255f * 63) + 0.5f),
                (byte)((b / 255f * 31) + 0.5f)
            );
        }

        /// <summary>
        /// Expands both colors to 8-bit channels, mixes them there, then quantizes the result
        /// again.
        /// </summary>
        public static RGB565 Blend(RGB565 a, RGB565 b, float amount)
        {
            return FromRGB24(
                (byte)((a.R * (1 - amount)) + (b.R * amount)),
                (byte)((a.G * (1 - amount)) + (b.G * amount)),
                (byte)((a.B * (1 - amount)) + (b.B * amount))
            );
        }

        public static Microsoft.Xna.Framework.Color Lerp(RGB565 a, RGB565 b, float amount)
        {
            return Utility.ColorUtility.Lerp((Microsoft.Xna.Framework.Color)a, (Microsoft.Xna.Framework.Color)b, amount);
        }

        /// <summary>
        /// Sums the absolute 8-bit channel differences, giving a value from 0 to 765.
        /// </summary>
        public static int Difference(RGB565 a, RGB565 b)
        {
            return Abs(a.R - b.R) + Abs(a.G - b.G) + Abs(a.B - b.B);
        }

        public static implicit operator RGB565(Microsoft.Xna.Framework.Color color)
        {
            return new RGB565(color);
        }

        /// <summary>
        /// Uses XNA's three-byte Color constructor, which sets alpha to 255.
        /// </summary>
        public static implicit operator Microsoft.Xna.Framework.Color(RGB565 color)
        {
            return new Microsoft.Xna.Framework.Color(color.R, color.G, color.B);
        }

        public override string ToString()
        {
            return "R:" + R + " G:" + G + " B:" + B;
        }

        private static int Abs(int value)
        {
            if (value < 0)
                return -value;
            return value;
        }
    }
}

/*
 * Carries the state for encoding one source rectangle into a DXT byte array, one 4x4 block at a
 * time. For each block the caller first calls GetOffsetDXT1 or GetOffsetDXT5, which store the byte
 * offset and block coordinates that every later call reads. The caller then derives endpoints with
 * a GetBlockColors variant, writes them, and fills the indices. The Fill methods advance offset,
 * so order matters in DXT5 blocks: alpha endpoints, then FillBlockAlpha, then color endpoints and
 * FillBlock. Source pixels past src_rect's right or bottom edge are skipped in blocks that only
 * partly cover it.
 */
using Microsoft.Xna.Framework;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Runtime.CompilerServices;

namespace JALVOTRO.Image.DXT
{
    internal class DXTWriteHelper
    {
        private readonly Color[] src_data;
        private readonly Rectangle src_rect;
        private readonly int src_width;

        /// <summary>
        /// Block counts round up, so a src_rect 10 pixels wide gives 3 block columns, and the last
        /// covers only 2 source columns. Each block's top-left pixel still lies inside src_rect, so
        /// every block has at least one source pixel.
        /// </summary>
        public readonly int block_width;
        public readonly int block_height;
        
        private readonly byte[] dxt_data;
        private readonly int dxt_width;
        private readonly int dxt_block_width;
        private readonly Point dxt_write_point;

        /// <summary>
        /// This is the byte position in dxt_data for the current block. GetOffset* sets it, and
        /// FillBlockAlpha and FillBlock move it forward.
        /// </summary>
        private int offset;
        private int block_x;
        private int block_y;

        /// <summary>
        /// dst is the destination pixel position in the DXT image and must sit on a block corner;
        /// it is stored in block units. dxt_width is the DXT image's width in pixels, which gives
        /// dxt_width / 4 blocks per row. src.GetData is indexed row-major with src.Width columns.
        /// </summary>
        public DXTWriteHelper(Drawing.TextureData src, Rectangle src_rect, Point dst, byte[] dxt_data, int dxt_width)
        {
            if (dst.X % 4 != 0 || dst.Y % 4 != 0)
                throw new Exception("Invalid destination offset. It must be a modulus of 4");

            this.src_data = src.GetData();
            this.src_rect = src_rect;
            this.src_width = src.Width;
            this.block_width = (src_rect.Width + 3) / 4;
            this.block_height = (src_rect.Height + 3) / 4;

            // Point is a struct, so halving dst changes only this local copy.
            dst.X /= 4;
            dst.Y /= 4;
            this.dxt_write_point = dst;

            this.dxt_data = dxt_data;
            this.dxt_width = dxt_width;
            this.dxt_block_width = dxt_width / 4;
        }

        /// <summary>
        /// Computes the byte offset of src_rect block (x, y) after shifting it by the destination
        /// block position, at 8 bytes per block. With dst (8, 4), which is block (2, 1), and
        /// dxt_width 64 (16 blocks per row), block (1, 0) lands at (3 + 16) * 8 = 152.
        /// </summary>
        public void GetOffsetDXT1(int x, int y)
        {
            this.offset = (x + dxt_write_point.X + ((y + dxt_write_point.Y) * this.dxt_block_width)) * 8;
            this.block_x = x;
            this.block_y = y;
        }

        /// <summary>
        /// Works like GetOffsetDXT1 but with 16-byte blocks, so the same example lands at 304.
        /// </summary>
        public void GetOffsetDXT5(int x, int y)
        {
            this.offset = (x + dxt_write_point.X + ((y + dxt_write_point.Y) * this.dxt_block_width)) * 16;
            this.block_x = x;
            this.block_y = y;
        }

        /// <summary>
        /// Takes the per-channel maxima and minima over the block's in-rect pixels. color_a
        /// combines the maxima and color_b the minima, so they are corners of the block's color
        /// bounding box and need not occur in it. Pixels (255, 0, 0) and (0, 0, 255) give color_a
        /// (255, 0, 255) and color_b (0, 0, 0).
        /// </summary>
        public void GetBlockColors(out RGB565 color_a, out RGB565 color_b)
        {
            // The seeds start at the opposite extremes, so the block's first in-rect pixel
            // replaces them.
            byte r_high = 0;
            byte g_high = 0;
            byte b_high = 0;

            byte r_low = 255;
            byte g_low = 255;
            byte b_low = 255;


            for (int j = 0; j < 4; j++)
            {
                for (int i = 0; i < 4; i++)
                {
                    var x = i + block_x * 4 + this.src_rect.X;
                    var y = j + block_y * 4 + this.src_rect.Y;

                    if(x < this.src_rect.Right && y < this.src_rect.Bottom)
                    {
                        var val = this.src_data[x + (y * this.src_width)];
                        r_high = r_high < val.R ? val.R : r_high;
                        g_high = g_high < val.G ? val.G : g_high;
                        b_high = b_high < val.B ? val.B : b_high;

                        r_low = r_low > val.R ? val.R : r_low;
                        g_low = g_low > val.G ? val.G : g_low;
                        b_low = b_low > val.B ? val.B : b_low;
                    }
                }
            }

            color_a = RGB565.FromRGB24(r_high, g_high, b_high);
            color_b = RGB565.FromRGB24(r_low, g_low, b_low);
        }

        /// <summary>
        /// Computes the same color bounds as GetBlockColors, plus the alpha maximum (alpha_a) and
        /// minimum (alpha_b). The alphas are then adjusted so alpha_a ends strictly above alpha_b,
        /// which DXT5 reads as eight-value alpha mode. This also keeps the divisor in
        /// DXT5.GetClosestAlphaByte nonzero.
        /// </summary>
        public void GetBlockColorsAlpha(out RGB565 color_a, out RGB565 color_b, out byte alpha_a, out byte alpha_b)
        {
            byte r_high = 0;
            byte g_high = 0;
            byte b_high = 0;

            byte r_low = 255;
            byte g_low = 255;
            byte b_low = 255;

            alpha_a = 0;
            alpha_b = 255;

            for (int j = 0; j < 4; j++)
            {
                for (int i = 0; i < 4; i++)
                {
                    var x = i + block_x * 4 + this.src_rect.X;
                    var y = j + block_y * 4 + this.src_rect.Y;

                    if (x < this.src_rect.Right && y < this.src_rect.Bottom)
                    {
                        var val = this.src_data[x + (y * this.src_width)];
                        
                        r_high = r_high < val.R ? val.R : r_high;
                        g_high = g_high < val.G ? val.G : g_high;
                        b_high = b_high < val.B ? val.B : b_high;

                        r_low = r_low > val.R ? val.R : r_low;
                        g_low = g_low > val.G ? val.G : g_low;
                        b_low = b_low > val.B ? val.B : b_low;

                        alpha_a = alpha_a < val.A ? val.A : alpha_a;
                        alpha_b = alpha_b > val.A ? val.A : alpha_b;
                    }
                }
            }

            // In a fully transparent block both extremes are 0. Raising alpha_a to 1 makes them
            // differ, and it also means the decrement below never takes alpha_b below 0.
            if (alpha_a == 0)
                alpha_a = 1;


            if(alpha_b > alpha_a)
            {
                alpha_a = alpha_b;
                alpha_b = alpha_a;
            }


            // A block of uniform alpha 200 ends with alpha_a 200 and alpha_b 199.
            if(alpha_a == alpha_b)
            {
                alpha_b--;
            }

            color_a = RGB565.FromRGB24(r_high, g_high, b_high);
            color_b = RGB565.FromRGB24(r_low, g_low, b_low);
        }

        /// <summary>
        /// Works like GetBlockColorsAlpha, but the color endpoints track only red and green, with
        /// blue set to 0 in both.
        /// </summary>
        public void GetBlockColorsRGAlpha(out RGB565 color_a, out RGB565 color_b, out byte alpha_a, out byte alpha_b)
        {
            byte r_high = 0;
            byte g_high = 0;

            byte r_low = 255;
            byte g_low = 255;

            alpha_a = 0;
            alpha_b = 255;

            for (int j = 0; j < 4; j++)
            {
                for (int i = 0; i < 4; i++)
                {
                    var x = i + block_x * 4 + this.src_rect.X;
                    var y = j + block_y * 4 + this.src_rect.Y;

                    if (x < this.src_rect.Right && y < this.src_rect.Bottom)
                    {
                        var val = this.src_data[x + (y * this.src_width)];

                        r_high = r_high < val.R ? val.R : r_high;
                        g_high = g_high < val.G ? val.G : g_high;

                        r_low = r_low > val.R ? val.R : r_low;
                        g_low = g_low > val.G ? val.G : g_low;

                        alpha_a = alpha_a < val.A ? val.A : alpha_a;
                        alpha_b = alpha_b > val.A ? val.A : alpha_b;
                    }
                }
            }

            if (alpha_a == 0)
                alpha_a = 1;


            if (alpha_b > alpha_a)
            {
                alpha_a = alpha_b;
                alpha_b = alpha_a;
            }


            if (alpha_a == alpha_b)
            {
                alpha_b--;
            }

            color_a = RGB565.FromRGB24(r_high, g_high, 0);
            color_b = RGB565.FromRGB24(r_low, g_low, 0);
        }

        /// <summary>
        /// Stores the RGB565 value low byte first at the current offset. That is block byte 0 for
        /// DXT1, or byte 8 for DXT5 once FillBlockAlpha has advanced offset.
        /// </summary>
        public void WriteFirstColor(RGB565 color)
        {
            this.dxt_data[offset] = color.Left;
            this.dxt_data[offset + 1] = color.Right;
        }

        public void WriteSecondColor(RGB565 color)
        {
            this.dxt_data[offset + 2] = color.Left;
            this.dxt_data[offset + 3] = color.Right;
        }

        /// <summary>
        /// The alpha endpoints sit at bytes 0 and 1 of a DXT5 block, so these calls must run before
        /// FillBlockAlpha moves offset.
        /// </summary>
        public void WriteFirstAlpha(byte value)
        {
            this.dxt_data[offset] = value;
        }

        public void WriteSecondAlpha(byte value)
        {
            this.dxt_data[offset + 1] = value;
        }

        /// <summary>
        /// Packs 16 three-bit indices into a 48-bit value, with pixel i at bits 3 * i. It stores
        /// that value as six little-endian bytes at block bytes 2-7, leaving offset at byte 8.
        /// Pixels outside src_rect take index 1, which decodes to the second alpha endpoint. The
        /// bytes are overwritten rather than ORed, so their earlier contents do not matter.
        /// </summary>
        public void FillBlockAlpha(Func<byte, long> GetByte)
        {
            offset += 2;

            long value = 0;

            for (int i = 0; i < 16; i++)
            {
                var x = i % 4 + block_x * 4 + this.src_rect.X;
                var y = i / 4 + block_y * 4 + this.src_rect.Y;

                if (x >= this.src_rect.Right || y >= this.src_rect.Bottom)
                {
                    value = value | (1L << (3 * i));
                    continue;
                }

                var c = this.src_data[x + (y * this.src_width)];
                value = value | GetByte(c.A) << (3 * i);
            }

            this.dxt_data[offset++] = (byte)(value);
            this.dxt_data[offset++] = (byte)(value >> 8);
            this.dxt_data[offset++] = (byte)(value >> 16);
            this.dxt_data[offset++] = (byte)(value >> 24);
            this.dxt_data[offset++] = (byte)(value >> 32);
            this.dxt_data[offset++] = (byte)(value >> 40);
        }

        /// <summary>
        /// Skips the 4 endpoint bytes, then fills one byte per block row, with pixel column i at
        /// bits 2 * i, advancing offset by one byte per row. Bits are ORed into dxt_data, so the
        /// index bytes must be zero beforehand to hold exactly these indices. Out-of-rect pixels
        /// add no bits, which leaves them at index 0 on a zeroed array.
        /// </summary>
        public void FillBlock(Func<Color, byte> GetByte)
        {
            offset += 4;

            for(int j = 0; j < 4; j++, offset++)
            {
                for (int i = 0; i < 4; i++)
                {
                    var x = i + block_x * 4 + this.src_rect.X;
                    var y = j + block_y * 4 + this.src_rect.Y;

                    if (x < this.src_rect.Right && y < this.src_rect.Bottom)
                    {
                        var c = this.src_data[x + (y * this.src_width)];
                        this.dxt_data[offset] |= (byte)(GetByte(c) << (i * 2));
                    }
                }
            }
        }

    }
}

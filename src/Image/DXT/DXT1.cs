/*
 * Holds a DXT1-compressed image as a raw byte array with 8 bytes per 4x4 block: two RGB565
 * endpoints, then four index bytes holding 2-bit indices, one byte per block row. The Write
 * methods encode a region of a source texture block by block through DXTWriteHelper, which chooses
 * endpoints and packs indices. GetPixels decodes the bytes back to colors, and GetTexture uploads
 * them to a GPU texture. SaveAsPng reads a Dxt1 texture back and writes it out as PNG through
 * GetPixels. Width and Height must be multiples of 4 so every block is whole.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.IO;
using Color = Microsoft.Xna.Framework.Color;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace JALVOTRO.Image.DXT
{
    public class DXT1
    {
        /// <summary>
        /// Blocks are stored row by row, so block (bx, by) starts at byte (bx + by * Width / 4) *
        /// 8.
        /// </summary>
        public byte[] Data { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// A 130x64 request throws before allocating because 130 is not a multiple of 4. The zeroed
        /// array matters because the Write methods OR index bits into it.
        /// </summary>
        public DXT1(int width, int height)
        {
            if (width % 4 != 0 || height % 4 != 0)
                throw new Exception("DXT size needs to be a multiples of 4");

            this.Width = width;
            this.Height = height;
            this.Data = new byte[GetByteSize(width, height)];
        }

        /// <summary>
        /// Keeps the given array itself rather than a copy, so writes change the caller's buffer.
        /// Its length is expected to be GetByteSize(width, height), since it is not compared here.
        /// </summary>
        public DXT1(byte[] data, int width, int height)
        {
            if (width % 4 != 0 || height % 4 != 0)
                throw new Exception("DXT size needs to be a multiples of 4");

            this.Width = width;
            this.Height = height;
            this.Data = data;
        }

        /// <summary>
        /// Images with a dimension of 8192 or more are uploaded in bands of 4096 rows. DXT1 uses
        /// half a byte per pixel, so a band starting at row y begins at byte y * Width / 2. For
        /// Width 8192 and Height 10000, the bands are rows 0-4096, 4096-8192 and 8192-10000, and
        /// the second starts at byte 16,777,216. 4096 is a multiple of 4, so every band starts on a
        /// block row.
        /// </summary>
        public Texture2D GetTexture(GraphicsDevice device)
        {
            var texture = Utility.GraphicsWrap.Get(device, this.Width, this.Height, SurfaceFormat.Dxt1);
            if (this.Width >= 8192 || this.Height >= 8192)
            {
                for (int y = 0; y < this.Height; y += 4096)
                {
                    int end = y + 4096;
                    if (end > this.Height)
                        end = this.Height;

                    int start_offset = (y * this.Width / 2);
                    int end_offset = (end * this.Width / 2);

                    Utility.GraphicsWrap.SetData(
                        texture,
                        new Rectangle(0, y, this.Width, (end - y)),
                        this.Data,
                        start_offset,
                        (end_offset - start_offset)
                    );
                }
            }
            else
            {
                Utility.GraphicsWrap.SetData(texture, new Rectangle(0, 0, this.Width, this.Height), this.Data, 0, this.Data.Length);
            }
            return texture;
        }

        /// <summary>
        /// Sets only the first endpoint of each 8-byte block, low byte first. The second endpoint
        /// and the index bytes keep their values, so with zeroed indices every pixel decodes to
        /// this color.
        /// </summary>
        public void Fill(RGB565 color)
        {
            for (int i = 0; i < this.Data.Length; i += 8)
            {
                this.Data[i] = color.Left;
                this.Data[i + 1] = color.Right;
            }
        }

        /// <summary>
        /// Decodes every block as four colors without checking which endpoint is larger. Indices 0
        /// and 1 pick the endpoints, and 2 and 3 pick the points one third and two thirds of the
        /// way between them via RGB565.Lerp.
        /// </summary>
        public Color[] GetPixels()
        {
            var result = new Color[this.Width * this.Height];
            int block_width = this.Width / 4;
            int block_height = this.Height / 4;

            for (int x_block = 0; x_block < block_width; x_block++)
            {
                for (int y_block = 0; y_block < block_height; y_block++)
                {
                    // Reading the two little-endian endpoints advances offset to the block's four
                    // index bytes.
                    int offset = (x_block + (y_block * block_width)) * 8;

                    RGB565 color_a = new RGB565((ushort)(this.Data[offset++] + (this.Data[offset++] << 8)));
                    RGB565 color_b = new RGB565((ushort)(this.Data[offset++] + (this.Data[offset++] << 8)));

                    for (int i = 0; i < 16; i++)
                    {
                        // Pixel i of a block sits at column i % 4 and row i / 4, and its index is
                        // in index byte i / 4 at bits 2 * (i % 4). For i = 6 that is row 1, column
                        // 2, bits 4-5 of the second index byte.
                        int pixel_offset = i % 4 + x_block * 4 + (i / 4 + y_block * 4) * this.Width;
                        var value = (byte)(
                            (Data[offset + (i / 4)] & (3 << (i % 4 * 2))) >> i % 4 * 2
                        );

                        switch (value)
                        {
                            case 0:
                                result[pixel_offset] = color_a;
                                break;
                            case 1:
                                result[pixel_offset] = color_b;
                                break;
                            case 2:
                                result[pixel_offset] = RGB565.Lerp(color_a, color_b, 0.33f);
                                break;
                            case 3:
                                result[pixel_offset] = RGB565.Lerp(color_a, color_b, 0.66f);
                                break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes one block per 4x4 tile of src_rect with a white first endpoint and indices taken
        /// from each pixel's alpha via GetShadowByte. The second endpoint bytes are left as they
        /// are, so fully opaque pixels decode to whatever endpoint is already there and transparent
        /// ones decode to white.
        /// </summary>
        public void WriteShadow(Drawing.TextureData src, Rectangle src_rect, Point dst)
        {
            var helper = new DXTWriteHelper(src, src_rect, dst, this.Data, this.Width);

            RGB565 color_a = Color.White;


            for (int x_block = 0; x_block < helper.block_width; x_block++)
            {
                for (int y_block = 0; y_block < helper.block_height; y_block++)
                {
                    helper.GetOffsetDXT1(x_block, y_block);
                    helper.WriteFirstColor(color_a);
                    helper.FillBlock(color => GetShadowByte(color.A));
                }
            }
        }

        /// <summary>
        /// Uses the caller's endpoints for every block instead of deriving them per block, so the
        /// four-entry palette is computed once, before the loop.
        /// </summary>
        public void WriteWithPredefinedColors(Drawing.TextureData src, Rectangle src_rect, Point dst, RGB565 color_a, RGB565 color_b)
        {
            var helper = new DXTWriteHelper(src, src_rect, dst, this.Data, this.Width);

            // These are palette entries 2 and 3 in the order GetPixels decodes them: one third and
            // two thirds of the way from color_a to color_b.
            RGB565 _color_c = RGB565.Blend(color_a, color_b, 0.33f);
            RGB565 _color_d = RGB565.Blend(color_a, color_b, 0.66f);

            for (int x_block = 0; x_block < helper.block_width; x_block++)
            {
                for (int y_block = 0; y_block < helper.block_height; y_block++)
                {
                    helper.GetOffsetDXT1(x_block, y_block);
                    helper.WriteFirstColor(color_a);
                    helper.WriteSecondColor(color_b);
                    helper.FillBlock(color => GetClosestColorByte(color, color_a, color_b, _color_c, _color_d));
                }
            }
        }

        /// <summary>
        /// GetOffsetDXT1 must come first for each block because it sets the offset and block
        /// position that the other helper calls read. Endpoints come from the block's per-channel
        /// maximum and minimum, and each pixel is then mapped to its nearest palette entry.
        /// </summary>
        public void Write(Drawing.TextureData src, Rectangle src_rect, Point dst)
        {
            var helper = new DXTWriteHelper(src, src_rect, dst, this.Data, this.Width);

            for (int x_block = 0; x_block < helper.block_width; x_block++)
            {
                for (int y_block = 0; y_block < helper.block_height; y_block++)
                {
                    helper.GetOffsetDXT1(x_block, y_block);
                    // color_a gathers the channel maxima, so its 16-bit value is never below
                    // color_b's. When the two differ, this is the order the DXT1 format reads as
                    // four-color mode.
                    helper.GetBlockColors(out RGB565 color_a, out RGB565 color_b);

                    RGB565 _color_c = RGB565.Blend(color_a, color_b, 0.33f);
                    RGB565 _color_d = RGB565.Blend(color_a, color_b, 0.66f);

                    helper.WriteFirstColor(color_a);
                    helper.WriteSecondColor(color_b);
                    helper.FillBlock(color => GetClosestColorByte(color, color_a, color_b, _color_c, _color_d));
                }
            }
        }

        /// <summary>
        /// Uses 8 bytes per 16 pixels, or half a byte per pixel, so 256x128 gives 16384.
        /// </summary>
        public static int GetByteSize(int width, int height)
        {
            return width * height / 2;
        }

        /// <summary>
        /// Returns without writing when the texture is not Dxt1. The three-argument Rgba32
        /// constructor makes every output pixel opaque, and FileMode.Create replaces an existing
        /// file.
        /// </summary>
        public static void SaveAsPng(Texture2D texture, string name)
        {
            if (texture.Format != SurfaceFormat.Dxt1)
                return;

            var data = new byte[GetByteSize(texture.Width, texture.Height)];
            texture.GetData(data);
            var dxt = new DXT1(data, texture.Width, texture.Height);

            var dxtPixels = dxt.GetPixels();
            var write_pixels = new Rgba32[texture.Width * texture.Height];
            for (int i = 0; i < dxtPixels.Length; i++)
            {
                write_pixels[i] = new Rgba32(
                    dxtPixels[i].R,
                    dxtPixels[i].G,
                    dxtPixels[i].B
                );
            }

            using (var image = SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(write_pixels, texture.Width, texture.Height))
            {
                using (var fileStream = new FileStream(name, FileMode.Create))
                {
                    image.SaveAsPng(fileStream);
                }
            }
        }

        /// <summary>
        /// Scores each palette entry with RGB565.Difference and returns the index of the smallest
        /// score. The strict comparison keeps the lower index on ties, so scores {10, 4, 4, 20}
        /// give 1, and a block whose four entries are equal maps every pixel to 0.
        /// </summary>
        public static byte GetClosestColorByte(RGB565 color, RGB565 a, RGB565 b, RGB565 c, RGB565 d)
        {
            // The four scores live on the stack, so this per-pixel call allocates nothing on the
            // heap.
            Span<float> diffs = stackalloc float[4];
            diffs[0] = RGB565.Difference(color, a);
            diffs[1] = RGB565.Difference(color, b);
            diffs[2] = RGB565.Difference(color, c);
            diffs[3] = RGB565.Difference(color, d);

            byte value = 0;
            for (byte i = 1; i < diffs.Length; i++)
            {
                if (diffs[value] > diffs[i])
                    value = i;
            }

            return value;
        }

        /// <summary>
        /// Sorts alpha into four bands of width 85, shifted by 40. Alpha 0-44 gives index 0 (first
        /// endpoint), 45-129 index 2, 130-214 index 3, and 215-255 index 1 (second endpoint), so
        /// rising alpha moves toward the second endpoint. Alpha 100 gives 140 / 85 = 1, which is
        /// index 2. For a byte the quotient is at most 3, so the return after the switch is never
        /// reached.
        /// </summary>
        public static byte GetShadowByte(byte alpha)
        {
            switch ((alpha + 40) / 85)
            {
                case 0: return 0;
                case 1: return 2;
                case 2: return 3;
                case 3: return 1;
            }

            return 0;
        }
    }
}

/*
 * Holds a DXT5-compressed image with 16 bytes per 4x4 block. Each block has two alpha endpoints
 * and 48 bits of 3-bit alpha indices, followed by a DXT1-style color part of two RGB565 endpoints
 * and four index bytes. Write and WriteShape encode a source region through DXTWriteHelper, doing
 * the alpha half first because FillBlockAlpha moves the helper's offset onto the color part.
 * GetPixels decodes both halves, GetTexture uploads the bytes, and SaveAsPng writes a Dxt5 texture
 * to PNG with its alpha. Color matching reuses DXT1.GetClosestColorByte.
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
    public class DXT5
    {
        /// <summary>
        /// Blocks are stored row by row, so block (bx, by) starts at byte (bx + by * Width / 4) *
        /// 16.
        /// </summary>
        public byte[] Data { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// Throws for sizes not divisible by 4. The zeroed array matters because FillBlock ORs
        /// color index bits into it.
        /// </summary>
        public DXT5(int width, int height)
        {
            if (width % 4 != 0 || height % 4 != 0)
                throw new Exception("DXT size needs to be a multiples of 4");

            this.Width = width;
            this.Height = height;
            this.Data = new byte[GetByteSize(width, height)];
        }

        /// <summary>
        /// Keeps the given array itself rather than a copy. Its length is expected to be
        /// GetByteSize(width, height), which is width * height bytes.
        /// </summary>
        public DXT5(byte[] data, int width, int height)
        {
            if (width % 4 != 0 || height % 4 != 0)
                throw new Exception("DXT size needs to be a multiples of 4");

            this.Width = width;
            this.Height = height;
            this.Data = data;
        }

        /// <summary>
        /// Uses the same 4096-row banding as DXT1.GetTexture, but DXT5 uses one byte per pixel, so
        /// a band starting at row y begins at byte y * Width. For Width 8192, the second band
        /// starts at byte 33,554,432.
        /// </summary>
        public Texture2D GetTexture(GraphicsDevice device)
        {
            var texture = Utility.GraphicsWrap.Get(device, this.Width, this.Height, SurfaceFormat.Dxt5);
            if (this.Width >= 8192 || this.Height >= 8192)
            {
                for (int y = 0; y < this.Height; y += 4096)
                {
                    int end = y + 4096;
                    if (end > this.Height)
                        end = this.Height;

                    int start_offset = (y * this.Width);
                    int end_offset = (end * this.Width);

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
        /// Sets only the first alpha endpoint of each block to 1. Where the rest of a block is
        /// still zero, indices 0 select that endpoint, so every pixel decodes to alpha 1 out of
        /// 255.
        /// </summary>
        public void FillAlpha()
        {
            for (int i = 0; i < this.Data.Length; i += 16)
            {
                this.Data[i] = 1;
            }
        }

        /// <summary>
        /// For each block, GetOffsetDXT5 sets the position and GetBlockColorsAlpha derives color
        /// and alpha endpoints from the block's extremes. The alpha endpoints and indices are
        /// written at the block start, and the color part follows at byte 8.
        /// </summary>
        public void Write(Drawing.TextureData src, Rectangle src_rect, Point dst)
        {
            var helper = new DXTWriteHelper(src, src_rect, dst, this.Data, this.Width);

            for (int x_block = 0; x_block < helper.block_width; x_block++)
            {
                for (int y_block = 0; y_block < helper.block_height; y_block++)
                {
                    helper.GetOffsetDXT5(x_block, y_block);


                    // Alpha

                    helper.GetBlockColorsAlpha(
                        out RGB565 color_a,
                        out RGB565 color_b,
                        out byte alpha_a,
                        out byte alpha_b
                    );

                    // The alpha endpoints go at bytes 0 and 1 while offset still points at the
                    // block start. FillBlockAlpha then moves offset to byte 8, which is where
                    // WriteFirstColor and FillBlock expect it.
                    helper.WriteFirstAlpha(alpha_a);
                    helper.WriteSecondAlpha(alpha_b);
                    helper.FillBlockAlpha(alpha => GetClosestAlphaByte(alpha, alpha_a, alpha_b));


                    // RGB565

                    RGB565 _color_c = RGB565.Blend(color_a, color_b, 0.33f);
                    RGB565 _color_d = RGB565.Blend(color_a, color_b, 0.66f);

                    // The color half uses the DXT1 layout, starting at block byte 8.
                    helper.WriteFirstColor(color_a);
                    helper.WriteSecondColor(color_b);
                    helper.FillBlock(color => DXT1.GetClosestColorByte(color, color_a, color_b, _color_c, _color_d));
                }
            }
        }

        /// <summary>
        /// Works like Write, except the endpoints come from GetBlockColorsRGAlpha, which ignores
        /// blue and sets it to 0 in both color endpoints. Each pixel's own blue still counts when
        /// it is matched against the palette.
        /// </summary>
        public void WriteShape(Drawing.TextureData src, Rectangle src_rect, Point dst)
        {
            var helper = new DXTWriteHelper(src, src_rect, dst, this.Data, this.Width);

            for (int x_block = 0; x_block < helper.block_width; x_block++)
            {
                for (int y_block = 0; y_block < helper.block_height; y_block++)
                {
                    helper.GetOffsetDXT5(x_block, y_block);


                    // Alpha

                    helper.GetBlockColorsRGAlpha(
                        out RGB565 color_a,
                        out RGB565 color_b,
                        out byte alpha_a,
                        out byte alpha_b
                    );

                    helper.WriteFirstAlpha(alpha_a);
                    helper.WriteSecondAlpha(alpha_b);
                    helper.FillBlockAlpha(alpha => GetClosestAlphaByte(alpha, alpha_a, alpha_b));


                    // RGB565

                    RGB565 _color_c = RGB565.Blend(color_a, color_b, 0.33f);
                    RGB565 _color_d = RGB565.Blend(color_a, color_b, 0.66f);

                    helper.WriteFirstColor(color_a);
                    helper.WriteSecondColor(color_b);
                    helper.FillBlock(color => DXT1.GetClosestColorByte(color, color_a, color_b, _color_c, _color_d));
                }
            }
        }

        /// <summary>
        /// Decodes each block in this layout: alpha endpoints at bytes 0-1, the alpha index field
        /// at bytes 2-7, color endpoints at 8-11 and color index rows at 12-15. Colors decode as in
        /// DXT1.GetPixels, and alpha always uses the eight-value form regardless of endpoint order.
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
                    int offset = (x_block + (y_block * block_width)) * 16;

                    byte a0 = this.Data[offset++];
                    byte a1 = this.Data[offset++];
                    // Six little-endian bytes hold 16 three-bit indices, with pixel i's index at
                    // bits 3 * i. Pixel 5's index occupies bits 15-17, which span bytes 1 and 2 of
                    // the field.
                    long alpha_indices =
                        (Data[offset++]) +
                        ((long)Data[offset++] << 8) +
                        ((long)Data[offset++] << 16) +
                        ((long)Data[offset++] << 24) +
                        ((long)Data[offset++] << 32) +
                        ((long)Data[offset++] << 40);


                    RGB565 color_a = new RGB565((ushort)(this.Data[offset++] + (this.Data[offset++] << 8)));
                    RGB565 color_b = new RGB565((ushort)(this.Data[offset++] + (this.Data[offset++] << 8)));

                    for (int i = 0; i < 16; i++)
                    {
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

                        
                        value = (byte)((alpha_indices >> (i * 3)) & 7);
                        switch(value)
                        {
                            case 0:
                                result[pixel_offset].A = a0;
                                break;
                            case 1:
                                result[pixel_offset].A = a1;
                                break;
                            default:
                                // The expression (8 - v) * (a0 - a1) / 7 + a1 equals ((8 - v) * a0
                                // + (v - 1) * a1) / 7, truncated to a byte. For a0 = 255, a1 = 0
                                // and v = 4 it gives 4 * 255 / 7 = 145.
                                result[pixel_offset].A = (byte)(((float)(8 - value) * (float)(a0 - a1) / 7.0f) + a1);
                                break;
                        }
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Uses 16 bytes per 16 pixels, or one byte per pixel, so 256x128 gives 32768.
        /// </summary>
        public static int GetByteSize(int width, int height)
        {
            return width * height;
        }

        /// <summary>
        /// Returns without writing unless the texture is Dxt5. Unlike DXT1.SaveAsPng, it carries
        /// each pixel's decoded alpha into the PNG.
        /// </summary>
        public static void SaveAsPng(Texture2D texture, string name)
        {
            if (texture.Format != SurfaceFormat.Dxt5)
                return;

            var data = new byte[GetByteSize(texture.Width, texture.Height)];
            texture.GetData(data);
            var dxt = new DXT5(data, texture.Width, texture.Height);

            var dxtPixels = dxt.GetPixels();
            var write_pixels = new Rgba32[texture.Width * texture.Height];
            for (int i = 0; i < dxtPixels.Length; i++)
            {
                write_pixels[i] = new Rgba32(
                    dxtPixels[i].R,
                    dxtPixels[i].G,
                    dxtPixels[i].B, 
                    dxtPixels[i].A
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
        /// Rounds alpha onto a 0-7 scale between alpha_b and alpha_a, then converts the step to the
        /// index that decodes closest to it. Step 7 maps to index 0 (alpha_a), step 0 to index 1
        /// (alpha_b), and any step t in between to index 8 - t, which GetPixels expands to (t *
        /// alpha_a + (7 - t) * alpha_b) / 7. For alpha_a 255, alpha_b 0 and alpha 128, t =
        /// (int)(3.51 + 0.5) = 4, giving index 4. The long return lets FillBlockAlpha shift the
        /// index by up to 45 bits.
        /// </summary>
        public static long GetClosestAlphaByte(int alpha, byte alpha_a, byte alpha_b)
        {
            alpha -= alpha_b;
            alpha = (int)((float)alpha / (float)(alpha_a - alpha_b) * 7 + 0.5f);
            if (alpha == 7)
                return 0;
            if (alpha == 0)
                return 1;

            return 8 - alpha;
        }
    }
}

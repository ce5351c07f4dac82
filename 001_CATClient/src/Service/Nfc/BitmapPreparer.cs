/*
 * Turns a bitmap into two packed planes with one bit per pixel. PrepareBitmap reads the pixels
 * twice and keeps one copy untouched. In the other copy it recolours every pixel that is not
 * strongly red to opaque white, and reduces red pixels inside a red patch to pure red.
 * GetImageHalfs then walks a 200 by 200 grid and packs eight pixels into each byte: one plane
 * marks white pixels of the untouched copy, the other marks prepared pixels whose blue channel is
 * below 128. The event-argument type carries a status text, a StatusType and debug text, all set
 * once in its constructor.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PrinoVan.Enums;

namespace PrinoVan.Service.Nfc
{
    public class StatusChangedEventArgs : EventArgs
    {
        public string Status { get; }

        public StatusType StatusType { get; }

        public string DebugInfo { get; }

        public StatusChangedEventArgs(string status, StatusType statusType, string debugInfo)
        {
            Status = status;
            StatusType = statusType;
            DebugInfo = debugInfo;
        }
    }

    public static class BitmapPreparer
    {
        /// <summary>
        /// Indexing by i + 200 * y treats each row as 200 pixels, so the bitmap is expected to be
        /// 200 pixels wide and at least 200 tall. Only the first 5000 bytes of each array (200 rows
        /// of 25 bytes) are written, and the rest stay zero.
        /// </summary>
        public static void GetImageHalfs(Bitmap bitmap, out byte[] firstHalf, out byte[] secondHalf)
        {
            var bitmapData = PrepareBitmap(bitmap, out int[] originalBitmapPixels);

            firstHalf = new byte[58080];
            secondHalf = new byte[58080];

            for (int y = 0; y < 200; y++)
            {
                for (byte x = 0; x < 25; x++)
                {
                    byte tmp1 = 0;
                    byte tmp2 = 0;
                    for (byte z = 0; z < 8; z++)
                    {
                        // Each bit is shifted left before the next one is added, so the leftmost
                        // pixel of a group ends in the high bit. If only z = 0 matches, the byte
                        // is 0x80, and if only z = 7 matches, it is 0x01.
                        tmp1 = (byte)(tmp1 << 1);
                        tmp2 = (byte)(tmp2 << 1);
                        int i = z + (x * 8);
                        // -1 is 0xFFFFFFFF, opaque white, so this plane marks exactly the pure
                        // white pixels of the unprocessed image.
                        if (originalBitmapPixels[i + 200 * y] == -1)
                        {
                            tmp1 |= 1;
                        }
                        // Masking with 255 keeps the blue byte. A pixel rewritten to red by
                        // PrepareBitmap has blue 0 and sets the bit, and a pixel turned white has
                        // blue 255 and leaves it clear.
                        if ((bitmapData[i + y * 200] & 255) < 128)
                        {
                            tmp2 |= 1;
                        }
                    }
                    firstHalf[25 * y + x] = tmp1;
                    secondHalf[25 * y + x] = tmp2;
                }
            }
        }

        /// <summary>
        /// Returns the prepared pixels in row-major ARGB order and hands back an untouched copy
        /// through originalBitmapPixels.
        /// </summary>
        static int[] PrepareBitmap(Bitmap bitmap, out int[] originalBitmapPixels)
        {
            originalBitmapPixels = GetPixels(bitmap);

            int bitmapWidth = bitmap.Width;
            int bitmapHeight = bitmap.Height;
            int[] bitmapData = GetPixels(bitmap);
            int[] redPixels = new int[bitmapWidth * bitmapHeight];
            int[] greenPixels = new int[bitmapWidth * bitmapHeight];
            int[] bluePixels = new int[bitmapWidth * bitmapHeight];
            int[] distancePixels = new int[bitmapWidth * bitmapHeight];
            int[] colorPixels = new int[bitmapWidth * bitmapHeight];
            int[] resultPixels = new int[bitmapWidth * bitmapHeight];

            for (int y = 0; y < bitmapHeight; y++)
            {
                for (int x = 0; x < bitmapWidth; x++)
                {
                    int i = bitmapWidth * y + x;
                    int color = bitmapData[i];

                    redPixels[i] = (0xff0000 & color) >> 16;
                    greenPixels[i] = (0xff00 & color) >> 8;
                    bluePixels[i] = 0xff & color;
                }
            }

            // The test reads the right, upper-right, upper and upper-left neighbours, so y starts
            // at 1 and x stops one short of either edge. Row 0 and the first and last column keep
            // their original colour.
            for (int y = 1; y < bitmapHeight; y++)
            {
                for (int x = 1; x < bitmapWidth - 1; x++)
                {
                    int tmp = 0xFF;
                    int j = bitmapWidth * y + x;
                    // A pixel counts as red when R > 150, G < 150 and B < 200. It is rewritten
                    // only if all four neighbours are red as well; a red pixel that fails any
                    // neighbour test keeps its original value.
                    if (redPixels[j] > 150 && greenPixels[j] < 150 && bluePixels[j] < 200)
                    {
                        tmp = redPixels[j + 1];
                        if (greenPixels[j + 1] < 150 && tmp > 150 && bluePixels[j + 1] < 200)
                        {
                            int index = y - 1;
                            tmp = redPixels[(bitmapWidth * index) + x + 1];
                            if (greenPixels[(bitmapWidth * index) + x + 1] < 150 && tmp > 150 && bluePixels[(bitmapWidth * index) + x + 1] < 200)
                            {
                                tmp = redPixels[bitmapWidth * index + x];
                                if (greenPixels[bitmapWidth * index + x] < 150 && tmp > 150 && bluePixels[bitmapWidth * index + x] < 200)
                                {
                                    tmp = redPixels[bitmapWidth * index + x - 1];
                                    if (greenPixels[bitmapWidth * index + x - 1] < 150 && tmp > 150 && bluePixels[bitmapWidth * index + x - 1] < 200)
                                    {
                                        // -16777216 is 0xFF000000, so this builds an opaque pixel
                                        // with the upper-left neighbour's red value and zero green
                                        // and blue. For example, an upper-left red of 200 gives
                                        // 0xFFC80000.
                                        bitmapData[j] = (tmp << 0x10) | -16777216 | (0 << 8) | 0;
                                        colorPixels[j] = -16777216;
                                        distancePixels[j] = bitmapData[j];
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        bitmapData[j] = -1;
                        colorPixels[j] = bitmapData[j];
                        distancePixels[j] = 255;
                    }
                    resultPixels[j] = tmp;
                }
            }

            // The working pixels are written into a new 32bpp ARGB bitmap and read back, so the
            // caller gets what that bitmap holds. The bitmap is disposed on return.
            using var newBitmap = new Bitmap(bitmapWidth, bitmapHeight, PixelFormat.Format32bppArgb);
            SetPixels(newBitmap, bitmapData);
            return GetPixels(newBitmap);
        }

        static int[] GetPixels(Bitmap bitmap)
        {
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            IntPtr Iptr = bitmapData.Scan0;
            // In 32bpp ARGB memory, each pixel takes 4 bytes in the order blue, green, red, alpha,
            // so pixel i starts at offset i * 4.
            int bytes = Math.Abs(bitmapData.Stride) * bitmap.Height;
            byte[] rgbValues = new byte[bytes];
            Marshal.Copy(Iptr, rgbValues, 0, bytes);
            bitmap.UnlockBits(bitmapData);

            var pixels = new int[bitmap.Width * bitmap.Height];

            for (int i = 0; i < pixels.Length; i++)
            {
                int red = rgbValues[i * 4 + 2];
                int green = rgbValues[i * 4 + 1];
                int blue = rgbValues[i * 4 + 0];
                int alpha = rgbValues[i * 4 + 3];

                // Shifting alpha 255 into the top byte makes the int negative, which is why opaque
                // white equals -1.
                pixels[i] = alpha << 24 | red << 16 | green << 8 | blue;
            }

            return pixels;
        }

        /// <summary>
        /// Sets pixels to bitmap based in 32bppArgb format
        /// </summary>
        /// <param name="bitmap">Bitmap that is in 32bppArgb format</param>
        /// <param name="pixels">Pixels in int[]</param>
        static void SetPixels(Bitmap bitmap, int[] pixels)
        {
            var i = 0;

            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    // Pixels are consumed in row-major order, so the array must hold at least
                    // Width * Height values.
                    var color = Color.FromArgb(pixels[i++]);
                    bitmap.SetPixel(x, y, color);
                }
            }
        }
    }
}

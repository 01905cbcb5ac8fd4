using RentaRa.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace RentaRa.Services
{
    /// <summary>
    /// Raw frames are row-major ushort arrays and 8-bit frames are byte arrays. Display buffers
    /// hold one uint per pixel in Bgr32 order, with blue in the low byte.
    /// </summary>
    internal static class ImageProcessingService
    {
        public static BitmapSource InvertGrayscaleBmap(BitmapSource source)
        {
            WriteableBitmap w = new WriteableBitmap(source);

            // get bits per pixel and calculate stride manually since WPF cant do grayscale16
            int stride = w.Format.BitsPerPixel / 8 * w.PixelWidth;
            int height = w.PixelHeight;
            int width = w.PixelWidth;

            // calculate the array size manually for stride
            byte[] pixels = new byte[height * stride];

            // get the pixel data from bitmapsource of calculated size
            w.CopyPixels(pixels, stride, 0);
            

            // flip colors
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (byte)(255 - pixels[i]);
            }

            // set the pixel data
            w.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
            return w;
        }

        public static BitmapSource Rotate180Bitmap(BitmapSource source)
        {
            return new TransformedBitmap(source, new RotateTransform(180));
        }

        /// <summary>
        /// Changes data in place. Each pixel is two little-endian bytes holding a 12-bit value.
        /// Shifting by 4 fills 16 bits, so 0x0FFF becomes 0xFFF0. data must hold width*height*2
        /// bytes.
        /// </summary>
        public static BitmapSource Raw2GrayscaleBitmap(byte[] data, int width, int height)
        {
            // swap bits
            for (int i = 0; i < data.Length; i += 2)
            {
                // combine bytes into a short
                ushort temp = (ushort)((data[i + 1] << 8) | data[i]);

                // convert to 16 bit from raw 12 bit
                temp <<= 4;

                // split bytes back up
                data[i] = (byte)(temp & 0xFF);
                data[i + 1] = (byte)(temp >> 8);
            }

            // create bitmap from the bytearray of 16bit pixels
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray16, null, data, width * 2);
        }

        /// <summary>
        /// Builds each ushort from stride/width bytes. With isLittleEndian the last byte of the
        /// group is shifted in first and ends up most significant, so bytes 0x34, 0x12 give 0x1234.
        /// </summary>
        public static ushort[] ByteArrayToUInt16Raw(byte[] data, int width, int height, int stride, bool isLittleEndian)
        {
            ushort[] output = new ushort[width * height];

            // caluclate bytes per pixel according to bitsperpixel and width
            int bytesPerPixel = stride / width;

            // process bytes into output
            for (int i = 0, j = 0; i < data.Length; i += bytesPerPixel, j++)
            {
                output[j] = 0;
                if (isLittleEndian)
                {
                    for (int k = i + bytesPerPixel - 1; k >= i; k--)
                    {
                        output[j] <<= 8;
                        output[j] += data[k];
                    }
                }
                else
                {
                    for (int k = i; k < i + bytesPerPixel; k++)
                    {
                        output[j] <<= 8;
                        output[j] += data[k];
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Counts values into 256 bins for Gray8 or 65536 bins for Gray16. Other formats throw.
        /// </summary>
        public static int[] CalcGrayscaleBitmapHistogram(BitmapSource source)
        {
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            int stride = width * (source.Format.BitsPerPixel / 8);
            byte[] rgb = new byte[height * stride];
            source.CopyPixels(rgb, stride, 0);
            int[] data = new int[source.Format.BitsPerPixel == 16 ? (1 << 16) : (1 << 8)];

            if (source.Format == PixelFormats.Gray8)
            {
                for (int x = 0; x < rgb.Length; x++)
                {
                    data[rgb[x]]++;
                }
            }
            else if (source.Format == PixelFormats.Gray16)
            {
                // values are returned in little-endian order: least significant bytes first
                for (int x = 0; x < rgb.Length; x += 2)
                {
                    ushort val = (ushort)(rgb[x] | (rgb[x + 1] << 8));
                    data[val]++;
                }
            }
            else
            {
                throw new ArgumentException(String.Format("Invalid bitmap pixel format {0}", source.Format));
            }

            return data;
        }

        /// <summary>
        /// Converts a system.drawing.bitmap to 16bit grayscale pixels
        /// </summary>
        /// <param name="bmp"></param>
        /// <param name="bitsPerPixel"></param>
        /// <returns></returns>
        internal static ushort[] GrayscaleBitmapToUint16(Bitmap bmp, out int bitsPerPixel)
        {
            // Only 24- and 48-bit formats are accepted. The red channel stands for the gray value.
            bitsPerPixel = Image.GetPixelFormatSize(bmp.PixelFormat);
            if (bitsPerPixel != 24 && bitsPerPixel != 48)
            {
                throw new ArgumentException(String.Format("Unsupported image bits per pixel: {0}", bitsPerPixel));
            }
            ushort[] output = new ushort[bmp.Width * bmp.Height];

            for (int y = 0; y < bmp.Height; y++)
            {
                for (int x = 0; x < bmp.Width; x++)
                {
                    System.Drawing.Color col = bmp.GetPixel(x, y);
                    // GetPixel gives 8 bits a channel, so scale it up to the depth reported below
                    output[y * bmp.Width + x] = (ushort)(col.R << (bitsPerPixel / 3 - 8));
                }
            }

            // Report the depth per channel: 24 gives 8 and 48 gives 16, matching the shift applied
            // above.
            bitsPerPixel = bitsPerPixel / 3;
            return output;
        }

        /// <summary>
        /// Converts a grayscale image from UInt16 to 8 bit
        /// </summary>
        /// <param name="image">An array containing the images bits</param>
        /// <param name="bitsPerPixel">The pixel depth of the source image</param>
        /// <returns></returns>
        public static byte[] ConvertTo8BitGrayscale(ushort[] image, int bitsPerPixel)
        {
            byte[] converted = new byte[image.Length];

            for (int i = 0; i < image.Length; i++)
            {
                // shift left/right depending on bit depth to convert to 8 bit
                if (bitsPerPixel > 8)
                {
                    // Keeps the top 8 bits of the stated depth, so 12-bit 0xABC becomes 0xAB.
                    converted[i] = (byte)(image[i] >> bitsPerPixel - 8);
                }
                else
                {
                    // Shallower depths are shifted up, so 6-bit 63 becomes 252.
                    converted[i] = (byte)(image[i] << 8 - bitsPerPixel);
                }
            }

            return converted;
        }

        /// <summary>
        /// Paints each bad pixel pure red (0x00FF0000 in Bgr32). Coordinates are indexed with the
        /// map's Width, which must match the image width.
        /// </summary>
        internal static uint[] ApplyBadPixelsToGrayscale8Bit(byte[] image8Bit, BadPixelMap bpMap)
        {
            // apply grayscale image to rgba 
            uint[] output = Grayscale8BitToBGRARaw(image8Bit);

            // add bad pixels in red
            foreach (BadPixel bp in bpMap.Pixels)
            {
                // convert 2D coordinates to 1D index of output data
                int idx = bp.Y*bpMap.Width + bp.X;
                output[idx] = (255 << 16);
            }

            return output;
        }

        /// <summary>
        /// Reversing a row-major buffer equals a 180-degree rotation, because pixel (0,0) trades
        /// places with the last pixel. With an odd length the middle pixel stays put.
        /// </summary>
        internal static void RotateRGBARaw(uint[] output)
        {
            // swap bytes front to back (makes up for coordinate shenanigans)
            for (int i = 0; i < output.Length / 2; i++)
            {
                int mirror = output.Length - i - 1;
                uint temp = output[mirror];
                output[mirror] = output[i];
                output[i] = temp;
            }
        }

        public static BitmapSource BGRARawtoBitmapSource(uint[] output, int width, int height)
        {
            // Bgr32 ignores the top byte, so the zero alpha left by the converters does not make
            // pixels transparent.
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, output, width * 4);
        }

        internal static uint[] Grayscale8BitToBGRARaw(byte[] image)
        {
            uint[] output = new uint[image.Length];

            for (int i = 0; i < image.Length; i++)
            {
                // set all channels equally for grayscale colors
                output[i] = (uint)image[i] + ((uint)image[i] << 8) + ((uint)image[i] << 16);
            }

            return output;
        }

        /// <summary>
        /// Changes image in place. Values below min become 0 and values at or above max become 255.
        /// With min 50 and max 150, 100 maps to 50*255/100 = 127. When max is not above min, the
        /// middle branch is never reached, so there is no division by zero.
        /// </summary>
        public static void Strech8BitGrayscaleRaw(byte[] image, byte min, byte max)
        {
            for (int i = 0; i < image.Length; i++)
            {
                if (image[i] < min)
                {
                    image[i] = 0;
                }
                else if (image[i] >= max)
                {
                    image[i] = 255;
                }
                else
                {
                    image[i] = (byte)(((image[i] - min) * 255) / (max - min));
                }
            }
        }

        public static int[] Calculate8BitHistogram(byte[] image)
        {
            int[] output = new int[1 << 8];

            for (int i = 0; i < image.Length; i++)
            {
                output[image[i]]++;
            }
            return output;
        }

        public static void InvertColors8BitRaw(byte[] image8Bit)
        {
            for (int i = 0; i < image8Bit.Length; i++)
            {
                image8Bit[i] = (byte)~(image8Bit[i]);
            }
        }

        public static BitmapSource StretchGrayscaleBitmap(BitmapSource source, double min, double max)
        {
            WriteableBitmap w = new WriteableBitmap(source);

            // get bits per pixel and calculate stride manually since WPF cant do grayscale16
            int stride = w.Format.BitsPerPixel / 8 * w.PixelWidth;
            int height = w.PixelHeight;
            int width = w.PixelWidth;

            // calculate the array size manually for stride
            byte[] pixels = new byte[height * stride];

            // get the pixel data from bitmapsource of calculated size
            w.CopyPixels(pixels, stride, 0);

            // Stretched Gray16 values are written to the high byte with the low byte zeroed, so
            // the output has 256 levels.
            if (w.Format == PixelFormats.Gray16)
            {
                for (int i = 0; i < pixels.Length; i += 2)
                {
                    uint val = (uint)(pixels[i] + (pixels[i + 1] << 8));
                    if (val < min)
                    {
                        pixels[i] = 0;
                        pixels[i + 1] = 0;
                    }
                    else if (val > max)
                    {
                        pixels[i] = 0;
                        pixels[i + 1] = 255;
                    }
                    else
                    {
                        double temp = ((val - min) * 255) / (max - min);
                        pixels[i] = 0;
                        pixels[i + 1] = (byte)temp;
                    }
                }

                return BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray16, null, pixels, stride);
            }
            else if (w.Format == PixelFormats.Gray8)
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    if (pixels[i] < min)
                    {
                        pixels[i] = 0;
                    }
                    else if (pixels[i] > max)
                    {
                        pixels[i] = 255;
                    }
                    else
                    {
                        pixels[i] = (byte)(((pixels[i] - min) * 255) / (max - min));
                    }
                }

                return BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, pixels, stride);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Q13 fixed point: out = (in*gain + offset*8192) / 8192, truncated toward zero. Gain 8192
        /// with offset 0 leaves a pixel unchanged. For in 1000, gain 9011 and offset -50: (9011000
        /// - 409600) / 8192 = 1049.97, which truncates to 1049. Results are clamped to
        /// 0..2^bitsPerPixel - 1.
        /// </summary>
        public static ushort[] ApplyNucToRaw(ushort[] image, ushort[] gain, ushort[] offset, int width, int height, int bitsPerPixel)
        {
            // calculate the bit mask
            ushort bitmask = (ushort)((1 << bitsPerPixel) - 1);

            // define min value
            ushort min = 0;

            // create output array
            ushort[] output = new ushort[image.Length];

            // apply formula per pixel
            for (int i = 0; i < image.Length; i++)
            {
                // Offsets hold a signed short bit pattern, so 0xFFCE reads as -50.
                short o = (short)offset[i];
                int result = (int)((image[i] * (double)gain[i] + (o * (1 << 13))) / (1 << 13));

                // apply bit constraints
                if (result > bitmask)
                {
                    result = bitmask;
                }
                else if (result < 0)
                {
                    result = min;
                }

                // set output
                output[i] = (ushort)result;
            }
            return output;
        }

        /// <summary>
        /// Maps the gain factor linearly onto 0..255 between minGain and maxGain. Gain 1.0 with
        /// range 0.5..1.5 gives 127. An empty or inverted range makes everything at or above
        /// minGain white instead of dividing by zero.
        /// </summary>
        internal static uint[] CreateGainVisualizationRaw(ushort[] gain, double minGain, double maxGain)
        {
            byte[] image8Bit = new byte[gain.Length];

            for (int i = 0; i < gain.Length; i++)
            {
                // gain is Q13 fixed point (8192 = 1.0)
                double g = gain[i] / (double)(1 << 13);
                if (g < minGain)
                {
                    image8Bit[i] = 0;
                }
                else if (g > maxGain || maxGain <= minGain)
                {
                    image8Bit[i] = 255;
                }
                else
                {
                    image8Bit[i] = (byte)((g - minGain) * 255 / (maxGain - minGain));
                }
            }

            return Grayscale8BitToBGRARaw(image8Bit);
        }

        /// <summary>
        /// For 2-byte pixels this is the inverse of ByteArrayToUInt16Raw with isLittleEndian true.
        /// </summary>
        public static byte[] UInt16RawToByteArray(ushort[] data)
        {
            byte[] output = new byte[data.Length * 2];

            // write each pixel as a little endian 16 bit word
            for (int i = 0; i < data.Length; i++)
            {
                output[2 * i] = (byte)(data[i] & 0xFF);
                output[2 * i + 1] = (byte)(data[i] >> 8);
            }

            return output;
        }

        /// <summary>
        /// Per pixel, g = (meanHigh - meanLow) / (high - low), and the offset sends the low reading
        /// to meanLow. With means 1000 and 2000, a pixel reading 950 and 1950 gets g 1, gain 8192
        /// and offset 50. low and high must have the same length.
        /// </summary>
        public static void CalculateTwoPointNuc(ushort[] low, ushort[] high, out ushort[] gain, out ushort[] offset)
        {
            double meanLow = low.Average(v => (double)v);
            double meanHigh = high.Average(v => (double)v);
            gain = new ushort[low.Length];
            offset = new ushort[low.Length];

            // bring the low frame to its mean and the high frame to its mean
            for (int i = 0; i < low.Length; i++)
            {
                // a pixel that doesnt respond keeps unit gain
                double g = high[i] == low[i] ? 1 : (meanHigh - meanLow) / (high[i] - low[i]);
                // Factors of 8 or more saturate at 65535, and negative factors become 0.
                gain[i] = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(g * (1 << 13))));
                offset[i] = ToNucOffset(Math.Round(meanLow - g * low[i]));
            }
        }

        /// <summary>
        /// Keeps the gain and picks offsets so every pixel, once corrected, lands on the mean of
        /// the gain-scaled frame. For scaled 998.4 and mean 1000 the offset is ceiling(1.6) = 2,
        /// and ApplyNucToRaw gives 1000.4, which truncates to 1000.
        /// </summary>
        public static ushort[] CalculateOnePointNucOffset(ushort[] image, ushort[] gain)
        {
            // the frame corrected with the gain alone, and its mean
            double[] scaled = image.Select((v, i) => v * (double)gain[i] / (1 << 13)).ToArray();
            double mean = Math.Round(scaled.Average());
            ushort[] offset = new ushort[image.Length];

            for (int i = 0; i < image.Length; i++)
            {
                // round up so that the truncation in ApplyNucToRaw lands on the mean
                offset[i] = ToNucOffset(Math.Ceiling(mean - scaled[i]));
            }
            return offset;
        }

        /// <summary>
        /// Layout: all gain words, then all offset words, little endian, 2*width*height bytes each.
        /// This is the layout LoadSingleFileNUC splits in half.
        /// </summary>
        public static byte[] CreateDefaultNucFile(int width, int height)
        {
            // unit gain and zero offset
            ushort[] gain = Enumerable.Repeat((ushort)(1 << 13), width * height).ToArray();
            return UInt16RawToByteArray(gain).Concat(UInt16RawToByteArray(new ushort[width * height])).ToArray();
        }

        /// <summary>
        /// Clamps to -32768..32767 and keeps the bit pattern, so -50 is stored as 65486.
        /// </summary>
        private static ushort ToNucOffset(double value)
        {
            // offsets are stored as signed shorts
            return (ushort)(short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value));
        }

    }
}

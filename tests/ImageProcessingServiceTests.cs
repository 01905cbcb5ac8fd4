/*
 * Checks the static ImageProcessingService steps that take a frame from file bytes to a displayed
 * image. These cover reading 16-bit words, narrowing to 8-bit gray, building and applying gain and
 * offset correction (NUC), marking bad pixels, and the display transforms. Several tests
 * round-trip data through the byte converters, so the file layout is checked along with the
 * arithmetic.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using RentaRa.Models;
using RentaRa.Services;
using Xunit;

namespace RentaRa.Tests
{
    public class ImageProcessingServiceTests
    {
        /// <summary>
        /// Repeats the byte into the low three bytes of a uint, so 10 becomes 0x0A0A0A, the value a
        /// gray pixel takes.
        /// </summary>
        private static uint Gray(byte value)
        {
            return value * 0x010101u;
        }

        [Fact]
        public void OpenRaw_ReadsLittleEndian12BitWordsAndShiftsThemTo8Bit()
        {
            // one row of 640 pixels, as OnLoadRawImage reads it with a stride of width * 2 = 1280
            byte[] bytes = new byte[1280];
            // The low byte comes first, so 0xFF, 0x0F is 4095 and 0x10, 0x00 is 16.
            bytes[0] = 0xFF; bytes[1] = 0x0F;
            bytes[2] = 0x10; bytes[3] = 0x00;

            ushort[] raw = ImageProcessingService.ByteArrayToUInt16Raw(bytes, 640, 1, 1280, true);
            // Going from 12 bits to 8 bits drops the low four bits: 4095 >> 4 = 255 and 16 >> 4 =
            // 1.
            byte[] image = ImageProcessingService.ConvertTo8BitGrayscale(raw, 12);

            Assert.Equal(640, raw.Length);
            Assert.Equal(new ushort[] { 4095, 16, 0 }, raw.Take(3));
            Assert.Equal(new byte[] { 255, 1, 0 }, image.Take(3));
        }

        [Fact]
        public void OpenPngJpeg_TakesTheRedChannelOf24BitImagesAs8BitGray()
        {
            using (Bitmap bmp = new Bitmap(2, 1, PixelFormat.Format24bppRgb))
            {
                bmp.SetPixel(0, 0, Color.FromArgb(200, 200, 200));
                bmp.SetPixel(1, 0, Color.FromArgb(10, 10, 10));

                // The red channel becomes the value, so 200 and 10 come back unchanged.
                ushort[] pixels = ImageProcessingService.GrayscaleBitmapToUint16(bmp, out int bitsPerPixel);

                Assert.Equal(new ushort[] { 200, 10 }, pixels);
                Assert.Equal(8, bitsPerPixel);
            }
        }

        [Fact]
        public void OpenPngJpeg_RefusesOtherBitDepths()
        {
            using (Bitmap bmp = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
            {
                // A 32-bit ARGB bitmap is refused, and the message names its depth.
                var ex = Assert.Throws<ArgumentException>(() => ImageProcessingService.GrayscaleBitmapToUint16(bmp, out int bitsPerPixel));
                Assert.Contains("32", ex.Message);
            }
        }

        [Fact]
        public void OpenNucCombined_AppliesGainAndSignedOffsetAndClipsToTheBitDepth()
        {
            // gain block (8192 = 1.0, 16384 = 2.0, 8192) then offset block (-10, 0, -10), little-endian
            byte[] file = { 0x00, 0x20, 0x00, 0x40, 0x00, 0x20, 0xF6, 0xFF, 0x00, 0x00, 0xF6, 0xFF };
            // The file holds the gain block and then the offset block, each half its length.
            byte[] gainBytes = file.Take(file.Length / 2).ToArray();
            byte[] offsetBytes = file.Skip(file.Length / 2).ToArray();
            ushort[] gain = ImageProcessingService.ByteArrayToUInt16Raw(gainBytes, 3, 1, 6, true);
            ushort[] offset = ImageProcessingService.ByteArrayToUInt16Raw(offsetBytes, 3, 1, 6, true);

            // 0xFFF6 counts as -10, so 100 gives 90. 3000 doubled is 6000, which clips to 4095,
            // and 5 - 10 clips to 0.
            ushort[] corrected = ImageProcessingService.ApplyNucToRaw(new ushort[] { 100, 3000, 5 }, gain, offset, 3, 1, 12);

            Assert.Equal(new ushort[] { 90, 4095, 0 }, corrected);
        }

        [Fact]
        public void TwoPointNuc_FlattensItsLowAndHighFramesAndKeepsUnitGainWhereTheyAreEqual()
        {
            ushort[] low = { 100, 200, 150 };
            ushort[] high = { 500, 400, 150 };

            // Pixel 0 spans 400 levels and pixel 1 spans 200, the mean spread, so pixel 0 gets
            // half of pixel 1's unit gain; pixel 2 spans none and keeps 8192.
            ImageProcessingService.CalculateTwoPointNuc(low, high, out ushort[] gain, out ushort[] offset);
            // written and read back as a combined file
            byte[] file = ImageProcessingService.UInt16RawToByteArray(gain).Concat(ImageProcessingService.UInt16RawToByteArray(offset)).ToArray();
            // Three pixels make 6 bytes per block, so the first 6 bytes are gain.
            gain = ImageProcessingService.ByteArrayToUInt16Raw(file.Take(6).ToArray(), 3, 1, 6, true);
            offset = ImageProcessingService.ByteArrayToUInt16Raw(file.Skip(6).ToArray(), 3, 1, 6, true);

            Assert.Equal(new ushort[] { 4096, 8192, 8192 }, gain);
            // The low frame flattens to its mean of 150, and the high frame to its mean of 350.
            Assert.Equal(new ushort[] { 150, 150, 150 }, ImageProcessingService.ApplyNucToRaw(low, gain, offset, 3, 1, 12));
            Assert.Equal(new ushort[] { 350, 350, 150 }, ImageProcessingService.ApplyNucToRaw(high, gain, offset, 3, 1, 12));
        }

        [Fact]
        public void OnePointNuc_FlattensTheFrameCorrectedWithTheCurrentGain()
        {
            ushort[] image = { 100, 103, 110, 90 };
            ushort[] gain = { 8192, 4096, 16384, 8192 };

            // Gain-corrected, the frame is 100, 51.5, 220 and 90, whose mean is about 115.4, and
            // each offset brings its pixel to 115.
            ushort[] offset = ImageProcessingService.CalculateOnePointNucOffset(image, gain);

            Assert.Equal(new ushort[] { 115, 115, 115, 115 }, ImageProcessingService.ApplyNucToRaw(image, gain, offset, 2, 2, 12));
        }

        [Fact]
        public void DefaultNucFile_LeavesTheFrameUnchanged()
        {
            ushort[] image = { 0, 1, 2048, 4095 };

            // Four pixels times two bytes times two blocks is 16 bytes; unit gain and zero offset
            // leave even 0 and 4095 as they are.
            byte[] file = ImageProcessingService.CreateDefaultNucFile(2, 2);
            ushort[] gain = ImageProcessingService.ByteArrayToUInt16Raw(file.Take(8).ToArray(), 2, 2, 4, true);
            ushort[] offset = ImageProcessingService.ByteArrayToUInt16Raw(file.Skip(8).ToArray(), 2, 2, 4, true);

            Assert.Equal(16, file.Length);
            Assert.Equal(image, ImageProcessingService.ApplyNucToRaw(image, gain, offset, 2, 2, 12));
        }

        [Fact]
        public void BadPixels_AreShownInRed()
        {
            BadPixelMap map = new BadPixelMap(2, 2);
            map.TogglePixel(1, 1);

            uint[] bgra = ImageProcessingService.ApplyBadPixelsToGrayscale8Bit(new byte[] { 10, 20, 30, 40 }, map);

            // Pixel (1, 1) is index 3 of a 2-wide frame; it becomes 0xFF0000 while the others stay
            // gray.
            Assert.Equal(new[] { Gray(10), Gray(20), Gray(30), 0xFF0000u }, bgra);
        }

        [Fact]
        public void Rotate180_ReversesThePixelOrder()
        {
            uint[] bgra = { 1, 2, 3, 4, 5 };

            ImageProcessingService.RotateRGBARaw(bgra);

            // With an odd length, the middle element stays in place.
            Assert.Equal(new uint[] { 5, 4, 3, 2, 1 }, bgra);
        }

        [Fact]
        public void InvertColors_MirrorsEachGrayLevel()
        {
            byte[] image = { 0, 100, 255 };

            ImageProcessingService.InvertColors8BitRaw(image);

            // Each level v becomes 255 - v.
            Assert.Equal(new byte[] { 255, 155, 0 }, image);
        }

        [Fact]
        public void Histogram_CountsLevelsAndMinMaxStretchTheRangeBetweenThem()
        {
            byte[] image = { 10, 50, 50, 100, 200 };

            int[] histogram = ImageProcessingService.Calculate8BitHistogram(image);
            // With Min 50 and Max 100, 10 and 50 become 0, while 100 and 200 become 255.
            ImageProcessingService.Strech8BitGrayscaleRaw(image, 50, 100);

            Assert.Equal(256, histogram.Length);
            Assert.Equal(2, histogram[50]);
            Assert.Equal(5, histogram.Sum());
            Assert.Equal(new byte[] { 0, 0, 0, 255, 255 }, image);
            image = new byte[] { 75 };
            // 75 maps to 25 * 255 / 50 = 127.5, kept as 127.
            ImageProcessingService.Strech8BitGrayscaleRaw(image, 50, 100);
            Assert.Equal(127, image[0]);
            // Min and Max dragged onto the same level
            image = new byte[] { 49, 50, 51 };
            // Equal Min and Max act as a threshold: levels below become 0, and the level itself
            // and those above become 255.
            ImageProcessingService.Strech8BitGrayscaleRaw(image, 50, 50);
            Assert.Equal(new byte[] { 0, 255, 255 }, image);
        }

        [Fact]
        public void GainVisualization_IsBlackBelowMinWhiteAboveMaxAndGrayBetween()
        {
            ushort[] gain = { 4096, 8192, 12288 };

            // The gains are 0.5, 1.0 and 1.5; between 0.7 and 1.3, 1.0 sits at (1.0 - 0.7) / 0.6 *
            // 255 = 127.5, shown as 127.
            uint[] bgra = ImageProcessingService.CreateGainVisualizationRaw(gain, 0.7, 1.3);
            // With equal limits, 1.0 and above are white and anything below is black.
            uint[] met = ImageProcessingService.CreateGainVisualizationRaw(gain, 1.0, 1.0);

            Assert.Equal(new[] { Gray(0), Gray(127), Gray(255) }, bgra);
            Assert.Equal(new[] { Gray(0), Gray(255), Gray(255) }, met);
        }
    }
}

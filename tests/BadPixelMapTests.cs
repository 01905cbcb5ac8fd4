/*
 * Checks how BadPixelMap reads, writes and edits its list of marked pixels. Binary maps hold one
 * bit per pixel, and text maps hold one "x,y" per line. Pixels is compared in the order the pixels
 * were added.
 */
using System;
using System.Linq;
using RentaRa.Models;
using Xunit;

namespace RentaRa.Tests
{
    public class BadPixelMapTests
    {
        [Fact]
        public void Bpc_ReadsLeastSignificantBitFirstAndWritesTheSameBytes()
        {
            // Each 16-pixel row takes two bytes: bit 0 of byte 0 is (0, 0), bit 7 of byte 1 is
            // (15, 0), and bit 2 of byte 3 is (10, 1).
            byte[] bpc = { 0x01, 0x80, 0x00, 0x04 };

            BadPixelMap map = new BadPixelMap(bpc, 16, 2);

            Assert.Equal(new[] { new BadPixel(0, 0), new BadPixel(15, 0), new BadPixel(10, 1) }, map.Pixels);
            Assert.Equal(bpc, map.GetAsRaw());
        }

        [Fact]
        public void Bpm_SkipsTheHeaderDropsDuplicatesAndWritesTheMap()
        {
            // The # header is skipped, and the repeated 3,1 is kept once.
            BadPixelMap map = new BadPixelMap(new[] { "#X, Y", "3,1", "3,1", "0,0" }, 4, 2);

            Assert.Equal(new[] { new BadPixel(3, 1), new BadPixel(0, 0) }, map.Pixels);
            string nl = Environment.NewLine;
            Assert.Equal("#X, Y" + nl + "3,1" + nl + "0,0" + nl, map.GetAsMap());
        }

        [Fact]
        public void Bpm_RefusesOutOfRangeAndMalformedLinesWithTheirLineNumbers()
        {
            var outOfRange = Assert.Throws<ArgumentException>(() => new BadPixelMap(new[] { "#X, Y", "4,0" }, 4, 2));
            var malformed = Assert.Throws<ArgumentException>(() => new BadPixelMap(new[] { "0,0", "1,1", "2" }, 4, 2));

            // Line numbers count from one and include the header, and x = 4 is past the last
            // column of a 4-wide map.
            Assert.Equal("Invalid bad pixel in text file on line: 2", outOfRange.Message);
            Assert.Equal("Failed to parse bad pixel text file on line: 3", malformed.Message);
        }

        [Fact]
        public void Lynred_ReadsTheMostSignificantBitAsTheLeftmostPixel()
        {
            // With true, bit 7 is the leftmost pixel, so 0x20 in byte 3 gives pixel 8 + 2 = 10 of
            // row 1.
            BadPixelMap map = new BadPixelMap(new byte[] { 0x80, 0x01, 0x00, 0x20 }, 16, 2, true);

            Assert.Equal(new[] { new BadPixel(0, 0), new BadPixel(15, 0), new BadPixel(10, 1) }, map.Pixels);
        }

        private static ushort[] FrameWithHotAndColdPixel()
        {
            // 10 x 10 at 100, hot at (3, 2), cold at (7, 9): both about 7 deviations from the mean
            ushort[] image = Enumerable.Repeat((ushort)100, 100).ToArray();
            // Index 23 is (3, 2) and index 97 is (7, 9); the +100 and -100 cancel, so the mean
            // stays 100 and the deviation is sqrt(200), about 14.1.
            image[23] = 200;
            image[97] = 0;
            return image;
        }

        [Fact]
        public void AutoSelect_MarksPixelsFurtherThanCoefficientDeviationsFromTheMean()
        {
            BadPixelMap map = new BadPixelMap(10, 10);

            // A coefficient of 8 exceeds the pixels' 7.07 deviations, while 2.5 catches both, in
            // row order.
            map.AutoSelect(FrameWithHotAndColdPixel(), 8, false);
            Assert.Empty(map.Pixels);
            map.AutoSelect(FrameWithHotAndColdPixel(), 2.5, false);
            Assert.Equal(new[] { new BadPixel(3, 2), new BadPixel(7, 9) }, map.Pixels);
        }

        [Fact]
        public void AutoSelect_KeepsMarkedPixelsWithoutDuplicatesOrClearsThem()
        {
            BadPixelMap map = new BadPixelMap(10, 10);
            map.TogglePixel(0, 0);
            map.TogglePixel(3, 2);

            // With false the marked pixels are kept and (3, 2) is added only once; with true they
            // are cleared first.
            map.AutoSelect(FrameWithHotAndColdPixel(), 2.5, false);
            Assert.Equal(new[] { new BadPixel(0, 0), new BadPixel(3, 2), new BadPixel(7, 9) }, map.Pixels);
            map.AutoSelect(FrameWithHotAndColdPixel(), 2.5, true);
            Assert.Equal(new[] { new BadPixel(3, 2), new BadPixel(7, 9) }, map.Pixels);
        }

        [Fact]
        public void LeftClick_TogglesAPixelOnAndOff()
        {
            BadPixelMap map = new BadPixelMap(4, 2);

            // A second toggle of the same pixel removes it.
            map.TogglePixel(2, 1);
            Assert.Equal(new[] { new BadPixel(2, 1) }, map.Pixels);
            map.TogglePixel(2, 1);
            Assert.Empty(map.Pixels);
        }
    }
}

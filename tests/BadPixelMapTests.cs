using System;
using RentaRa.Models;
using Xunit;

namespace RentaRa.Tests
{
    public class BadPixelMapTests
    {
        [Fact]
        public void Bpc_ReadsLeastSignificantBitFirstAndWritesTheSameBytes()
        {
            byte[] bpc = { 0x01, 0x80, 0x00, 0x04 };

            BadPixelMap map = new BadPixelMap(bpc, 16, 2);

            Assert.Equal(new[] { new BadPixel(0, 0), new BadPixel(15, 0), new BadPixel(10, 1) }, map.Pixels);
            Assert.Equal(bpc, map.GetAsRaw());
        }

        [Fact]
        public void Bpm_SkipsTheHeaderDropsDuplicatesAndWritesTheMap()
        {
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

            Assert.Equal("Invalid bad pixel in text file on line: 2", outOfRange.Message);
            Assert.Equal("Failed to parse bad pixel text file on line: 3", malformed.Message);
        }

        [Fact]
        public void LeftClick_TogglesAPixelOnAndOff()
        {
            BadPixelMap map = new BadPixelMap(4, 2);

            map.TogglePixel(2, 1);
            Assert.Equal(new[] { new BadPixel(2, 1) }, map.Pixels);
            map.TogglePixel(2, 1);
            Assert.Empty(map.Pixels);
        }
    }
}

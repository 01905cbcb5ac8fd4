/*
 * Keeps a list of bad pixel coordinates for a frame of fixed width and height. The list starts
 * empty, comes from "x,y" text lines, or comes from a packed one-bit-per-pixel mask, and it is
 * written back out in both forms. The text reader skips lines starting with #, so the header
 * written by GetAsMap reads back. The mask writer uses the same bit order that RawToMap reads when
 * msbFirst is false. TogglePixel and AutoSelect edit the shared Pixels list in place.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace RentaRa.Models
{
    public struct BadPixel
    {
        public int X { get; set; }
        public int Y { get; set; }

        public BadPixel(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public class BadPixelMap
    {
        public List<BadPixel> Pixels { get; set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public BadPixelMap(String[] coordinates, int width, int height)
        {
            Pixels = TextToMap(coordinates, width, height);
            Width = width;
            Height = height;
        }

        public BadPixelMap(byte[] data, int width, int height, bool msbFirst = false)
        {
            Pixels = RawToMap(data, width, height, msbFirst);
            Width = width;
            Height = height;
        }

        public BadPixelMap(int width, int height)
        {
            Pixels = new List<BadPixel>();
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Only a # in the very first column marks a skipped line, because the check runs before
        /// Trim. Every other line, blank ones included, must split into exactly two comma parts, or
        /// an ArgumentException names its 1-based line. Non-numeric parts make Int32.Parse throw,
        /// and out-of-range coordinates throw too, so one bad line rejects the whole file. A
        /// repeated coordinate is kept once.
        /// </summary>
        private List<BadPixel> TextToMap(String[] lines, int width, int height)
        {
            // allocate area for map
            List<BadPixel> output = new List<BadPixel>();

            // loop through lines skipping header lines if present
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith("#"))
                {
                    // parse text into coordinates
                    String[] coords = lines[i].Trim().Split(',');
                    if (coords.Length != 2)
                    {
                        throw new ArgumentException(String.Format("Failed to parse bad pixel text file on line: {0}", i + 1));
                    }

                    // convert to integer
                    int x = Int32.Parse(coords[0]);
                    int y = Int32.Parse(coords[1]);

                    // check for invalid values
                    if(x < 0 || x >= width || y < 0 || y >= height)
                    {
                        throw new ArgumentException(String.Format("Invalid bad pixel in text file on line: {0}", i + 1));
                    }

                    BadPixel p = new BadPixel(x, y);

                    // check for duplicates
                    if (!IsPixelInMap(output, p))
                    {
                        output.Add(p);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Each row takes width / 8 bytes, so a pixel's byte is row * width / 8 + column / 8. With
        /// width 640, row 2 and column 16, that is byte 162. The caller must supply at least height
        /// * width / 8 bytes.
        /// </summary>
        private List<BadPixel> RawToMap(byte[] data, int width, int height, bool msbFirst)
        {
            // allocate area for map
            List<BadPixel> output = new List<BadPixel>();

            // loop through all locations in map
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column += 8)
                {
                    // find the current byte
                    int byteIndex = row * width / 8 + column / 8;

                    // save it for the loop
                    byte temp = data[byteIndex];

                    // loop 8 bits from right to left, or from left to right when the msb is the leftmost pixel
                    for (int bit = 0; bit < 8; bit++)
                    {
                        uint mask = 1;
                        // With msbFirst false, bit 0 is the leftmost of the eight pixels;
                        // otherwise bit 7 is. A byte of 0x01 at column 16 marks pixel 16 in the
                        // first case and pixel 23 in the second.
                        if ((temp & (mask << (msbFirst ? 7 - bit : bit))) != 0)
                        {
                            output.Add(new BadPixel(column + bit, row));
                        }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Packs the list into Width * Height / 8 bytes, least significant bit leftmost. A pixel at
        /// (10, 1) with Width 640 sets bit 2 of byte 81.
        /// </summary>
        public byte[] GetAsRaw()
        {
            // calculate raw array size in bytes
            byte[] ret = new byte[(Width * Height) / 8];

            // zero initialize so that we can just add bad pixels
            Array.Clear(ret, 0, ret.Length);

            // calculate the 1 bits into the array
            foreach(BadPixel bp in Pixels)
            {
                int byteIdx = bp.Y * Width / 8 + bp.X / 8;
                int bitIdx = (bp.X % 8);
                ret[byteIdx] = (byte)(ret[byteIdx] | (1 << bitIdx));
            }
            return ret;
        }

        public string GetAsMap()
        {
            string map = "#X, Y" + Environment.NewLine;
            foreach(BadPixel bp in Pixels)
            {
                map += String.Format("{0},{1}", bp.X, bp.Y) + Environment.NewLine;
            }

            return map;
        }

        /// <summary>
        /// Removes the first matching entry and returns at once, so the list is not enumerated
        /// after the change. Because BadPixel is a struct, Remove matches by its X and Y values. If
        /// no entry matches, the coordinate is appended.
        /// </summary>
        public void TogglePixel(int x, int y)
        {
            foreach(BadPixel bp in Pixels)
            {
                if(bp.X == x && bp.Y == y)
                {
                    Pixels.Remove(bp);
                    return;
                }
            }

            Pixels.Add(new BadPixel(x, y));
        }

        /// <summary>
        /// Uses the population standard deviation and maps index i to (i % Width, i / Width), so
        /// the array must be in row order. With mean 1000, deviation 20 and coefficient 3, values
        /// below 940 or above 1060 are marked. Existing entries stay unless clearExisting is set.
        /// An empty array makes Average throw.
        /// </summary>
        public void AutoSelect(ushort[] image, double coefficient, bool clearExisting)
        {
            if (clearExisting)
            {
                Pixels.Clear();
            }

            // mean and standard deviation of the frame
            double mean = image.Average(v => (double)v);
            double deviation = Math.Sqrt(image.Average(v => (v - mean) * (v - mean)));

            // mark every pixel further than coefficient deviations from the mean
            for (int i = 0; i < image.Length; i++)
            {
                BadPixel p = new BadPixel(i % Width, i / Width);
                if (Math.Abs(image[i] - mean) > coefficient * deviation && !IsPixelInMap(Pixels, p))
                {
                    Pixels.Add(p);
                }
            }
        }

        private bool IsPixelInMap(List<BadPixel> map, BadPixel input)
        {
            foreach (BadPixel bp in map)
            {
                if (input.Y == bp.Y && input.X == bp.X)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

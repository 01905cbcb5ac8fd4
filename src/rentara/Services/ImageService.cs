/*
 * Holds one grayscale frame as 16-bit values, along with optional NUC gain and offset arrays, a
 * bad pixel map and the display settings. ProcessImage rebuilds a Bgr32 bitmap from all of these.
 * Each load, NUC change, bad pixel edit and display setter ends in ProcessImage, which refreshes
 * ImageSource and Histogram and raises ImageSourceChanged. A frame must be loaded first, because
 * NUC and bad pixel loads use its stored width, height and stride. Loading a new frame drops the
 * NUC, empties the bad pixel map and resets the histogram limits.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using RentaRa.Models;

namespace RentaRa.Services
{
    public class ImageService
    {
        public event EventHandler ImageSourceChanged;

        #region Properties

        /// <summary>
        /// Pixel values in row order, width * height long. It stays null until a frame is loaded,
        /// which CheckImageLoaded tests.
        /// </summary>
        private ushort[] rawData;

        public BadPixelMap BPMap {
            get { return bpMap; }
        }

        /// <summary>
        /// Every display setter rebuilds the bitmap at once, so changing several settings rebuilds
        /// once per setting.
        /// </summary>
        public bool InvertColors
        {
            get { return invColors; }
            set
            {
                invColors = value;
                ProcessImage();
            }
        }

        public bool Rotate
        {
            get { return rotate; }
            set
            {
                rotate = value;
                ProcessImage();
            }
        }

        public bool HideBPC
        {
            get { return hideBPC; }
            set
            { 
                hideBPC = value;
                ProcessImage();
            }
        }

        public byte HistogramLimitLow
        {
            get { return histLow; }
            set 
            {
                histLow = value;
                ProcessImage();
            }
        }

        public byte HistogramLimitHigh
        {
            get { return histHigh; }
            set
            {
                histHigh = value;
                ProcessImage();
            }
        }

        /// <summary>
        /// Gain is Q13 fixed point (8192 means 1.0), and offsets are signed shorts held as ushort.
        /// The correction is applied only when both arrays are set.
        /// </summary>
        private ushort[] nucGain;
        private ushort[] nucOffset;


        private int imageHeight;
        private int imageWidth;
        private int imageBitsPerPixel;
        /// <summary>
        /// 256 bins, counted over the 8-bit image after inversion and before the stretch.
        /// </summary>
        private int[] histData;

        public int[] Histogram
        {
            get
            {
                return histData;
            }
            set
            {
                histData = value;
            }
        }

        private BadPixelMap bpMap;
        private byte histLow;
        private byte histHigh;
        private bool invColors;
        private bool rotate;
        /// <summary>
        /// Bytes per row of the loaded frame. LoadNUC requires each NUC part to be height * stride
        /// bytes.
        /// </summary>
        private int imageStride;
        private bool hideBPC;

        public BitmapSource ImageSource { get; set; }

        #endregion

        #region Public ImageService functions

        /// <summary>
        /// The file must be exactly height * stride bytes and is decoded little endian with stride
        /// / width bytes per pixel. For example, 640 x 512 with stride 1280 needs 655360 bytes at
        /// two bytes a pixel. bitsPerPixel is only stored, for the 8-bit conversion and the NUC
        /// clamp.
        /// </summary>
        public void LoadRawGrayscaleImage(String path, int width, int height, int stride, int bitsPerPixel)
        {
            // store pixels in arrays for use by other functions since we dont have bitmapsource
            this.rawData = ReadRawFrame(path, width, height, stride);
            this.imageHeight = height;
            this.imageWidth = width;
            this.imageBitsPerPixel = bitsPerPixel;
            this.imageStride = stride;

            // clear out other data
            this.nucGain = null;
            this.nucOffset = null;
            // A fresh empty map sized to the frame, so overlay indices Y * width + X stay inside
            // the image.
            bpMap = new BadPixelMap(imageWidth, imageHeight);

            // clear the histogram limits
            ClearHistogramLimits();

            // Limits of 0 and 255 make the stretch an identity, so the first display shows the
            // unstretched 8-bit image.
            ProcessImage();
        }

        public void LoadGrayscaleImage(String path)
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(path);

            // Accepts only 24 or 48 bits-per-pixel images, keeps the red channel and reports 8 or
            // 16 bits per pixel. Stride is then fixed at two bytes a pixel, so NUC files for such
            // an image must use that size too.
            rawData = ImageProcessingService.GrayscaleBitmapToUint16(bmp, out imageBitsPerPixel);

            this.imageHeight = bmp.Height;
            this.imageWidth = bmp.Width;
            this.imageStride = bmp.Width * 2; // 2 bytes per pixel for grayscale 16 bit (stride/width)

            // clear out other data
            this.nucGain = null;
            this.nucOffset = null;
            bpMap = new BadPixelMap(imageWidth, imageHeight);

            // clear the histogram limits
            ClearHistogramLimits();

            ProcessImage();
        }

        public void LoadSingleFileNUC(String path)
        {
            // read file into byte array
            byte[] rawBytes = File.ReadAllBytes(path);

            // split array in half
            byte[] gainBytes = rawBytes.Take(rawBytes.Length/2).ToArray();
            // Gain is the first half and offset the second. An odd length leaves the offset one
            // byte longer, which the size check in LoadNUC rejects.
            byte[] offsetBytes = rawBytes.Skip(rawBytes.Length/2).ToArray();

            LoadNUC(gainBytes, offsetBytes);
        }

        public void LoadSeparateFileNUC(String gainPath, String offsetPath)
        {
            LoadNUC(File.ReadAllBytes(gainPath), File.ReadAllBytes(offsetPath));
        }

        /// <summary>
        /// Keeps any loaded gain, or else uses unit gain 8192 for every pixel. It then computes
        /// offsets that bring the gain-corrected frame to its mean and stores both arrays, so the
        /// correction becomes active.
        /// </summary>
        public void ApplyOnePointNUC()
        {
            CheckImageLoaded();

            // keep the current gain, unit gain without a nuc
            ushort[] gain = nucGain ?? Enumerable.Repeat((ushort)(1 << 13), rawData.Length).ToArray();
            this.nucOffset = ImageProcessingService.CalculateOnePointNucOffset(rawData, gain);
            this.nucGain = gain;

            ProcessImage();
        }

        /// <summary>
        /// Works only on the given files and never touches the loaded frame or its NUC. Both frames
        /// must be width * height two-byte little-endian pixels. With combinedPath set, gain and
        /// offset go into one file in the halves LoadSingleFileNUC splits; otherwise they go into
        /// two files.
        /// </summary>
        public void SaveTwoPointNUC(String lowPath, String highPath, int width, int height, String combinedPath, String gainPath, String offsetPath)
        {
            ushort[] low = ReadRawFrame(lowPath, width, height, width * 2);
            ushort[] high = ReadRawFrame(highPath, width, height, width * 2);
            ImageProcessingService.CalculateTwoPointNuc(low, high, out ushort[] gain, out ushort[] offset);

            byte[] gainBytes = ImageProcessingService.UInt16RawToByteArray(gain);
            byte[] offsetBytes = ImageProcessingService.UInt16RawToByteArray(offset);

            if (combinedPath != null)
            {
                File.WriteAllBytes(combinedPath, gainBytes.Concat(offsetBytes).ToArray());
            }
            else
            {
                File.WriteAllBytes(gainPath, gainBytes);
                File.WriteAllBytes(offsetPath, offsetBytes);
            }
        }

        public void AutoSelectBadPixels(double coefficient, bool clearExisting)
        {
            CheckImageLoaded();

            // select on the image as it is corrected
            ushort[] image = nucGain != null && nucOffset != null
                ? ImageProcessingService.ApplyNucToRaw(rawData, nucGain, nucOffset, imageWidth, imageHeight, imageBitsPerPixel)
                : rawData;
            // Selects on the NUC-corrected values when a correction is active. With unit gain 8192
            // and offset -10, a raw 1000 is judged as 990.
            bpMap.AutoSelect(image, coefficient, clearExisting);

            ProcessImage();
        }

        public void SaveDefaultNUC(String path)
        {
            CheckImageLoaded();
            // Writes unit gain and then zero offset, two bytes each per pixel, in the layout
            // LoadSingleFileNUC reads back.
            File.WriteAllBytes(path, ImageProcessingService.CreateDefaultNucFile(imageWidth, imageHeight));
        }

        public void ToggleBadPixel(int x, int y)
        {
            this.bpMap.TogglePixel(x, y);
            ProcessImage();
        }

        /// <summary>
        /// Uses the current frame size, so the file must hold at least height * width / 8 mask
        /// bytes. The map is replaced only after the constructor returns.
        /// </summary>
        public void LoadBadPixelRaw(String path, bool msbFirst = false)
        {
            // save these aside in case they are overwritten by intermediate functions
            int width = this.imageWidth;
            int height = this.imageHeight;

            // read file into byte array
            byte[] rawBytes = File.ReadAllBytes(path);
            this.bpMap = new BadPixelMap(rawBytes, width, height, msbFirst);

            // process into 8 bit pixels
            ProcessImage();
        }

        /// <summary>
        /// Steps run in a fixed order. First comes the NUC, then a shift down to 8 bits (a 12-bit
        /// 4095 becomes 255), then inversion and the histogram. Next comes the stretch between the
        /// limits (with limits 50 and 150, 100 becomes 127), then the bad pixel overlay, rotation
        /// and the Bgr32 bitmap. The histogram therefore reflects inversion but not the stretch.
        /// </summary>
        private void ProcessImage()
        {
            uint[] rgbaImage;
            byte[] image8Bit;

            // first process nuc so that when we calculate the histogram its correct for the image we have
            if(nucGain != null && nucOffset != null)
            {
                // apply nuc
                ushort[] temp = ImageProcessingService.ApplyNucToRaw(rawData, nucGain, nucOffset, imageWidth, imageHeight, imageBitsPerPixel);

                // convert to 8 bit
                image8Bit = ImageProcessingService.ConvertTo8BitGrayscale(temp, imageBitsPerPixel);
            }
            else
            {
                // convert to 8 bit
                image8Bit = ImageProcessingService.ConvertTo8BitGrayscale(rawData, imageBitsPerPixel);
            }

            // invert before the histogram so the plot matches the displayed image
            if (InvertColors)
            {
                ImageProcessingService.InvertColors8BitRaw(image8Bit);
            }

            // calculate histogram of the unstretched image
            Histogram = ImageProcessingService.Calculate8BitHistogram(image8Bit);

            // stretch to the histogram limits
            ImageProcessingService.Strech8BitGrayscaleRaw(image8Bit, HistogramLimitLow, HistogramLimitHigh);

            // convert to rgba, marking bad pixels unless they are hidden
            if (bpMap != null && !hideBPC)
            {
                // Each bad pixel's entry is overwritten with 255 << 16, which is pure red in
                // Bgr32, at index Y * width + X. This runs after the stretch, so the marks keep
                // their color.
                rgbaImage = ImageProcessingService.ApplyBadPixelsToGrayscale8Bit(image8Bit, bpMap);
            }
            else
            {
                rgbaImage = ImageProcessingService.Grayscale8BitToBGRARaw(image8Bit);
            }

            if (Rotate)
            {
                // Reversing the pixel array turns the image 180 degrees. It runs after the
                // overlay, so the marks turn with the image.
                ImageProcessingService.RotateRGBARaw(rgbaImage);
            }

            // Each pixel is one uint, so a row is width * 4 bytes.
            ImageSource = ImageProcessingService.BGRARawtoBitmapSource(rgbaImage, imageWidth, imageHeight);
            OnImageSourceUpdated();
        }

        /// <summary>
        /// Each line is "x,y", and lines starting with # are skipped. A malformed or out-of-range
        /// line throws inside the constructor before the assignment, so the old map is kept.
        /// </summary>
        public void LoadBadPixelList(String path)
        {
            // save these aside in case they are overwritten by intermediate functions
            int width = this.imageWidth;
            int height = this.imageHeight;

            // read file into array of strings
            string[] lines = File.ReadAllLines(path);
            this.bpMap = new BadPixelMap(lines, width, height);

            // process into 8 bit pixels
            ProcessImage();
        }

        /// <summary>
        /// Routes a moved annotation by its Text, Min or Max, to the matching limit; any other Text
        /// throws. The value is cast to byte, so 12.9 becomes 12.
        /// </summary>
        public void OnHistogramThresholdChanged(object sender, double value)
        {
            MoveableLineAnnotation line = (MoveableLineAnnotation)sender;
            if (line.Text == "Min")
            {
                HistogramLimitLow = (byte)value;
            }
            else if (line.Text == "Max")
            {
                HistogramLimitHigh = (byte)value;
            }
            else
            {
                throw new ArgumentException("Unknown line annotation changed!");
            }

            ProcessImage();
        }

        #endregion

        #region Private ImageService functions

        protected virtual void OnImageSourceUpdated()
        {
            // Invokes ImageSourceChanged directly, so a handler must be attached before the first
            // rebuild.
            this.ImageSourceChanged(this, null);
        }

        private void ClearHistogramLimits()
        {
            // Writes the fields rather than the properties, so no rebuild runs here.
            histLow = 0;
            histHigh = byte.MaxValue;
        }

        /// <summary>
        /// Rejects any file whose length is not exactly height * stride, then decodes the bytes
        /// little endian.
        /// </summary>
        private static ushort[] ReadRawFrame(String path, int width, int height, int stride)
        {
            byte[] rawBytes = File.ReadAllBytes(path);

            // return with an error code if our file size doesnt align with input params
            if (rawBytes.Length != height * stride)
            {
                throw new ArgumentException("Mismatch between input data size and image resolution.");
            }

            return ImageProcessingService.ByteArrayToUInt16Raw(rawBytes, width, height, stride, true);
        }

        private void LoadNUC(byte[] gainBytes, byte[] offsetBytes)
        {
            // save these aside in case they are overwritten by intermediate functions
            int height = this.imageHeight;
            int width = this.imageWidth;
            int stride = this.imageStride;

            // Both parts must match the loaded frame's height * stride exactly. The check runs
            // before either array is replaced, so a rejected load keeps the previous NUC.
            if(gainBytes.Length != height * stride ||  offsetBytes.Length != height * stride)
            {
                throw new ArgumentException("Mismatch between nuc data size and specified resolution.");
            }

            this.nucGain = ImageProcessingService.ByteArrayToUInt16Raw(gainBytes, width, height, stride, true);
            this.nucOffset = ImageProcessingService.ByteArrayToUInt16Raw(offsetBytes, width, height, stride, true);

            ProcessImage();
        }

        private void CheckImageLoaded()
        {
            if (rawData == null)
            {
                throw new InvalidOperationException("No image is loaded.");
            }
        }

        #endregion
    }
}

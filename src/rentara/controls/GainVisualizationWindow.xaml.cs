/*
 * Window that renders a gain array as a colour-coded preview image and lets the user save it as
 * JPEG, BMP or PNG. The constructor stores the gain buffer and its dimensions, binds the window to
 * itself and builds the first preview from the default range of 0.7 to 1.3. Each change to MinGain
 * or MaxGain rebuilds the preview through ImageProcessingService. That rebuild first turns the
 * gain values into BGRA pixels, then wraps them as a bitmap of the stored width and height, and
 * finally raises PreviewSource so the bound image refreshes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using System.IO;
using System.ComponentModel;
using RentaRa.Services;
using RentaRa.Models;
using Microsoft.Win32;

namespace RentaRa.Controls
{
    /// <summary>
    /// Interaction logic for GainVisualizationWindow.xaml
    /// </summary>
    public partial class GainVisualizationWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Gain buffer as passed in; it is read again on every preview rebuild.
        /// </summary>
        private readonly ushort[] gain;
        private readonly int width;
        private readonly int height;
        private double _minGain = 0.7;
        private double _maxGain = 1.3;

        public event PropertyChangedEventHandler PropertyChanged;

        public BitmapSource PreviewSource { get; private set; }

        public GainVisualizationWindow(ushort[] gain, int width, int height)
        {
            InitializeComponent();
            this.gain = gain;
            this.width = width;
            this.height = height;

            // This is set before the first UpdatePreview so that bindings to PreviewSource and to
            // the range properties resolve against this window.
            this.DataContext = this;
            UpdatePreview();
        }

        public double MinGain
        {
            get { return _minGain; }
            set
            {
                _minGain = value;
                OnPropertyChanged();
                UpdatePreview();
            }
        }

        public double MaxGain
        {
            get { return _maxGain; }
            set
            {
                _maxGain = value;
                OnPropertyChanged();
                UpdatePreview();
            }
        }

        private void UpdatePreview()
        {
            uint[] bgra = ImageProcessingService.CreateGainVisualizationRaw(gain, MinGain, MaxGain);
            PreviewSource = ImageProcessingService.BGRARawtoBitmapSource(bgra, width, height);

            // PreviewSource has a private auto-setter that raises no notification, so the change
            // is raised here explicitly.
            OnPropertyChanged(nameof(PreviewSource));
        }

        private void OnSaveImageClick(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "JPeg Image|*.jpg|Bitmap Image|*.bmp|PNG Image|*.png";
                saveFileDialog.Title = "Save to an Image File";

                if (saveFileDialog.ShowDialog() == false)
                    return;

                // FilterIndex is 1-based and follows the order of the filter string: 1 is JPEG, 2
                // is BMP and 3 is PNG.
                int selectedFileType = saveFileDialog.FilterIndex;

                BitmapEncoder encoder;
                switch (selectedFileType)
                {
                    case 1:
                        encoder = new JpegBitmapEncoder() { QualityLevel = 100 };
                        break;
                    case 2:
                        encoder = new BmpBitmapEncoder();
                        break;
                    case 3:
                        encoder = new PngBitmapEncoder();
                        break;
                    default:
                        throw new ArgumentException("Unknown extension type -- cannot create encoder!");
                }

                // This encodes the preview that is currently shown, built from the latest
                // MinGain/MaxGain range; FileMode.Create overwrites an existing file.
                encoder.Frames.Add(BitmapFrame.Create(PreviewSource));
                using (var fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the unknown-type branch, is shown in a message box
                // instead of being propagated.
                MessageBox.Show(ex.Message);
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

/*
 * Main window of an image tool that opens RAW or PNG/JPEG images, NUC and bad-pixel files, and
 * saves images, bad-pixel maps and NUC files through a shared ImageService. Each menu handler
 * shows a dialog, calls one service method and, where the pixel data changes, rebuilds the
 * histogram plot; any exception is shown in a message box. The service raises ImageSourceChanged,
 * and OnImageUpdated then pushes the new bitmap into MainImage and sets IsImageLoaded, which gates
 * zooming and panning. Zoom and pan are applied through a scale and a translate transform, and the
 * histogram's Min/Max line annotations report their moves back to the service.
 */
using RentaRa.Services;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Series;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Text;
using RentaRa.Controls;
using RentaRa.Models;

namespace RentaRa
{
    /// <summary>
    /// Interaction logic for mainWindow.xaml
    /// </summary>
    public partial class mainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Shown in the window title through AppTitle, so changing it here changes the title text.
        /// </summary>
        private string AppVersion = "3.0.0";
        
        /// <summary>
        /// The state flags below are bound from XAML via DataContext = this; each setter raises
        /// PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        private bool _isNUCActive;
        public bool IsNUCActive
        {
            get => _isNUCActive;
            set
            {
                _isNUCActive = value;
                OnPropertyChanged();
            }
        }
        private bool _isRAWActive;
        public bool IsRAWActive
        {
            get => _isRAWActive;
            set
            {
                _isRAWActive = value;
                OnPropertyChanged();
            }
        }
        private bool _isImageLoaded;
        public bool IsImageLoaded
        {
            get => _isImageLoaded;
            set
            {
                _isImageLoaded = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Current scale of the image, kept between 1 and 16 by OnImageMouseWheel and also used by
        /// the arrow-key panning limits.
        /// </summary>
        private double _zoomLevel = 1;
        public double ZoomLevel
        {
            get => _zoomLevel;
            set
            {
                _zoomLevel = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// No backing field: the value lives in the image service, so this property only forwards
        /// it and notifies bindings.
        /// </summary>
        public bool HideBPC
        {
            get => imgService.HideBPC;
            set
            {
                imgService.HideBPC = value;                
                OnPropertyChanged();
            }
        }

        public string AppTitle {
            get => $"RentaRa v{this.AppVersion}";
        }
        /// <summary>
        /// Each wheel notch multiplies or divides the zoom by this step, e.g. 1 → 1.2 → 1.44 → 1.73
        /// (each result rounded to two decimals).
        /// </summary>
        private const double ZoomFactor = 1.2;


        /// <summary>
        /// Single service instance that holds the image, NUC and bad-pixel state for the life of
        /// the window.
        /// </summary>
        private RentaRa.Services.ImageService imgService;

        public mainWindow()
        {
            InitializeComponent();
            DataContext = this;

            // The handler is attached here, so every later load or change made through the service
            // refreshes MainImage via OnImageUpdated.
            imgService = new RentaRa.Services.ImageService();
            imgService.ImageSourceChanged += OnImageUpdated;
        }

        // INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Handles requests to load a RAW image.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoadRawImage(object sender, RoutedEventArgs e)
        {
            try
            {
                RawParameterWindow rawParamWindow = new RawParameterWindow
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // Only an explicit false result cancels; the parameter window supplies the file
                // name and the image width and height.
                if (rawParamWindow.ShowDialog() == false)
                    return;

                // The fourth argument is twice the width (e.g. 640 wide gives 1280), and 12 is
                // passed as a fixed value.
                imgService.LoadRawGrayscaleImage(rawParamWindow.Filename, rawParamWindow.ParamWidth, rawParamWindow.ParamHeight, rawParamWindow.ParamWidth * 2, 12);
                LoadHistogram(imgService.Histogram);

                // Toggleable states
                this.IsNUCActive = false;
                // A RAW load clears the NUC flag and sets the RAW flag, while a PNG/JPEG load
                // below clears both.
                this.IsRAWActive = true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles requests to load a PNG or JPEG image.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoadPngJpeg(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Choose an image file to open"
                };

                // Any result other than true, including null, cancels the load.
                if (dialog.ShowDialog() != true)
                    return;

                imgService.LoadGrayscaleImage(dialog.FileName);
                LoadHistogram(imgService.Histogram);

                // Toggleable states
                this.IsNUCActive = false;
                // The histogram has just been rebuilt, so the Min/Max lines are back at their
                // starting positions.
                this.IsRAWActive = false;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles requests to load a combined NUC file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoadNucCombined(object sender, RoutedEventArgs e) {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog {
                    Title = "Open a NUC file (combined)"
                };
                // NUC loads set IsNUCActive but leave IsRAWActive as the previous image load set
                // it.
                if (dialog.ShowDialog() == false)
                    return;

                imgService.LoadSingleFileNUC(dialog.FileName);
                LoadHistogram(imgService.Histogram);
                this.IsNUCActive = true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles requests to load separate NUC files
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoadNucSeparate(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each call throws ArgumentException if its dialog is closed without a file, so
                // cancelling either dialog ends here with the "File was not chosen." message box
                // and nothing is loaded.
                string gainPath = DialogService.OpenLocalFileDialog("Open a NUC gain file");
                string offsetPath = DialogService.OpenLocalFileDialog("Open a NUC offset file");

                imgService.LoadSeparateFileNUC(gainPath, offsetPath);
                LoadHistogram(imgService.Histogram);
                this.IsNUCActive = true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handle requests to load a Bad Pixel Calibration correction file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoadBpc(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Open bad pixel file"
                };
                // Bad-pixel loads do not rebuild the histogram; only the service's bad-pixel data
                // changes.
                if (dialog.ShowDialog() == false)
                    return;

                imgService.LoadBadPixelRaw(dialog.FileName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }

        }

        /// <summary>
        /// Handle requests to load a Bad Pixel List correction file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoadBpm(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Open bad pixel file"
                };
                if (dialog.ShowDialog() == false)
                    return;

                imgService.LoadBadPixelList(dialog.FileName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handle requests to load a Bad Pixel Lynred correction file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoadBadPixelLynred(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Open bad pixel file (Lynred)"
                };
                if (dialog.ShowDialog() == false)
                    return;

                // Same raw loader as OnLoadBpc, with the extra flag set to true for this file
                // kind.
                imgService.LoadBadPixelRaw(dialog.FileName, true);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles requests to save the currently opened image
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSaveImage(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new SaveFileDialog();
                dialog.Filter = "JPeg Image|*.jpg|Bitmap Image|*.bmp|PNG Image|*.png";
                dialog.Title = "Save to an Image File";

                // Only an explicit false result cancels here.
                if (dialog.ShowDialog() == false)
                    return;

                BitmapEncoder encoder;

                // FilterIndex is 1-based and follows the order of the Filter string: 1 = JPEG at
                // quality 100, 2 = BMP, 3 = PNG.
                switch (dialog.FilterIndex)
                {
                    case 1:
                        encoder = new JpegBitmapEncoder()
                        {
                            QualityLevel = 100
                        };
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

                // Encode the image
                encoder.Frames.Add(BitmapFrame.Create((BitmapSource)MainImage.Source));
                // FileMode.Create overwrites an existing file; the encoder writes the bitmap
                // currently shown in MainImage.
                using (var stream = new FileStream(dialog.FileName, FileMode.Create))
                    encoder.Save(stream);

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles requests to save the internal bad pixels
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSaveBadPixels(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new SaveFileDialog();
                dialog.Filter = "BPM (csv)|*.bpm|BPC (raw)|*.bpc";
                dialog.Title = "Save to a bad pixel file";

                if (dialog.ShowDialog() == false)
                    return;

                byte[] data;
                // Index 1 writes the text map from GetAsMap as ASCII bytes; index 2 writes the
                // byte array from GetAsRaw unchanged.
                switch (dialog.FilterIndex)
                {
                    case 1:
                        data = Encoding.ASCII.GetBytes(imgService.BPMap.GetAsMap());
                        break;
                    case 2:
                        data = imgService.BPMap.GetAsRaw();
                        break;
                    default:
                        throw new ArgumentException("Unknown extension type -- cannot parse bad pixel data!");
                }
                    

                // The whole buffer is written in one call, and an existing file is replaced.
                using (var stream = new FileStream(dialog.FileName, FileMode.Create))
                    stream.Write(data, 0, data.Length);

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }

        }

        /// <summary>
        /// Handles requests to Rotate 180
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRotate180(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each call flips the rotation, so two clicks restore the original orientation;
                // the histogram is not rebuilt here.
                imgService.Rotate = !imgService.Rotate;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles requests to Invert Colors
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnInvertColors(object sender, RoutedEventArgs e)
        {
            try
            {
                // After inverting, the histogram is rebuilt from the service, which also
                // re-creates the Min/Max lines at their default positions.
                imgService.InvertColors = !imgService.InvertColors;
                LoadHistogram(imgService.Histogram);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handle requests to trigger the internal bad pixel selection algorithm.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAutoSelectBP(object sender, RoutedEventArgs e)
        {
            try
            {
                AutoSelectBadPixelsWindow selectWindow = new AutoSelectBadPixelsWindow
                {
                    Owner = this
                };
                if (selectWindow.ShowDialog() == false)
                    return;

                // The coefficient and the clear-existing choice both come from the dialog; no
                // histogram rebuild follows.
                imgService.AutoSelectBadPixels(selectWindow.Coefficient, selectWindow.ClearExisting);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles requests to compute a two-point NUC from a low and a high raw file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTwoPointNUC(object sender, RoutedEventArgs e) {
            try
            {
                TwoPointNucWindow nucWindow = new TwoPointNucWindow
                {
                    Owner = this
                };
                if (nucWindow.ShowDialog() == false)
                    return;

                // The combined output path is passed only when combined output is chosen,
                // otherwise null; the gain and offset paths are always passed.
                imgService.SaveTwoPointNUC(nucWindow.LowFilename, nucWindow.HighFilename, nucWindow.ParamWidth, nucWindow.ParamHeight,
                    nucWindow.IsCombinedOutput ? nucWindow.OutputFilename : null, nucWindow.GainOutputFilename, nucWindow.OffsetOutputFilename);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles requests to flatten the current image with a one-point NUC
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOnePointNUC(object sender, RoutedEventArgs e)
        {
            try
            {
                // Changes the current image in place, so the histogram is rebuilt and the NUC flag
                // set afterwards.
                imgService.ApplyOnePointNUC();
                LoadHistogram(imgService.Histogram);
                this.IsNUCActive = true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles requests to create a new Default .NUC file at the specified path
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCreateDefaultFile(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new SaveFileDialog();
                dialog.Title = "Save a default NUC file";

                if (dialog.ShowDialog() == false)
                    return;

                imgService.SaveDefaultNUC(dialog.FileName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handle movement of mouse on image, to update coordinate display
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnImageMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Uses the corrected position, so the labels show mirrored coordinates while Rotate is
            // on, rounded to whole numbers by the format.
            Point mousePos = GetCorrectedMousePosition(e);
            XCoordLabel.Text = String.Format("X: {0:0}", mousePos.X);
            YCoordLabel.Text = String.Format("Y: {0:0}", mousePos.Y);
        }

        /// <summary>
        /// Handle mouse wheel events on image to zoom in/out at a specified point
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnImageMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!IsImageLoaded)
                return;

            // Position is taken in MainImage coordinates and becomes the focus point passed to
            // ZoomImageViewbox.
            var focusInImage = e.GetPosition(MainImage);

            var zoomingIn = e.Delta > 0;
            var factor = zoomingIn ? ZoomFactor : 1 / ZoomFactor;

            // Rounding to two decimals keeps the steps stable, e.g. 1.44 × 1.2 = 1.728 becomes
            // 1.73.
            double newZoom = Math.Round(this.ZoomLevel * factor, 2);
            // Clamps to [1, 16]: zooming out from 1 gives 0.83, which clamps to 1.
            var newZoomLimited = Math.Max(1, Math.Min(newZoom, 16));

            // Steps that would pass 16 are ignored rather than clamped, e.g. 13.82 × 1.2 = 16.58
            // returns here, so the zoom stays at 13.82. A step below 1 is not ignored; it goes on
            // at zoom 1, which resets the pan. The second test also skips a step that leaves the
            // level unchanged.
            if (newZoom > newZoomLimited && newZoom > 1 || ZoomLevel == newZoom)
                return;

            // The unclamped step factor is passed, not the ratio of the new zoom to the old one.
            ZoomImageViewbox(focusInImage.X, focusInImage.Y, newZoomLimited, factor);
            e.Handled = true;
        }

        /// <summary>
        /// Zoom the image at [x,y]
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="zoom"></param>
        /// <param name="factor"></param>
        private void ZoomImageViewbox(double x, double y, double zoom, double factor)
        {
            // The new scale is applied to both axes.
            imageScaleTransform.ScaleX = zoom;
            imageScaleTransform.ScaleY = zoom;

            // At zoom 1 the translation is reset to 0, so x, y and factor are ignored; the
            // middle-click reset relies on this.
            if (zoom != 1)
            {
                // Scales the offset between the focus point and the current translation by the
                // step factor, e.g. x = 100, old X = 0, factor 1.2 gives X = 100 − 1.2 × 100 =
                // −20.
                imageTranslateTransform.X = x - factor * (x - imageTranslateTransform.X);
                imageTranslateTransform.Y = y - factor * (y - imageTranslateTransform.Y);
            } else {
                imageTranslateTransform.X = 0;
                imageTranslateTransform.Y = 0;
            }
            this.ZoomLevel = zoom;
        }

        /// <summary>
        /// Handle panning the image by using the arrow keys
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImageViewbox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!IsImageLoaded)
                return;

            // Each key release moves the image by 16 units.
            int delta = 16;
            double height = this.MainImage.Source.Height;
            double width = this.MainImage.Source.Width;

            // The translation is kept within [(1 − ZoomLevel) × size, 0], e.g. zoom 2 and height
            // 480 allow Y from −480 to 0. At zoom 1 both limits are 0, so the keys leave the image
            // in place.
            switch (e.Key)
            {
                case Key.Up:
                    // Up and Left move the offset toward 0 and snap to 0 once a full step would
                    // pass it.
                    if (imageTranslateTransform.Y + delta < 0)
                        imageTranslateTransform.Y += delta;
                    else
                        imageTranslateTransform.Y = 0;
                    break;
                case Key.Down:
                    // Down and Right move the offset toward the lower limit and snap to that limit
                    // once a full step would pass it.
                    if (imageTranslateTransform.Y - delta > (1 - this.ZoomLevel) * height)
                        imageTranslateTransform.Y -= delta;
                    else
                        imageTranslateTransform.Y = (1 - this.ZoomLevel) * height;
                    break;
                case Key.Left:
                    if (imageTranslateTransform.X + delta < 0)
                        imageTranslateTransform.X += delta;
                    else
                        imageTranslateTransform.X = 0;
                    break;
                case Key.Right:
                    if (imageTranslateTransform.X - delta  > (1 - this.ZoomLevel) * width)
                        imageTranslateTransform.X -= delta;
                    else
                        imageTranslateTransform.X = (1 - this.ZoomLevel) * width;
                    break;
            }

        }

        /// <summary>
        /// Load the histogram
        /// </summary>
        /// <param name="histogram"></param>
        private void LoadHistogram(int[] histogram)
        {
            var plotModel = new PlotModel { Title = "Histogram" };
            var barSeries = new ColumnSeries
            {
                ColumnWidth = 1.0,
            };

            plotModel.Axes.Add(new CategoryAxis
            {
                Position = AxisPosition.Bottom,
                IsAxisVisible = false,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                IsAxisVisible = false,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // One column per histogram entry, in index order; the category axis places them by
            // index.
            int N = histogram.Length;
            for (int i = 0; i < N; i++)
            {
                barSeries.Items.Add(new ColumnItem(histogram[i], -1));
            }
                
            plotModel.Series.Add(barSeries);

            // The Min line starts at the left edge (X = 0), and Max starts ten entries from the
            // right, e.g. 256 entries put it at 246.
            MoveableLineAnnotation min = new MoveableLineAnnotation(HistogramPlot, 253)
            {
                Type = LineAnnotationType.Vertical,
                X = 0,
                Color = OxyColors.Red,
                LineStyle = LineStyle.Solid,
                StrokeThickness = 3,
                Text = "Min",
                TextOrientation = AnnotationTextOrientation.Vertical,
                TextColor = OxyColors.Red,
                ClipByXAxis = false,
                ClipByYAxis = false,
            };
            MoveableLineAnnotation max = new MoveableLineAnnotation(HistogramPlot, 253)
            {
                Type = LineAnnotationType.Vertical,
                X = N - 10,
                Color = OxyColors.Red,
                LineStyle = LineStyle.Solid,
                StrokeThickness = 3,
                Text = "Max",
                TextOrientation = AnnotationTextOrientation.Vertical,
                TextColor = OxyColors.Red,
                ClipByXAxis = false,
                ClipByYAxis = false,
            };

            // Both lines report moves to the same service handler, so dragging either one updates
            // the service's thresholds.
            min.LineMoved += imgService.OnHistogramThresholdChanged;
            max.LineMoved += imgService.OnHistogramThresholdChanged;

            plotModel.Annotations.Add(min);
            plotModel.Annotations.Add(max);

            // Before the new model replaces the old one, any MoveableLineAnnotation in the
            // previous model is disposed; the null check covers the first call, when no model
            // exists yet.
            foreach (var annotation in HistogramPlot.Model?.Annotations ?? Enumerable.Empty<Annotation>())
            {
                if (annotation.GetType() == typeof(MoveableLineAnnotation))
                    ((MoveableLineAnnotation) annotation).Dispose();
            }

            HistogramPlot.Model = plotModel;
        }

        private void OnImageUpdated(object sender, EventArgs args)
        {
            // Sizes the viewbox to the new bitmap's Width and Height, which the arrow-key limits
            // also read from MainImage.Source.
            MainImage.Source = imgService.ImageSource;
            ImageViewbox.Width = imgService.ImageSource.Width;
            ImageViewbox.Height = imgService.ImageSource.Height;
            // Setting this turns on the wheel and key handlers, which return early until an image
            // has arrived.
            this.IsImageLoaded = true;
        }

        private void MainImage_MouseDown(object sender, MouseButtonEventArgs e)
        {

            switch (e.ChangedButton)
            {
                case MouseButton.Left:
                    Point pixel = GetCorrectedMousePosition(e);
                    // Math.Round uses banker's rounding by default, so 10.5 gives 10 and 11.5
                    // gives 12.
                    int x = (int) Math.Round(pixel.X, 0);
                    int y = (int) Math.Round(pixel.Y, 0);
                    
                    imgService.ToggleBadPixel(x, y);
                    break;
                case MouseButton.Middle:
                    // Zoom 1 takes the reset branch, so the −1 coordinates are never used and the
                    // translation returns to 0.
                    this.ZoomImageViewbox(-1, -1, 1, 1);
                    break;
                default: break;
            }
        }

        private Point GetCorrectedMousePosition(System.Windows.Input.MouseEventArgs e)
        {
            var mousePos = e.GetPosition(MainImage);
            
            // With Rotate on, both axes are mirrored, e.g. width 640 maps X 0 to 639. Coordinate
            // display and bad-pixel toggling both use this mapping.
            if (imgService.Rotate) {
                mousePos.X = MainImage.Source.Width - mousePos.X - 1;
                mousePos.Y = MainImage.Source.Height - mousePos.Y - 1;
            }
            return mousePos;
        }
    }
}

/*
 * Dialog that gathers the inputs for a two-point non-uniformity correction: a low and a high raw
 * file, the frame resolution, and either one combined output path or separate gain and offset
 * paths. Every property setter raises its own change and then IsFormValid, so bindings to
 * IsFormValid re-evaluate after each edit. On OK, the resolution flags are turned into concrete
 * ParamWidth and ParamHeight values and DialogResult is set, which closes the modal window. The
 * caller then reads the properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using RentaRa.Services;
using RentaRa.Models;
using Microsoft.Win32;

namespace RentaRa.Controls
{
    /// <summary>
    /// Interaction logic for TwoPointNucWindow.xaml
    /// </summary>
    public partial class TwoPointNucWindow : Window, INotifyPropertyChanged
    {
        private string _lowFilename;
        private string _highFilename;
        private string _outputFilename;
        private string _gainOutputFilename;
        private string _offsetOutputFilename;
        /// <summary>
        /// These defaults match the regular resolution preset applied in OnOKClick.
        /// </summary>
        private int _width = 640;
        private int _height = 512;
        /// <summary>
        /// Resolution flags. Only IsCustomRes affects validation, and OnOKClick reads the other two
        /// to overwrite the size.
        /// </summary>
        private bool _res_regular = true;
        private bool _res_hd = false;
        private bool _res_custom = false;
        /// <summary>
        /// Output mode flags. Validation chooses between one combined path and two separate paths
        /// from IsCombinedOutput alone.
        /// </summary>
        private bool _combinedOutput = true;
        private bool _separateOutput = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public TwoPointNucWindow()
        {
            InitializeComponent();
        }

        public string LowFilename
        {
            get { return _lowFilename; }
            set
            {
                _lowFilename = value;
                OnPropertyChanged();
            }
        }

        public string HighFilename
        {
            get { return _highFilename; }
            set
            {
                _highFilename = value;
                OnPropertyChanged();
            }
        }

        public string OutputFilename
        {
            get { return _outputFilename; }
            set
            {
                _outputFilename = value;
                OnPropertyChanged();
            }
        }

        public string GainOutputFilename
        {
            get { return _gainOutputFilename; }
            set
            {
                _gainOutputFilename = value;
                OnPropertyChanged();
            }
        }

        public string OffsetOutputFilename
        {
            get { return _offsetOutputFilename; }
            set
            {
                _offsetOutputFilename = value;
                OnPropertyChanged();
            }
        }

        public int ParamWidth
        {
            get { return _width; }
            set
            {
                _width = value;
                OnPropertyChanged();
            }
        }

        public int ParamHeight
        {
            get { return _height; }
            set
            {
                _height = value;
                OnPropertyChanged();
            }
        }

        public bool IsResRegular
        {
            get { return _res_regular; }
            set
            {
                _res_regular = value;
                OnPropertyChanged();
            }
        }

        public bool IsResHD
        {
            get { return _res_hd; }
            set
            {
                _res_hd = value;
                OnPropertyChanged();
            }
        }

        public bool IsCustomRes
        {
            get { return _res_custom; }
            set
            {
                _res_custom = value;
                OnPropertyChanged();
            }
        }

        public bool IsCombinedOutput
        {
            get { return _combinedOutput; }
            set
            {
                _combinedOutput = value;
                OnPropertyChanged();
            }
        }

        public bool IsSeparateOutput
        {
            get { return _separateOutput; }
            set
            {
                _separateOutput = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the size clause reads (width&gt;0 &amp;&amp;
        /// height&gt;0) || not custom, so preset resolutions pass even with a zero size. For
        /// example, custom with 0x512 fails, while regular with 0x512 passes because OnOKClick
        /// replaces the size. Combined mode needs OutputFilename; otherwise both the gain path and
        /// the offset path must be non-blank.
        /// </summary>
        public bool IsFormValid => 
            !string.IsNullOrWhiteSpace(LowFilename) &&
            !string.IsNullOrWhiteSpace(HighFilename) &&
            (ParamWidth > 0 && ParamHeight > 0 || !IsCustomRes) &&
            ((IsCombinedOutput && !string.IsNullOrWhiteSpace(OutputFilename)) ||
             (!IsCombinedOutput && !string.IsNullOrWhiteSpace(GainOutputFilename) && !string.IsNullOrWhiteSpace(OffsetOutputFilename)));

        /// <summary>
        /// Each browse handler updates its property only when the dialog returns true, so
        /// cancelling keeps the previous path.
        /// </summary>
        private void OnBrowseLowClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog o = new OpenFileDialog();
            o.Title = "Open low raw file";
            if (o.ShowDialog() == true)
            {
                LowFilename = o.FileName;
            }
        }

        private void OnBrowseHighClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog o = new OpenFileDialog();
            o.Title = "Open high raw file";
            if (o.ShowDialog() == true)
            {
                HighFilename = o.FileName;
            }
        }

        /// <summary>
        /// This only records the chosen path; no file is created in this window.
        /// </summary>
        private void OnBrowseOutputClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog s = new SaveFileDialog();
            s.Title = "Save combined NUC file";
            if (s.ShowDialog() == true)
            {
                OutputFilename = s.FileName;
            }
        }

        private void OnBrowseGainOutputClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog s = new SaveFileDialog();
            s.Title = "Save gain file";
            if (s.ShowDialog() == true)
            {
                GainOutputFilename = s.FileName;
            }
        }

        private void OnBrowseOffsetOutputClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog s = new SaveFileDialog();
            s.Title = "Save offset file";
            if (s.ShowDialog() == true)
            {
                OffsetOutputFilename = s.FileName;
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it, so no explicit
            // Close is needed.
            DialogResult = false;
        }

        private void OnOKClick(object sender, RoutedEventArgs e)
        {
            // Presets overwrite any typed size, and custom keeps the user's values. The checks run
            // in sequence, so if both presets were set, HD's 1280x720 would win.
            if (IsResRegular)
            {
                ParamWidth = 640;
                ParamHeight = 512;
            }
            if (IsResHD)
            {
                ParamWidth = 1280;
                ParamHeight = 720;
            }

            // This is set last so that the caller sees the resolved width and height when
            // ShowDialog returns.
            DialogResult = true;
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // IsFormValid is raised after every other property change. The nested call passes
            // IsFormValid itself, which stops the recursion after one extra event.
            if (name != nameof(IsFormValid))
                OnPropertyChanged(nameof(IsFormValid));
        }
    }
}

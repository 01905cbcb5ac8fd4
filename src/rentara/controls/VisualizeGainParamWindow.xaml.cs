/*
 * Dialog that collects a gain file path and the frame resolution needed to visualize it, as either
 * a regular or HD preset or a custom width and height. Property setters notify bindings and also
 * re-raise IsFormValid. OK converts the preset flags into ParamWidth and ParamHeight before
 * setting DialogResult, and the caller then reads the values.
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
    /// Interaction logic for VisualizeGainParamWindow.xaml
    /// </summary>
    public partial class VisualizeGainParamWindow : Window, INotifyPropertyChanged
    {
        private string _gainFilename;
        /// <summary>
        /// The default size equals the regular preset.
        /// </summary>
        private int _width = 640;
        private int _height = 512;
        private bool _res_regular = true;
        private bool _res_hd = false;
        private bool _res_custom = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public VisualizeGainParamWindow()
        {
            InitializeComponent();
        }

        public string GainFilename
        {
            get { return _gainFilename; }
            set
            {
                _gainFilename = value;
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

        /// <summary>
        /// Size is checked only for a custom resolution, as (w&gt;0 &amp;&amp; h&gt;0) ||
        /// !IsCustomRes. For example, custom 640x0 is invalid, while a preset with any size is
        /// valid because OK replaces it.
        /// </summary>
        public bool IsFormValid =>
            !string.IsNullOrWhiteSpace(GainFilename) &&
            (ParamWidth > 0 && ParamHeight > 0 || !IsCustomRes);

        private void OnBrowseGainClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog o = new OpenFileDialog();
            o.Title = "Open gain file";
            if (o.ShowDialog() == true)
            {
                // The path is stored only when the user confirms, so cancelling keeps any earlier
                // path.
                GainFilename = o.FileName;
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnOKClick(object sender, RoutedEventArgs e)
        {
            // Presets replace the size in order, regular then HD; with custom selected, the typed
            // values pass through unchanged.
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

            DialogResult = true;
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // Every change also announces IsFormValid; the guard ends the recursion when the
            // nested call's name is IsFormValid.
            if (name != nameof(IsFormValid))
                OnPropertyChanged(nameof(IsFormValid));
        }
    }
}

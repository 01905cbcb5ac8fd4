/*
 * Dialog that collects a raw file name, width, height and format string, with defaults of 640 x
 * 512 and "12-bit LSB". Each property setter raises PropertyChanged for itself and then for
 * IsFormValid, so bindings on the validity flag refresh whenever an input changes. OK and Cancel
 * set DialogResult, which ShowDialog returns to the caller.
 */
using System.ComponentModel;
using Microsoft.Win32;
using System.Windows;
using System.Runtime.CompilerServices;

namespace RentaRa.Controls
{
    /// <summary>
    /// Interaction logic for RawParameterWindow.xaml
    /// </summary>
    public partial class RawParameterWindow : Window, INotifyPropertyChanged
    {
        // defaults - this is only for the zmx detector for now
        #region Private Members

        private string _filename;

        private int _width = 640;

        private int _height = 512;

        private string _format = "12-bit LSB";

        #endregion

        #region Constructor

        public RawParameterWindow()
        {
            InitializeComponent();
        }

        #endregion

        #region Parameter Properties

        public string Filename
        {
            get { return _filename; }
            set
            {
                _filename = value;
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

        public string Format
        {
            get { return _format; }
            set
            {
                _format = value;
                OnPropertyChanged();
            }
        }

        public bool IsFormValid
        {
            get
            {
                // Valid once a non-blank file name is set and both sizes are positive; the format
                // string is not checked.
                return !string.IsNullOrWhiteSpace(Filename) && ParamWidth > 0 && ParamHeight > 0;
            }
        }
        #endregion

        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // ShowDialog returns a nullable bool, so a dismissed dialog counts as no choice and
            // keeps the old name.
            if (ofd.ShowDialog() == true)
            {
                this.Filename = ofd.FileName;
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnOKClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            // The name check ends the recursion, because the extra IsFormValid notification does
            // not notify itself again.
            if (name != nameof(IsFormValid))
            {
                OnPropertyChanged(nameof(IsFormValid));
            }
        }
    }
}

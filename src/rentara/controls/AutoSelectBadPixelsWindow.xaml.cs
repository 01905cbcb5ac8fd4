/*
 * Modal dialog that collects a numeric coefficient for automatic bad-pixel selection and a flag
 * for clearing an existing selection, and exposes both as change-notifying properties. The caller
 * shows it, checks DialogResult, then reads Coefficient and ClearExisting; Coefficient is
 * overwritten from the text box only when the OK validation passes.
 */
using System;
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
    /// Interaction logic for AutoSelectBadPixelsWindow.xaml
    /// </summary>
    public partial class AutoSelectBadPixelsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Default value, kept unless OK parses a valid entry.
        /// </summary>
        private float _coefficient = 2.5f;
        private bool _clearExisting = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public AutoSelectBadPixelsWindow()
        {
            InitializeComponent();
        }

        public float Coefficient
        {
            get { return _coefficient; }
            set
            {
                _coefficient = value;
                OnPropertyChanged();
            }
        }

        public bool ClearExisting
        {
            get { return _clearExisting; }
            set
            {
                _clearExisting = value;
                OnPropertyChanged();
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnOKClick(object sender, RoutedEventArgs e)
        {
            // Parsing follows the current culture; text that fails to parse leaves the dialog open
            // with a warning.
            if (float.TryParse(CoefficientTextBox.Text, out float coef))
            {
                // Both bounds are inclusive: 0 and 10 pass, while 10.5 is rejected and the dialog
                // stays open.
                if (coef < 0f || coef > 10f)
                {
                    MessageBox.Show("Coefficient should typically be between 0 and 5 (max 10).",
                        "Invalid Range", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The parsed value is copied into the property before closing so that the caller
                // reads the validated number.
                Coefficient = coef;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Please enter a valid numeric coefficient value.",
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

/*
 * Shows an open-file dialog with the given title and returns the chosen path; closing it without a
 * choice throws ArgumentException instead of returning.
 */
using System;
using Microsoft.Win32;

namespace RentaRa.Services
{
    public static class DialogService
    {
        public static string OpenLocalFileDialog(string header) {
            var dialog = new Microsoft.Win32.OpenFileDialog {
                Title = header
            };
            if (dialog.ShowDialog() != true) {
                throw new ArgumentException("File was not chosen.");
            }
            return dialog.FileName;
        }
    }
}

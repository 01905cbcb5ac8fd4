/*
 * Turns a bound boolean into a brush, green for true and red for false. The value must be a
 * non-null bool or the cast throws, and converting back always throws NotImplementedException.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace RentaRa.Converters
{
    public class BoolToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            bool boolValue = (bool)value;
            return boolValue ? Brushes.Green : Brushes.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }

    }
}

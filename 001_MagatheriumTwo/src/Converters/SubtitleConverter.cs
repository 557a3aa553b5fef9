/*
 * Flattens text to one line by turning CR and LF into spaces and then halving runs of spaces once,
 * so "a\r\nb" becomes "a  b" and then "a b".
 */
using System;
using System.Windows.Data;
using System.Globalization;
namespace MagatheriumTwo.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class SubtitleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((string)value).Replace('\r',' ').Replace('\n',' ').Replace("  ", " ");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

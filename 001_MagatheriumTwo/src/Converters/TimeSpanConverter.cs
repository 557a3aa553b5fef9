/*
 * Formats a TimeSpan as clock text whose width depends on its size; non-TimeSpan values give an
 * empty string, and converting back is not supported.
 */
using System;
using System.Windows.Data;
using System.Globalization;
namespace MagatheriumTwo.Converters
{
    [ValueConversion(typeof(TimeSpan), typeof(string))]
    public class TimeSpanConverter : IValueConverter
    {
        /// <summary>
        /// Zero gives an empty string. Under an hour the result is minutes and seconds, so 5m7s
        /// gives "05:07"; under ten hours the hour has one digit, so 1h2m3s gives "1:02:03";
        /// otherwise it has two, as in "12:00:00".
        /// </summary>
        public static string Get(TimeSpan tim)
        {
            if (tim == TimeSpan.Zero)
            {
                return "";
            }
            if (tim < TimeSpan.FromHours(1))
            {
                return tim.ToString("mm\\:ss");
            }
            if (tim < TimeSpan.FromHours(10))
            {
                return tim.ToString("h\\:mm\\:ss");
            }
            return tim.ToString("hh\\:mm\\:ss");
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            TimeSpan? tim = value as TimeSpan?;
            if (tim == null)
            {
                return "";
            }
            return Get(tim.Value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

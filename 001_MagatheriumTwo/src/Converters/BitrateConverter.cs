/*
 * Formats a nullable unsigned bitrate for one-way WPF binding as a short Gbps, Mbps or Kbps text,
 * stepping units by powers of 1024; null and zero both show as an empty string.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;
using Microsoft.WindowsAPICodePack.Shell;

namespace MagatheriumTwo.Converters
{
    [ValueConversion(typeof(uint?), typeof(string))]
    public class BitrateConverter : IValueConverter
    {
        #region IValueConverter メンバ

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            uint? bitrate = (uint?)value;
            uint val = 0;

            if (bitrate == null)
                return "";
            if (bitrate == 0)
                return "";
            else
            {
                val = (uint)bitrate;
                // Divisors are tried from largest to smallest, and the first one not above the
                // value picks the unit. For example, 1536000 fails 1073741824 but passes 1048576,
                // giving 1536000 / 1048576 ≈ 1.46, shown as "1.5 Mbps".
                uint[] byteTotal = { 1073741824, 1048576, 1024 };
                string[] unit = { "Gbps", "Mbps", "Kbps" };

                for (int i = 0; i < byteTotal.Length; i++)
                {
                    if (val >= byteTotal[i])
                        return string.Format("{0:#,##0.0} " + unit[i], (double)val / byteTotal[i]);
                }
            }
            if (val == 0)
                return "N/A";

            // Values from 1 to 1023 match no divisor and are shown as a bare count followed by
            // "byte".
            return string.Format("{0}byte", val);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Text cannot be turned back into a bitrate, so a two-way binding throws here.
            throw new NotSupportedException();
        }

        #endregion
    }


}

/*
 * Formats a nullable byte count as a size in the largest fitting unit; converting back is not
 * supported.
 */
using System;
using System.Windows.Data;
using System.Globalization;
namespace MagatheriumTwo.Converters
{
    [ValueConversion(typeof(ulong?), typeof(string))]
    public class FileSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return GetSize((ulong?)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Null gives an empty string. Units are tried from GB down, so 1536 gives "1.5 KB " and
        /// 512 gives "512byte"; the unit text already ends in a space, so the format adds a second
        /// one.
        /// </summary>
        public string GetSize(ulong? sz)
        {
            if (sz == null)
            {
                return "";
            }
            UInt64 size = sz.Value;

            UInt64[] sizeList = { (UInt64)1024 * 1024 * 1024, (UInt64)1024 * 1024, (UInt64)1024 };
            string[] sizeType = { "GB ", "MB ", "KB " };

            for (int i = 0; i < sizeList.Length; i++)
            {
                if (size >= sizeList[i])
                {
                    return string.Format("{0:#,##0.0} " + sizeType[i], (double)size / sizeList[i]);
                }
            }
            return string.Format("{0}byte", size);
        }
    }
}

/*
 * Turns a grouping key into a header label: FILE_SIZE_GROUP and FILE_DATE_GROUP values become
 * fixed names, strings pass through unchanged and anything else becomes an empty string.
 * Converting back is not supported.
 */
using System;
using System.Windows.Data;
using System.Globalization;
namespace MagatheriumTwo.Converters
{
    [ValueConversion(typeof(Object), typeof(string))]
    public class FileGroupConverter : IValueConverter
    {
        private const long MEGA = 1048576;
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is FILE_SIZE_GROUP)
            {
                FILE_SIZE_GROUP fileGroup = (FILE_SIZE_GROUP)value;
                switch (fileGroup)
                {
                    case FILE_SIZE_GROUP.FOLDER:
                        return "folder";
                    case FILE_SIZE_GROUP.SMALL:
                        return "small";
                    case FILE_SIZE_GROUP.LARGE:
                        return "large";
                    // Size groups other than FOLDER, SMALL and LARGE are shown by their underlying
                    // number, so a member whose value is 100 reads "100M Class".
                    default:
                        int megbyte = (int)value;
                        return string.Format("{0}M Class", megbyte);
                }
            }
            if (value is FILE_DATE_GROUP)
            {
                FILE_DATE_GROUP fileGroup = (FILE_DATE_GROUP)value;
                switch (fileGroup)
                {
                    case FILE_DATE_GROUP.FOLDER:
                        return "folder";
                    // The date labels read, in order: today, yesterday, the day before yesterday,
                    // this week, last week, within a month, within two months and within a year.
                    case FILE_DATE_GROUP.TODAY:
                        return "今日";
                    case FILE_DATE_GROUP.YESTADAY:
                        return "昨日";
                    case FILE_DATE_GROUP.THREE_DAYS:
                        return "一昨日";
                    case FILE_DATE_GROUP.THIS_WEEK:
                        return "今週";
                    case FILE_DATE_GROUP.LAST_WEEEK:
                        return "先週";
                    case FILE_DATE_GROUP.THIS_MONTH:
                        return "一ヶ月以内";
                    case FILE_DATE_GROUP.TWO_MONTHS:
                        return "二ヶ月以内";
                    case FILE_DATE_GROUP.THIS_YEAR:
                        return "一年以内";
                    // Any other date group falls through to the label for more than a year.
                    default:
                        return "一年以上";
                }
            }
            if (value is string)
            {
                return value as string;
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

/*
 * Turns a bound collection into Visible when it has at least one item and into Collapsed when it
 * is empty or null; converting back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;
namespace MagatheriumTwo.Converters
{
    [ValueConversion(typeof(ICollection<Object>), typeof(Visibility))]
    public class CollectionVisibilityConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that does not implement IEnumerable makes this cast throw.
            System.Collections.IEnumerable itemsource = (System.Collections.IEnumerable)value;
            if (itemsource == null)
            {
                return Visibility.Collapsed;
            }
            // Count walks the whole sequence even though one item would decide the result.
            if (itemsource.Cast<Object>().Count() > 0)
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

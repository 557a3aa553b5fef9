/*
 * Value converter that flips Visibility for bindings: Visible becomes Collapsed, and any other
 * value, including Hidden, becomes Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvdetecVideoHost
{
    [ValueConversion(typeof(Visibility), typeof(Visibility))]
    public class VisibilityInverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility visible = (Visibility)value;
            return visible==Visibility.Visible?Visibility.Collapsed:Visibility.Visible;   
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way binding is supported; converting back throws.
            throw new NotSupportedException();
        }
    }
}

/*
 * Turns a nullable bool into an icon: true gives the OK image, false the cancel image and null no
 * image. Both images are loaded once into static fields and shared by every instance; converting
 * back is not supported.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Media.Imaging;
namespace MagatheriumTwo.Converters
{
    [ValueConversion(typeof(bool?), typeof(BitmapSource))]
	public class FlvModeToIconConverter : IValueConverter
	{
		static BitmapImage NGIcon =  new BitmapImage( new Uri("/Images/Small/button_cancel.png", UriKind.RelativeOrAbsolute)); 
        static BitmapImage OkIcon = new BitmapImage(new Uri("/Images/Small/button_ok.png", UriKind.RelativeOrAbsolute));
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool? succeeded = (bool?)value;
            if (succeeded == null)
            {                 
                return null;
            }
            if (succeeded.Value)
            {
                return OkIcon;
            }
            return NGIcon; 
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

	}
}

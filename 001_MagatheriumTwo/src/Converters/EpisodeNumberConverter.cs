/*
 * Turns an episode number and an optional second number into display text, for example 3 and 4
 * give "3-4"; converting back is not supported.
 */
using System;
using System.Windows.Data;
using System.Globalization;
namespace MagatheriumTwo.Converters
{
    [ValueConversion(typeof(double), typeof(string))]
    public class EpisodeNumberConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Both values must be boxed doubles; a missing entry or another type, such as a boxed
            // int, makes a cast throw, and the result is an empty string.
            try
            {
                double episode = (double)values[0];
                double secondNumber = (double)values[1];
                return Get(episode, secondNumber);
            }
            catch
            {
                return "";
            }
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Negative episodes give an empty string. Whole numbers print without decimals and others
        /// with one decimal, so 2.5 and 0 give "2.5", while 0.5 gives ".5" because "#" drops a zero
        /// integer part. The second number is appended only when greater than zero.
        /// </summary>
        public string Get(double episode, double SecondNumber)
        {
            if (episode < 0)
            {
                return "";
            }
            string text = "";
            if (episode == Math.Floor(episode))
            {
                text = episode.ToString();
            }
            else
            {
                text = episode.ToString("#.0");
            }
            if (SecondNumber > 0)
            {
                if (SecondNumber == Math.Floor(SecondNumber))
                {
                    text = text + "-" + SecondNumber.ToString();
                }
                else
                {
                    text = text + "-" + SecondNumber.ToString("#.0");
                }
            }
            return text;
        }
    }
}

/*
 * Adds a Mask brush dependency property, default null, to a RadioButton, and points the default
 * style key at ImageRadioButton so a theme style keyed by this type applies instead of the
 * RadioButton style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace MagatheriumTwo.Control
{
    public class ImageRadioButton : RadioButton
    {
        public static readonly DependencyProperty MaskProperty =
            DependencyProperty.Register("Mask", typeof(Brush)
            , typeof(ImageRadioButton), new PropertyMetadata(null));

        static ImageRadioButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(ImageRadioButton),
                new FrameworkPropertyMetadata(typeof(ImageRadioButton)));
        }
        public Brush Mask
        {
            set { SetValue(MaskProperty, value); }
            get { return (Brush)GetValue(MaskProperty); }
        }
    }
}

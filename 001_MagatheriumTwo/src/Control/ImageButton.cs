/*
 * Adds a Mask brush dependency property, default null, to a Button, and points the default style
 * key at ImageButton so a theme style keyed by this type applies instead of the Button style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace MagatheriumTwo.Control
{
    public class ImageButton : Button
    {
        public static readonly DependencyProperty MaskProperty =
            DependencyProperty.Register("Mask", typeof(Brush)
            , typeof(ImageButton), new PropertyMetadata(null));

        static ImageButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(ImageButton),
                new FrameworkPropertyMetadata(typeof(ImageButton)));
        }

        public Brush Mask
        {
            set { SetValue(MaskProperty, value); }
            get { return (Brush)GetValue(MaskProperty); }
        }
    }
}

/*
 * Adds a Mask brush dependency property, default null, to a ToggleButton, and points the default
 * style key at ImageToggleButton so a theme style keyed by this type applies instead of the
 * ToggleButton style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace MagatheriumTwo.Control
{
    public class ImageToggleButton : System.Windows.Controls.Primitives.ToggleButton
    {
        public static readonly DependencyProperty MaskProperty =
            DependencyProperty.Register("Mask", typeof(Brush)
            , typeof(ImageToggleButton), new PropertyMetadata(null));

        static ImageToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(ImageToggleButton),
                new FrameworkPropertyMetadata(typeof(ImageToggleButton)));
        }
        public Brush Mask
        {
            set { SetValue(MaskProperty, value); }
            get { return (Brush)GetValue(MaskProperty); }
        }
    }
}

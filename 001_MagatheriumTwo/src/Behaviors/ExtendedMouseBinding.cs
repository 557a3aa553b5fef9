/*
 * Lets a XAML mouse binding name the side mouse buttons, which the stock MouseAction values cannot
 * express. ExtendedMouseBinding re-declares Gesture only so that XAML text for it passes through
 * ExtendedMouseGestureConverter. That converter turns "XButton1" or "XButton2" into an
 * ExtendedMouseGesture and hands any other text to the stock converter. The resulting gesture
 * matches input while the chosen side button is held.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Markup;

namespace MagatheriumTwo.Behaviors
{
    /// <summary>
    /// XButton対応したMouseBinding
    /// </summary>
    public class ExtendedMouseBinding : MouseBinding
    {
        /// <summary>
        /// The attributes are the only change; getting and setting still go straight to the base
        /// binding.
        /// </summary>
        [ValueSerializer(typeof(MouseGestureValueSerializer))]
        [TypeConverter(typeof(ExtendedMouseGestureConverter))]
        public override InputGesture Gesture
        {
            get
            {
                return base.Gesture;
            }

            set
            {
                base.Gesture = value;
            }
        }
    }

    /// <summary>
    /// XButton対応したGestureクラス
    /// </summary>
    public class ExtendedMouseGesture : MouseGesture
    {
        private readonly MouseButton _mouseButton;

        public ExtendedMouseGesture(MouseButton mouseButton)
        {
            _mouseButton = mouseButton;
        }

        /// <summary>
        /// Tests the mouse's current button state, not which button the event changed, so it is
        /// true for any mouse input event that arrives while that button is down. A non-mouse
        /// device, or any other stored button, gives false.
        /// </summary>
        public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            MouseDevice mouse = inputEventArgs.Device as MouseDevice;
            if (mouse != null)
            {
                switch (_mouseButton)
                {
                    case MouseButton.XButton1:
                        if (mouse.XButton1 == MouseButtonState.Pressed)
                        {
                            return true;
                        }
                        break;

                    case MouseButton.XButton2:
                        if (mouse.XButton2 == MouseButtonState.Pressed)
                        {
                            return true;
                        }
                        break;
                }
            }

            return false;
        }
    }

    public class ExtendedMouseGestureConverter : MouseGestureConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object source)
        {
            switch (source.ToString())
            {
                // The comparison is exact and case-sensitive, so text such as "xbutton1" or
                // "LeftClick" goes to the base converter.
                case "XButton1":
                    return new ExtendedMouseGesture(MouseButton.XButton1);

                case "XButton2":
                    return new ExtendedMouseGesture(MouseButton.XButton2);

                default:
                    return base.ConvertFrom(context, culture, source);
            }
        }
    }
}

/*
 * Runs view-model commands when list box entries are clicked or double-clicked, by adding an event
 * setter to the list box's item container style the first time each command property is set. Each
 * setter sends the entry's mouse event to a handler, which runs the current command with the
 * clicked ListBoxItem as its parameter while the behavior is attached; a sealed style keeps its
 * setters, so a detached behavior's handlers do nothing. Nothing is wired unless the list box has
 * an item container style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace WpfLib.Behaviors
{
    public class ListBoxBehaviors : Behavior<ListBox>
    {
        public static readonly DependencyProperty ClickCommandProperty = DependencyProperty.Register("ClickCommand", typeof(ICommand), typeof(ListBoxBehaviors), new PropertyMetadata(null, new PropertyChangedCallback(ClickCommandChanged)));
        public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register("DoubleClickCommand", typeof(ICommand), typeof(ListBoxBehaviors), new PropertyMetadata(null, new PropertyChangedCallback(DoubleClickCommandChanged)));
        private bool _clickSetterAdded;
        private bool _doubleClickSetterAdded;

        public ICommand ClickCommand
        {
            get { return (ICommand)GetValue(ClickCommandProperty); }
            set { SetValue(ClickCommandProperty, value); }
        }

        public ICommand DoubleClickCommand
        {
            get { return (ICommand)GetValue(DoubleClickCommandProperty); }
            set { SetValue(DoubleClickCommandProperty, value); }
        }

        protected override void OnAttached()
        {
            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
        }

        /// <summary>
        /// PropertyMetadata needs static callbacks, so these forward to the instance overloads by
        /// casting the sender, which is the behavior that owns the property.
        /// </summary>
        private static void ClickCommandChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ListBoxBehaviors)sender).ClickCommandChanged(e);
        }

        private static void DoubleClickCommandChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ListBoxBehaviors)sender).DoubleClickCommandChanged(e);
        }

        private void ClickCommandChanged(DependencyPropertyChangedEventArgs e)
        {
            if (!_clickSetterAdded && AssociatedObject.ItemContainerStyle != null)
            {
                // PreviewMouseDown tunnels, so this handler runs before the ListBoxItem handles
                // the press itself. It is added once, since the handler reads the command at click
                // time and the style is sealed once its items use it.
                _clickSetterAdded = true;
                AssociatedObject.ItemContainerStyle.Setters.Add(new EventSetter(ListBoxItem.PreviewMouseDownEvent, new MouseButtonEventHandler(OnMouseClick)));
            }
        }

        private void DoubleClickCommandChanged(DependencyPropertyChangedEventArgs e)
        {
            if (!_doubleClickSetterAdded && AssociatedObject.ItemContainerStyle != null)
            {
                _doubleClickSetterAdded = true;
                AssociatedObject.ItemContainerStyle.Setters.Add(new EventSetter(ListBoxItem.MouseDoubleClickEvent, new MouseButtonEventHandler(OnMouseDoubleClick)));
            }
        }

        private void OnMouseClick(object sender, MouseEventArgs e)
        {
            // PreviewMouseDown fires for any button, so this check runs the command only while the
            // left button is pressed. ClickCommand is read at click time, so a later rebinding
            // takes effect.
            if (AssociatedObject != null && e.LeftButton == MouseButtonState.Pressed && ClickCommand != null)
            {
                // The parameter is the ListBoxItem container, not the bound data item.
                ClickCommand.Execute(sender);
            }
        }

        private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (AssociatedObject != null && DoubleClickCommand != null)
            {
                DoubleClickCommand.Execute(sender);
            }
        }
    }
}

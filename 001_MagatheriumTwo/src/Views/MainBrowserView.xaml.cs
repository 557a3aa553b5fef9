/*
 * Shows or hides a secondary browser pane below the main one when the bindable
 * IsSubBrowserVisibility flag changes, animating the lower grid row's height over 500 ms. The
 * static change callback registered with the dependency property forwards each change to an
 * instance handler, which drives UpRowDefinition, DownRowDefinition, the sub-browser view and the
 * splitter together. The constructor puts the layout into the hidden state, matching the
 * property's default of false.
 */
using System;
using System.Windows;
using System.Windows.Controls;



namespace MagatheriumTwo.Views
{
    /// <summary>
    /// MainBrowserView.xaml の相互作用ロジック
    /// </summary>
    public partial class MainBrowserView : UserControl
    {
        /// <summary>
        /// 区切り
        /// </summary>
        public static readonly DependencyProperty IsSubBrowserVisibilityProperty =
            DependencyProperty.Register("IsSubBrowserVisibility", typeof(bool), typeof(MainBrowserView),
            new PropertyMetadata(false, new PropertyChangedCallback(IsSubBrowserVisibilityChanged))
        );

        /// <summary>
        /// 区切り
        /// </summary>
        public bool IsSubBrowserVisibility
        {
            get { return (bool)GetValue(IsSubBrowserVisibilityProperty); }
            set { SetValue(IsSubBrowserVisibilityProperty, value); }
        }

        /// <summary>
        /// 区切り
        /// </summary>
        static private void IsSubBrowserVisibilityChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered for MainBrowserView, so the sender is the instance whose
            // property changed; the cast forwards the change to that instance's own handler.
            var view = (MainBrowserView)sender;

            view.IsSubBrowserVisibilityChanged(e);
        }

        /// <summary>
        /// 区切り
        /// </summary>
        /// <param name="e"></param>
        private void IsSubBrowserVisibilityChanged(DependencyPropertyChangedEventArgs e)
        {
            // When showing, the pane and splitter become visible first so the row growth is seen,
            // and the bottom row animates to half the grid's current pixel height; for an 800 px
            // tall grid it grows to 400 px.
            if ((bool)e.NewValue == true)
            {
                MySubBrowserView.Visibility = Visibility.Visible;
                MyGridSpritter.Visibility = Visibility.Visible;

                this.UpRowDefinition.Height = new GridLength(
                    100, GridUnitType.Star
                );

                var animation = new WpfLib.GridLengthAnimation()
                {
                    To = new GridLength(MainGrid.ActualHeight / 2),
                    Duration = new Duration(TimeSpan.FromMilliseconds(500.0)),
                    AccelerationRatio = 0.5,
                };

                // An animation overrides the row's local Height while it holds, so this takes
                // effect over the 0 height set in the constructor.
                this.DownRowDefinition.BeginAnimation(
                    RowDefinition.HeightProperty,
                    animation
                );
            }
            else
            {
                this.UpRowDefinition.Height = new GridLength(
                    100, GridUnitType.Star
                );

                // When hiding, the animation starts from the row's current height, whether it came
                // from the earlier animation or from dragging the splitter, and shrinks it to 0;
                // from 400 px it reaches 0 after 500 ms.
                var animation = new WpfLib.GridLengthAnimation()
                {
                    From = new GridLength(DownRowDefinition.Height.Value),
                    To = new GridLength(0),
                    Duration = new Duration(TimeSpan.FromMilliseconds(500.0)),
                    AccelerationRatio = 0.5,
                };

                // Collapsing waits for the animation to finish, because collapsing first would
                // remove the pane's content while its row was still shrinking.
                animation.Completed += (object sender, EventArgs ex) =>
                {
                    MySubBrowserView.Visibility = Visibility.Collapsed;
                    MyGridSpritter.Visibility = Visibility.Collapsed;
                };

                this.DownRowDefinition.BeginAnimation(
                    RowDefinition.HeightProperty,
                    animation
                );
            }
        }

        /// <summary>
        /// 区切り
        /// </summary>
        public MainBrowserView()
        {
            InitializeComponent();

            // This initial hidden layout matches the property's default of false, so the first
            // change to true runs the show branch from a zero-height bottom row.
            MySubBrowserView.Visibility = System.Windows.Visibility.Collapsed;
            MyGridSpritter.Visibility = System.Windows.Visibility.Collapsed;

            this.UpRowDefinition.Height = new GridLength(
                100, GridUnitType.Star
            );

            this.DownRowDefinition.Height = new GridLength(
                0
            );
        }
    }
}

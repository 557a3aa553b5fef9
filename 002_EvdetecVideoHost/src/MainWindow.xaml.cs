/*
 * Hosts the video window and serves it over a local named pipe. The constructor builds a
 * VideoControl around the XAML media element and grid, publishes that same instance as the WCF
 * service, and makes it the DataContext, so pipe calls and UI bindings share one object. Mouse
 * movement near the bottom edge animates the control bar open or closed. A 200 ms polling timer
 * keeps the position slider in step with playback, while dragging the slider seeks. Maximizing
 * switches to borderless full screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.ServiceModel;

namespace EvdetecVideoHost
{
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Service host for the pipe endpoint; Dispose closes it.
        /// </summary>
        protected ServiceHost Sh;

        //プロパティ
        private VideoControl _videoControl;

        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private System.Windows.Threading.DispatcherTimer _timPlaylist;

        private System.Windows.Threading.DispatcherTimer StatusTimer;

        private bool _inControlerArea = true;
        private double ControlerHeight = 67;
        /// <summary>
        /// Lock object used only by Delay.
        /// </summary>
        private object lcDeley = new object();

        public MainWindow()
        {
            InitializeComponent();
            _notifyIcon = new System.Windows.Forms.NotifyIcon();
            _notifyIcon.Text = "Evdetec Video";
            // Loaded from a file path relative to the working directory, not from the embedded
            // resource.
            _notifyIcon.Icon = new System.Drawing.Icon("MBlue.ico");
            _notifyIcon.Visible = true;

            var trayMenu = new System.Windows.Forms.ContextMenuStrip();
            var exitItem = new System.Windows.Forms.ToolStripMenuItem();
            exitItem.Text = "終了";
            trayMenu.Items.Add(exitItem);
            // The tray's exit item ends the whole application, not just this window.
            exitItem.Click += (sender, e) =>
            {
                Application.Current.Shutdown();
            };
            _notifyIcon.ContextMenuStrip = trayMenu;

            //VideoControlのインスタンスを生成
            _videoControl = new VideoControl(MyMediaUriElement, ElementGrid);
            _videoControl.ShutDownEvent += new VideoControl.ShutDownHandler(videoControl_ShutDownEvent);

            // Passing an instance makes WCF route every pipe call to this one VideoControl, so it
            // must exist before the host opens.
            Sh = new ServiceHost(_videoControl);
            Sh.AddServiceEndpoint(typeof(EvlaNix.IVideoWindowService), new NetNamedPipeBinding(), @"net.pipe://localhost/EvdetecVideo");
            Sh.Open();

            // The field starts as true, so this assignment differs from it and collapses the bar
            // from its XAML height of 67 down to 0.
            InControlerArea = false;

            this.DataContext = _videoControl;
            InitTimer();
            _timPlaylist = new System.Windows.Threading.DispatcherTimer();
            _timPlaylist.Interval = TimeSpan.FromSeconds(2);
            // Hides the playlist two seconds after the pointer leaves it; entering again stops the
            // timer first.
            _timPlaylist.Tick += (s, e) =>
            {
                ((System.Windows.Threading.DispatcherTimer)s).Stop();
                MyPlaylistView.Visibility = Visibility.Collapsed;
            };

            // The XAML also routes MouseWheel to Grid_PreviewMouseWheel, so one notch runs both
            // handlers and each moves the volume.
            this.MouseWheel += (sender, e) =>
            {
                if (e.Delta > 0)
                { VolumeSlider.Value++; }
                else
                { VolumeSlider.Value--; }
            };
        }

        //コントローラーにいるかどうか
        public bool InControlerArea
        {
            get
            {
                return _inControlerArea;
            }
            set
            {
                // The animation starts only on a real change, so a stream of MouseMove events
                // inside the same zone does not keep restarting it.
                if (_inControlerArea != value)
                {
                    _inControlerArea = value;
                    if (value == true)
                    {
                        DoubleAnimation myDoubleAnimation = new DoubleAnimation();
                        // Starting from ActualHeight lets a reversal midway, such as 30 px,
                        // continue smoothly instead of jumping to a fixed start.
                        myDoubleAnimation.From = MyControlerGrid.ActualHeight;
                        myDoubleAnimation.To = ControlerHeight;
                        myDoubleAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(500));
                        MyControlerGrid.BeginAnimation(Grid.HeightProperty, myDoubleAnimation);
                    }
                    else
                    {
                        DoubleAnimation myDoubleAnimation = new DoubleAnimation();
                        myDoubleAnimation.From = MyControlerGrid.ActualHeight;
                        myDoubleAnimation.To = 0;
                        myDoubleAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(500));
                        MyControlerGrid.BeginAnimation(Grid.HeightProperty, myDoubleAnimation);
                    }
                }
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Makes Dispose(bool) run its body once; later calls do nothing.
        /// </summary>
        private bool disposedValue = false; // 重複する呼び出しを検出するには

        // マネージ状態を破棄します (マネージ オブジェクト)。
        public void Dispose()
        {
            Dispose(true);
        }

		protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Closing the host shuts the pipe endpoint so no more calls reach _videoControl.
                    if (Sh != null)
                    {
                        Sh.Close();
                        Sh = null;
                    }
                }
                disposedValue = true;
            }
        }
        #endregion

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Stops playback and clears the source after base.OnClosing has run.
            MyMediaUriElement.Stop();
            MyMediaUriElement.Source = null;
            StatusTimer.Stop();
            _notifyIcon.Dispose();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Delay(Action action)
        {
            lock (lcDeley)
            {
                System.Windows.Threading.DispatcherTimer t = new System.Windows.Threading.DispatcherTimer();
                t.Interval = TimeSpan.FromMilliseconds(1000);
                t.Tick += (s, e) =>
                {
                    ((System.Windows.Threading.DispatcherTimer)s).Stop();
                    action();
                };
                t.Start();
            }
        }

        private void Grid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Dividing Delta by its absolute value gives a step of plus or minus one whatever the
            // notch size, for example 120 becomes 1 and -240 becomes -1.
            VolumeSlider.Value = VolumeSlider.Value + e.Delta / Math.Abs((double)e.Delta);
        }

        private void InitTimer()
        {
            StatusTimer = new System.Windows.Threading.DispatcherTimer();
            StatusTimer.Interval = TimeSpan.FromMilliseconds(200);
            StatusTimer.Tick += (s, e) =>
            {
                // The timer stops itself while it updates and restarts at the end, so each tick
                // finishes before the next 200 ms interval begins.
                StatusTimer.Stop();
                //表示時間とスライダーの位置を調節
                if ((MyMediaUriElement.MediaDuration > MyMediaUriElement.MediaPosition) && !PositionSlider.IsMouseCaptureWithin)
                {
                    // Comparing before assigning avoids raising ValueChanged when nothing changed.
                    if (PositionSlider.Maximum != MyMediaUriElement.MediaDuration) { PositionSlider.Maximum = MyMediaUriElement.MediaDuration; }
                    if (PositionSlider.Value != MyMediaUriElement.MediaPosition) { PositionSlider.Value = MyMediaUriElement.MediaPosition; }
                }
                StatusTimer.Start();
            };
            StatusTimer.Start();
        }

        private void MenuClose_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
            _videoControl.StopCommand.Execute();
        }

        private void MenuMinimam_Click(object sender, RoutedEventArgs e)
        {
            this.Topmost = false;
            this.WindowState = WindowState.Minimized;
        }

        private void MenuPlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (_videoControl.LoadPlaylist())
            {
                MyPlaylistView.Visibility = Visibility.Visible;
            }
        }

        private void MenuScreen_Click(object sender, RoutedEventArgs e)
        {
            _videoControl.ScreenChange();
        }

        private void videoControl_ShutDownEvent()
        {
            Close();
        }

        private void MyPlaylist_PlaylistSelected(object sender, System.EventArgs e)
        {
            var pl = sender as EvlaNix.VhPlaylistItem;
            if (pl != null)
            {
                _videoControl.PlaylistSelected(pl);
            }
        }

        private void MyPlaylistView_MouseEnter(object sender, MouseEventArgs e)
        {
            _timPlaylist.Stop();
        }

        private void MyPlaylistView_MouseLeave(object sender, MouseEventArgs e)
        {
            _timPlaylist.Start();
        }

        private void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only a mouse-held slider seeks; values written by the status timer arrive without
            // capture and are ignored here.
            if (PositionSlider.IsMouseCaptureWithin)
            {
                // Slider values are in the same ticks as MediaPosition; 50,000,000 ticks becomes
                // 5000 ms before going to SetPosition.
                var milliseconds = TimeSpan.FromTicks((long)PositionSlider.Value).TotalMilliseconds;
                _videoControl.SetPosition(milliseconds);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                _videoControl.Stop();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window starts at the location VideoControl reports, then minimizes.
            this.Left = _videoControl.Location.X;
            this.Top = _videoControl.Location.Y;
            this.WindowState = WindowState.Minimized;
            // Queued on the dispatcher so the hide runs after Loaded returns, leaving the window
            // hidden until shown again.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.Visibility = System.Windows.Visibility.Hidden;
            }));
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            InControlerArea = false;
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // True when the pointer is in the bottom 67 px; with a 720 px high window that means Y
            // above 653.
            InControlerArea = e.GetPosition(this).Y > this.ActualHeight - ControlerHeight;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            //Maximizedの時に全画面フルスクリーン
            if (WindowState == WindowState.Maximized)
            {
                this.ShowInTaskbar = false;
                this.WindowStyle = WindowStyle.None;
                _videoControl.SetTheme();
            }
        }
    }
}

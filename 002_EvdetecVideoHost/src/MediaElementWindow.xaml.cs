/*
 * Exposes the view model as a WCF service on a local named pipe so another process can drive
 * playback, and keeps this window hidden and then minimized at the view model's location until
 * that program acts. A 200 ms timer copies the media position and duration into the position
 * slider. Dragging the slider sends a seek back through the view model. Mouse movement near the
 * bottom edge animates the control bar open or shut. A 2 s one-shot timer hides the playlist
 * overlay once the pointer has left it.
 */
using System;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace EvdetecVideoHost
{
	/// <summary>
	/// MediaElementWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MediaElementWindow : Window,IDisposable
	{
		/// <summary>
		/// Stopped when the pointer enters the playlist and restarted when it leaves, so the
		/// overlay hides 2 s after the last exit.
		/// </summary>
		private DispatcherTimer _timPlaylist;
		/// <summary>
		/// Starts true so that the constructor's assignment of false counts as a change and runs
		/// the collapse animation.
		/// </summary>
		private bool _inControlerArea = true;
		/// <summary>
		/// Equals the control grid's height in the XAML, and is also the band above the window's
		/// bottom edge that reveals the bar.
		/// </summary>
		private double ControlerHeight = 67;
		private MediaElementViewModel _vm;
		private DispatcherTimer StatusTimer;
		protected ServiceHost Sh;

		public MediaElementWindow()
		{
			InitializeComponent();

			_vm = new MediaElementViewModel(MyMediaElement,this,ElementGrid);
			_vm.ShutDownEvent += _vm_ShutDownEvent;
			// The host is given the view model object itself, so every pipe call is answered by
			// this one instance.
			Sh = new ServiceHost(_vm);
			Sh.AddServiceEndpoint(
					typeof(EvlaNix.IVideoWindowService),
					new System.ServiceModel.NetNamedPipeBinding(),
					"net.pipe://localhost/EvdetecVideo");

			// Opened before the window is shown, so the controlling program can connect while the
			// window is still hidden.
			Sh.Open();

			InControlerArea = false;
			this.Hide();

			this.DataContext = _vm;

			InitTimer();
			// Volume moves by exactly 1 per wheel event, whatever the size of Delta; the slider
			// clamps the value to its range.
			this.MouseWheel += (sender, e) =>
							{
								if (e.Delta > 0)
								{ VolumeSlider.Value++; }
								else { VolumeSlider.Value--; }
							};
		}


		public bool InControlerArea
		{
			get { return _inControlerArea; }
			set
			{
				// Acting only on a change keeps repeated MouseMove events from restarting the
				// animation.
				if (_inControlerArea != value)
				{
					_inControlerArea = value;
					if (value)
					{
						// Starting from ActualHeight lets a reversal mid-animation continue from
						// the current height. The animation overrides the fixed height set in the
						// XAML.
						var ani = new System.Windows.Media.Animation.DoubleAnimation(MyControlerGrid.ActualHeight, ControlerHeight, TimeSpan.FromMilliseconds(500));
						MyControlerGrid.BeginAnimation(HeightProperty, ani);
					}
					else
					{
						var ani = new System.Windows.Media.Animation.DoubleAnimation(MyControlerGrid.ActualHeight, 0, TimeSpan.FromMilliseconds(500));
						MyControlerGrid.BeginAnimation(HeightProperty, ani);
					}

				}
			}
		}

		private object lcDispose = new object();
		public void Dispose()
		{
		
			// The lock and null check make a second Dispose call do nothing.
			lock (lcDispose)
			{
				if (Sh != null)
				{
					Sh.Close();
					Sh = null;
					 

				}
			}
			
		}
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);
			MyMediaElement.Stop();
			MyMediaElement.Source = null;
			StatusTimer.Stop();
		}
		private void _vm_ShutDownEvent()
		{
			this.Close();
		}


		private object lcDeley = new object();
		private void Delay(Action action)
		{
			lock (lcDeley)
			{
				var tim = new System.Windows.Threading.DispatcherTimer();
				tim.Interval = TimeSpan.FromMilliseconds(1000);
				tim.Tick += (s, e) =>
							{
								((System.Windows.Threading.DispatcherTimer)s).Stop();
								action();
							};
				tim.Start();
			}
		}
		private void InitTimer()
		{
			StatusTimer = new DispatcherTimer();
			StatusTimer.Interval = TimeSpan.FromMilliseconds(200);
			// The timer stops while it updates and restarts afterwards, so the next 200 ms is
			// counted from the end of each update.
			StatusTimer.Tick += (s, e) =>
							{
								StatusTimer.Stop();
								if (MyMediaElement.NaturalDuration.HasTimeSpan)
								{
									// Skipped while the user holds the slider thumb, so the timer
									// does not pull it away mid-drag. Because mouse capture is
									// absent for these writes, ValueChanged does not seek back.
									if (MyMediaElement.NaturalDuration.TimeSpan > MyMediaElement.Position && !PositionSlider.IsMouseCaptureWithin)
									{
										// Slider units are seconds: a 1:30 clip gives Maximum 90.
										if (PositionSlider.Maximum != MyMediaElement.NaturalDuration.TimeSpan.TotalSeconds)
										{ PositionSlider.Maximum = MyMediaElement.NaturalDuration.TimeSpan.TotalSeconds; }
										if (PositionSlider.Value != MyMediaElement.Position.TotalSeconds)
										{ PositionSlider.Value = (MyMediaElement.Position.TotalSeconds); }
									}
								}
								StatusTimer.Start();
							};
			StatusTimer.Start();

			_timPlaylist = new System.Windows.Threading.DispatcherTimer();
			_timPlaylist.Interval = TimeSpan.FromSeconds(2);
			_timPlaylist.Tick += (s, e) =>
					{
						((System.Windows.Threading.DispatcherTimer)s).Stop();
						MyPlaylistView.Visibility = Visibility.Hidden;
					};
			 
		}
		private void MenuClose_Click(object sender, RoutedEventArgs e)
		{
			_vm.StopCommand.Execute();

			this.Close();
		}

		private void MenuPlaylist_Click(object sender, RoutedEventArgs e)
		{
			// The overlay appears only when LoadPlaylist reports success; its hide timer starts
			// only after the pointer leaves it.
			if (_vm.LoadPlaylist())
			{
				MyPlaylistView.Visibility = Visibility.Visible;
			}
		}

		private void MenuScreen_Click(object sender, RoutedEventArgs e)
		{
			_vm.ScreenChange();
		}

		private void MyPlaylistView_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			_timPlaylist.Stop();
		}

		private void MyPlaylistView_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			_timPlaylist.Start();
		}

		private void MyPlaylistView_PlaylistSelected(object sender, EventArgs e)
		{
			var item = sender as EvlaNix.VhPlaylistItem;
			if (item != null)
			{
				_vm.PlaylistSelected(item);
			}
		}

		private void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Only user drags seek: a slider value of 75.5 is sent as 75500 ms.
			if (PositionSlider.IsMouseCaptureWithin)
			{
				var milliseconds = TimeSpan.FromSeconds(PositionSlider.Value).TotalMilliseconds;
				_vm.SetPosition(milliseconds);
			}
		}
		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				_vm.Stop();
			}
		}
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.Left = _vm.Location.X;
			this.Top = _vm.Location.Y;
		
			this.WindowState = System.Windows.WindowState.Minimized;
		}

		private void Window_MouseLeave(object sender, MouseEventArgs e)
		{
			InControlerArea = false;
		}

		private void Window_MouseMove(object sender, MouseEventArgs e)
		{
			// With ActualHeight 400 the bar opens when the pointer's Y exceeds 333.
			InControlerArea = e.GetPosition(this).Y > this.ActualHeight - ControlerHeight;
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// When maximized, the taskbar button and window chrome are removed. Restoring the
			// window does not undo this.
			if (this.WindowState == WindowState.Maximized)
			{
				this.ShowInTaskbar = false;
				this.WindowStyle = WindowStyle.None;
				_vm.SetTheme();
			}
		}
	}
}

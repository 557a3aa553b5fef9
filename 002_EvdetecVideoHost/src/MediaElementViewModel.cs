/*
 * Implements the video window service: one object receives the controlling client's calls, drives
 * a WPF MediaElement and reports back through the client's callback channel. Starting a file
 * stores that channel, shows and positions the window, keeps the display awake and sets the source
 * on the dispatcher. MediaOpened then shows the window, and a short timer applies the volume and
 * any resume position. Seeks are deferred through a second timer, and screenshots go through
 * FrameworkElementCapturer. The transport and playlist commands bound in the view forward to the
 * client rather than acting locally. Stop hides the window and releases the awake state.
 */
using EvlaNix;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace EvdetecVideoHost
{
    /// <summary>
    /// One instance answers every service call, so its fields and the stored callback channel are
    /// shared by all callers.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class MediaElementViewModel : BindableBase, IVideoWindowService
    {
        private DelegateCommand _capture_command;
        private DelegateCommand _next_command;
        private DelegateCommand _pause_command;
        private DelegateCommand _play_command;
        private DelegateCommand _prev_command;
        private DelegateCommand _screen_change_command;
        private DelegateCommand _stop_command;
        /// <summary>
        /// Callback channel of the client that last started a file. It is null until ResumeStart
        /// runs, and every callback path skips its call while it is null.
        /// </summary>
        private IVideoCallback _client;
        private FrameworkElementCapturer _capture;
        private MediaElement _element;
        private object lcScreen = new object();
        /// <summary>
        /// Last point the window was moved to. Starting at (-1,-1) makes the first setwindow call
        /// differ from Location and move the window.
        /// </summary>
        private Point p_location = new Point(-1, -1);
        /// <summary>
        /// Path of the loaded file. ResumeStart ignores a request for this same path, and Stop
        /// clears it.
        /// </summary>
        private string _file = "";
        private string _programTitle;
        /// <summary>
        /// Position to jump to once the media has opened. The OpenTimer tick applies it and then
        /// resets it to zero.
        /// </summary>
        private TimeSpan _resume = TimeSpan.Zero;
        private Window MyWindow;
        private bool _IsPlaying;
        private string _title = "";
        
        private DispatcherTimer SeekTimer;
        private object _lcSeekTimer = new object();
        private TimeSpan _seekTimeSpan = TimeSpan.Zero;
        private string _timeString = "";
        private DispatcherTimer OpenTimer;
        private double _volume;
        private string _theme = "";
        public Point Location;

        /// <summary>
        /// Runs the capture directly on the calling thread, whereas Capture queues it on the
        /// dispatcher.
        /// </summary>
        public DelegateCommand CaptureCommand => _capture_command
            ?? (_capture_command = new DelegateCommand(CaptureExecute,
              () => (true)));

        public IVideoCallback Client
        {
            get { return _client; }
        }

        public bool IsPlaying
        {
            get => _IsPlaying;
            set => SetProperty(ref _IsPlaying, value);
        }

        /// <summary>
        /// These commands do not act on the player: they ask the client to act, and they do nothing
        /// while no client is known.
        /// </summary>
        public DelegateCommand NextCommand => _next_command
                    ?? (_next_command = new DelegateCommand(NextCommandExecute));

        public DelegateCommand PauseCommand => _pause_command
                    ?? (_pause_command = new DelegateCommand(PauseCommandExecute));

        public DelegateCommand PlayCommand => _play_command
                    ?? (_play_command = new DelegateCommand(PlayCommandExecute));

        public ObservableCollection<VhPlaylistItem> PlaylistItems { get; set; }

        public DelegateCommand PrevCommand => _prev_command
                    ?? (_prev_command = new DelegateCommand(PrevCommandExecute));

        public string ProgramTitle
        {
            get { return _programTitle; }
            set
            {
                if (_programTitle != value)
                {
                    _programTitle = value;
                    OnPropertyChanged("ProgramTitle");
                }
            }
        }

        public DelegateCommand ScreenChangeCommand => _screen_change_command
                    ?? (_screen_change_command = new DelegateCommand(ScreenChange));

        public DelegateCommand StopCommand => _stop_command
                    ?? (_stop_command = new DelegateCommand(StopCommandExecute));

        public string TimeString
        {
            get { return _timeString; }
            set
            {
                if (_timeString != value)
                {
                    _timeString = value;
                    OnPropertyChanged("TimeString");
                }
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Volume on a 0 to 100 scale. The setter also pushes it to the player, so 75 becomes
        /// MediaElement.Volume 0.75.
        /// </summary>
        public double VolumeSliderValue
        {
            get => _volume;
            set
            {
                if (_volume != value)
                {
                    _volume = value;
                    Volume = value;
                    OnPropertyChanged("VolumeSliderValue");
                }
            }
        }

        private double Volume
        {
            get
            {
                if (_element == null)
                {

                    return 0;
                }
                return (_element.Volume * 100);
            }

            set
            {

                if (value == 0)
                {
                    _element.Volume = 0.0;
                }
                else
                {
                    _element.Volume = value / 100;
                }
            }
        }

        public event ShutDownHandler ShutDownEvent;

        /// <summary>
        /// The element must be assigned before CreateHandlers runs, because that method subscribes
        /// to the element's MediaOpened and MediaEnded events.
        /// </summary>
        public MediaElementViewModel(MediaElement element, Window window, FrameworkElement frame)
        {
            MyWindow = window;
            InitSeekTimer();
            InitPlaylist();
            _capture = new FrameworkElementCapturer(frame);
            _element = element;
            CreateHandlers();
        }

        public void Capture()
        {
            // Queued on the dispatcher so the capture runs on the UI thread, which owns the
            // element and the capturer's visuals.
            Application.Current.Dispatcher.BeginInvoke(new Action(CaptureExecute));
        }

        public string[] GetAudioDeviceList()
        {
            return new string[] { "" };
        }

        /// <summary>
        /// Builds the status from the player's live values. As a side effect it refreshes
        /// TimeString from the formatted time and duration. Duration is zero while NaturalDuration
        /// has no time span.
        /// </summary>
        public VideoStatus GetStatus()
        {
            var ret = new VideoStatus();
            ret.IsPlaying = IsPlaying;
            if (_element.NaturalDuration.HasTimeSpan)
            {
                ret.Duration = _element.NaturalDuration.TimeSpan;
            }
            else
            {
                ret.Duration = TimeSpan.Zero;

            }
            ret.Time = _element.Position;
            ret.Volume = VolumeSliderValue;
            TimeString = ret.TimeString + " / " + ret.DurationString;
            ret.File = Title;
            ret.Fullname = _file;
            return ret;
        }

        /// <summary>
        /// Clears the list and asks the client to send it again; the items come back through
        /// SetPlaylist.
        /// </summary>
        public bool LoadPlaylist()
        {
            PlaylistItems.Clear();
            if (Client != null)
            {
                Client.GetPlaylistCallBack();
            }
            return true;
        }

        public void Pause()
        {
            IsPlaying = false;
            _element.Pause();
        }

        public void Play()
        {
            IsPlaying = true;
            _element.Play();
        }

        public void PlayFile(string file)
        {
            ResumeStart(file, TimeSpan.Zero);
        }

        public void PlaylistSelected(VhPlaylistItem item)
        {
            if (Client != null)
            {
                Client.PlaylistSelectedCallBack(item.FullName);
            }
        }

        /// <summary>
        /// Requesting the file that is already loaded does nothing, even with a different resume
        /// time. The caller's callback channel is stored here, so a client becomes reachable once
        /// it starts a file.
        /// </summary>
        public void ResumeStart(string file, TimeSpan resume)
        {
            if (file == _file)
            {
                return;
            }
            _file = file;
            Title = Path.GetFileName(file);
            _client = OperationContext.Current.GetCallbackChannel<IVideoCallback>();
            setwindow();
            // A playing file is stopped and its source cleared before the new source is set. The
            // calling thread then waits half a second.
            if (IsPlaying)
            {
                _element.Stop();
                _element.Source = null;
                Thread.Sleep(500);
            }


            _resume = resume;
            // Keeps the system and display awake until Stop resets the state to Continuous alone.
            SetThreadExecutionState(ExecutionState.SystemRequired | ExecutionState.DisplayRequired | ExecutionState.Continuous);
            // The source is set on the dispatcher. The resume position is applied later, by
            // OpenTimer after MediaOpened fires.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _element.Source = new Uri(file);
                _element.Play();

            }));
        }

        public void ScreenChange()
        {
            if (_client != null)
            {
                try
                {
                    // Locking the channel stops callbacks from different threads from overlapping.
                    // A failed callback is only written to the console, so playback carries on.
                    lock (_client)
                    {
                        _client.ScreenChangeCallback();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        public void SetAudioRenderer(string renderer)
        {

        }

        public void SetPlaylist(List<VhPlaylistItem> items)
        {
            if (items == null)
            {
                return;
            }
            // Items are added in Number order without clearing the list, so LoadPlaylist's Clear
            // must come first to get a fresh list. The item that matches the loaded file is marked
            // selected, and ProgramTitle ends up as the last item's title.
            foreach (var item in items.OrderBy(x => x.Number))
            {
                item.SetImage();
                if (item.FullName == _file)
                {
                    item.IsSelected = true;
                }
                PlaylistItems.Add(item);
                ProgramTitle = item.Title;
            }
        }

        /// <summary>
        /// Debounces seeks: every call replaces the target, which is applied 300 ms after the timer
        /// starts. A call while the timer is already running only replaces the target. For example,
        /// calls for 10 s and then 20 s within that window give one seek to 20 s.
        /// </summary>
        public void SetPosition(double milliseconds)
        {
            lock (_lcSeekTimer)
            {
                _seekTimeSpan = TimeSpan.FromMilliseconds(milliseconds);
                SeekTimer.Start();
            }
        }

        /// <summary>
        /// Location must be set before setwindow reads it. setwindow leaves the window normal at
        /// the new point, and maximizing afterwards makes it fill the screen at that point.
        /// </summary>
        public void SetScreen(Point location)
        {
            lock (lcScreen)
            {
                Location = location;
                setwindow();
                if (Application.Current.MainWindow.Visibility == Visibility.Visible)
                {
                    Application.Current.MainWindow.WindowState = WindowState.Maximized;
                }
            }
        }

        public void SetTheme(string theme)
        {
            try
            {
                _theme = theme;
            }
            catch
            {
                //ignore
            }
        }

        public void SetTheme()
        {
            if (!string.IsNullOrWhiteSpace(_theme))
            {
                SetTheme(_theme);
            }
        }

        public void SetVolume(double volume)
        {
            VolumeSliderValue = volume;
        }

        /// <summary>
        /// Disables and stops the player, then raises ShutDownEvent for the owner to act on.
        /// </summary>
        public void ShutDown()
        {
            _element.IsEnabled = false;
            _element.Stop();
            ShutDownEvent();
        }

        /// <summary>
        /// Clearing _file lets the same file be started again. Resetting the execution state to
        /// Continuous alone lets the system and display sleep again.
        /// </summary>
        public void Stop()
        {
            _file = "";
            _element.Stop();
            _element.Source = null;
            MyWindow.Visibility = Visibility.Hidden;
            SetThreadExecutionState(ExecutionState.Continuous);
            if (_client != null)
            {
                try
                {
                    lock (_client)
                    {
                        _client.MediaClosed();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        private void CaptureExecute()
        {
            if (_client != null)
            {
                try
                {
                    lock (_client)
                    {
                        var file = _capture.Capture();
                        _client.Captured(file);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }

        }

        private void CreateHandlers()
        {
            OpenTimer = new DispatcherTimer();
            OpenTimer.Interval = TimeSpan.FromMilliseconds(300);
            // Runs once, 300 ms after MediaOpened. It applies the stored volume, so 50 gives
            // MediaElement.Volume 0.5, then seeks to the resume point and clears it.
            OpenTimer.Tick += (s, e) =>
            {
                OpenTimer.Stop();
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Volume = _volume;
                    if (_resume != TimeSpan.Zero)
                    {
                        _element.Position = _resume;


                    }
                    _resume = TimeSpan.Zero;
                }
                ));
            };
            // Fires when the new source is ready: it starts OpenTimer, marks playback as running,
            // shows the window and tells the client.
            _element.MediaOpened += (s, e) =>
            {
                OpenTimer.Start();
                IsPlaying = true;
                MyWindow.Visibility = Visibility.Visible;
                if (_client != null)
                {
                    try
                    {
                        lock (_client)
                        {
                            _client.MediaOpend();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message, e);
                    }
                }
            };

            // At the end of the media only the flag changes and the client is told; the source
            // stays loaded.
            _element.MediaEnded += (s, e) =>
            {
                IsPlaying = false;

                if (_client != null)
                {
                    try
                    {

                        lock (_client)
                        {
                            _client.MediaEnded();

                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message, e);
                    }
                }
            };
        }

        private void InitPlaylist()
        {
            PlaylistItems = new ObservableCollection<VhPlaylistItem>();
        }

        private void InitSeekTimer()
        {
            SeekTimer = new DispatcherTimer();
            SeekTimer.Interval = TimeSpan.FromMilliseconds(300);
            // The timer stops itself on its first tick, so each Start gives exactly one seek.
            SeekTimer.Tick += (s, e) =>
            {
                SeekTimer.Stop();
                lock (_lcSeekTimer)
                {
                    _element.Position = _seekTimeSpan;
                }
            };
        }

        private void NextCommandExecute()
        {
            if (Client != null)
            {
                Client.NextCallback();
            }
        }

        private void PauseCommandExecute()
        {
            if (Client != null)
            {
                Client.PauseCallback();
            }
        }

        private void PlayCommandExecute()
        {
            if (Client != null)
            {
                Client.PlayCallback();
            }
        }

        private void PrevCommandExecute()
        {
            if (Client != null)
            {
                Client.PrevCallback();
            }
        }

        /// <summary>
        /// Moves the main window only when its Left has a value and either the target differs from
        /// the last move or the window is not maximized. The window is first set to Normal so that
        /// Left and Top take effect, then made borderless and topmost.
        /// </summary>
        private void setwindow()
        {
            var w = Application.Current.MainWindow;
            w.Visibility = Visibility.Visible;
            if (!double.IsNaN(w.Left))
            {
                if (Location.X != p_location.X ||
                  Location.Y != p_location.Y ||
                  w.WindowState != WindowState.Maximized)
                {

                    w.WindowState = WindowState.Normal;
                    w.Left = Location.X;
                    w.Top = Location.Y;
                    w.WindowStyle = WindowStyle.None;
                    w.Topmost = true;
                    p_location = Location;


                }
            }
        }

        private void StopCommandExecute()
        {
            if (Client != null)
            {
                Client.StopCallback();
            }
        }
        #region Thread ExecutionState Enum

        /// <summary>
        /// Flags for the Win32 SetThreadExecutionState call. Continuous keeps the other flags in
        /// force until the next call, and Continuous alone clears them.
        /// </summary>
        [FlagsAttribute]
        public enum ExecutionState : uint
        {
            Null = 0,
            SystemRequired = 1,
            DisplayRequired = 2,
            Continuous = 0x80000000,
        }
        /// <summary>
        /// The previous state that the call returns is not used.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);


        #endregion

        public delegate void ShutDownHandler();

    }
}

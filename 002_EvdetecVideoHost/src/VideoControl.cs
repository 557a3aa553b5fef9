/*
 * Exposes one shared WCF service object that drives a WPFMediaKit player element and also serves
 * as the view model for the playback window. Controller calls are applied to the element and the
 * main window, some of them by posting to the WPF dispatcher. The element's open, close and end
 * events and the window's commands go back through the callback channel taken during the latest
 * GetStatus or ResumeStart call. Two 300 ms dispatcher timers defer work: one applies volume and
 * the resume position after a file opens, and the other applies the last requested seek.
 */
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using EvlaNix;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Windows;
using WPFMediaKit.DirectShow.Controls;

namespace EvdetecVideoHost
{
    /// <summary>
    /// Single instance mode sends every client call to this one object, so _client, _file and the
    /// timers are shared by all callers, and the most recent caller's callback channel is the one
    /// used.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class VideoControl : BindableBase, IVideoWindowService
    {
        [Flags]
        public enum ExecutionState : uint
        {
            Null = 0,
            SystemRequired = 0x00000001,
            DisplayRequired = 0x00000002,
            Continuous = 0x80000000,
        }
        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        private static extern ExecutionState SetThreadExecutionState(
            ExecutionState esFlags);
        public Point Location;
        private FrameworkElementCapturer _capture;

        private DelegateCommand _capture_command;
        private IVideoCallback _client = null;

        private MediaUriElement _element;

        private string _file = "";

        private bool _is_playing;

        private DelegateCommand _next_command;

        private DelegateCommand _pause_command;

        private DelegateCommand _play_command;

        private DelegateCommand _prev_command;
        private string _programTitle;
        /// <summary>
        /// Resume position in ticks, where zero means start from the beginning. ResumeStart sets it
        /// before changing the source so that MediaOpened and OpenTimer can read it.
        /// </summary>
        private long _resume;

        private DelegateCommand _screen_change_command;

        private object _lcSeekTimer = new object();

        /// <summary>
        /// Latest seek target in ticks, shared by SetPosition and the SeekTimer tick under
        /// _lcSeekTimer.
        /// </summary>
        private long _seekTimeSpan;

        private DelegateCommand _stop_command;

        private string _theme = "";

        private string _timeString = "";

        private string _title = "";

        private double _volume;

        private object lcScreen = new object();

        /// <summary>
        /// Last location the window was moved to. Because it starts at (-1,-1), the first setwindow
        /// call always repositions the window.
        /// </summary>
        private Point p_location = new Point(-1, -1);

        private System.Windows.Threading.DispatcherTimer OpenTimer;

        private System.Windows.Threading.DispatcherTimer SeekTimer;

        /// <summary>
        /// InitHandlers runs after _element is assigned because it subscribes to the element's
        /// events.
        /// </summary>
        public VideoControl(MediaUriElement element, System.Windows.FrameworkElement frame)
        {
            InitSeekTimer();
            InitPlaylist();
            _element = element;
            _capture = new FrameworkElementCapturer(frame);
            InitHandlers();
        }

        public delegate void ShutDownHandler();

        public event ShutDownHandler ShutDownEvent;

        public DelegateCommand CaptureCommand
        {
            get { return _capture_command ?? (_capture_command = new DelegateCommand(CaptureExecute, () => true)); }
        }

        public IVideoCallback Client
        {
            get { return _client; }
        }

        public bool IsPlaying
        {
            get { return _is_playing; }
            set
            {
                if (_is_playing != value)
                {
                    _is_playing = value;
                    OnPropertyChanged(() => IsPlaying);
                }
            }
        }

        public DelegateCommand NextCommand
        {
            get { return _next_command ?? (_next_command = new DelegateCommand(NextCommandExecute)); }
        }

        public DelegateCommand PauseCommand
        {
            get { return _pause_command ?? (_pause_command = new DelegateCommand(PauseCommandExecute)); }
        }

        public DelegateCommand PlayCommand
        {
            get { return _play_command ?? (_play_command = new DelegateCommand(PlayCommandExecute)); }
        }

        public ObservableCollection<VhPlaylistItem> PlaylistItems { get; set; }

        public DelegateCommand PrevCommand
        {
            get { return _prev_command ?? (_prev_command = new DelegateCommand(PrevCommandExecute)); }
        }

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

        public DelegateCommand ScreenChangeCommand
        {
            get { return _screen_change_command ?? (_screen_change_command = new DelegateCommand(ScreenChange)); }
        }

        public DelegateCommand StopCommand
        {
            get { return _stop_command ?? (_stop_command = new DelegateCommand(StopCommandExecute)); }
        }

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
        /// Volume on the 0 to 100 scale used by the controller. The getter reads the element's
        /// actual volume back through Volume, while the setter stores the value in _volume and
        /// applies it.
        /// </summary>
        public double VolumeSliderValue
        {
            get { return Volume; }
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

        /// <summary>
        /// Maps 0 to 100 onto element volume 0.7 to 1.0, with 0 meaning silent. Example: 50 gives
        /// (0.5*30+70)/100 = 0.85, and 0.85 reads back as (0.85-0.7)*1000/3 = 50. Any element
        /// volume at or below 0.7 reads as 0.
        /// </summary>
        private double Volume
        {
            get
            {
                if (_element == null)
                    return 0;
                if (_element.Volume <= 0.7)
                    return 0;
                return (_element.Volume - 0.7) * 1000 / 3;
            }
            set
            {
                if (value == 0)
                    _element.Volume = 0;
                else
                    _element.Volume = (((value / 100) * 30) + 70) / 100;
            }
        }

        /// <summary>
        /// Queues the capture on the application dispatcher instead of running it on the caller's
        /// thread.
        /// </summary>
        public void Capture()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(CaptureExecute));
        }

        public string[] GetAudioDeviceList()
        {
            return MultimediaUtil.AudioRendererNames.ToArray();
        }

        /// <summary>
        /// Also records the caller's callback channel and refreshes the bound IsPlaying and
        /// TimeString properties, so a controller that polls status keeps the window display
        /// current.
        /// </summary>
        public VideoStatus GetStatus()
        {
            _client = OperationContext.Current.GetCallbackChannel<IVideoCallback>();
            VideoStatus status = new VideoStatus
            {
                IsPlaying = _element.IsPlaying,
                Duration = System.TimeSpan.FromTicks(_element.MediaDuration),
                Time = System.TimeSpan.FromTicks(_element.MediaPosition),
                Volume = VolumeSliderValue
            };
            IsPlaying = status.IsPlaying;
            TimeString = status.TimeString + " / " + status.DurationString;
            status.File = Title;
            status.Fullname = _file;
            return status;
        }        
        
        /// <summary>
        /// SetPlaylist only appends items, so the list is cleared first and the controller is then
        /// asked to send the items back. Without a callback channel from an earlier call the list
        /// is only cleared.
        /// </summary>
        public bool LoadPlaylist()
        {
            PlaylistItems.Clear();
            if (Client != null)
                Client.GetPlaylistCallBack();
            return true;
        }
        public void Pause()
        {
            _element.Pause();
        }

        public void Play()
        {
            _element.Play();
        }

        public void PlayFile(string file)
        {
            ResumeStart(file, TimeSpan.Zero);
        }

        public void PlaylistSelected(VhPlaylistItem item)
        {
            if(Client!=null)
                Client.PlaylistSelectedCallBack(item.FullName);
        }

        /// <summary>
        /// Returns at once when asked for the file already loaded; Stop clears _file so the same
        /// file can be started again. Must run inside a service call, because the callback channel
        /// comes from the current operation context.
        /// </summary>
        public async void ResumeStart(string file, System.TimeSpan resume)
        {
            if (file == _file) return;
            _file = file;
            Title = Path.GetFileName(file);
            _client = OperationContext.Current.GetCallbackChannel<IVideoCallback>();
            setwindow();
            Application.Current.MainWindow.WindowState = WindowState.Maximized;

            // On the UI thread, current media is stopped and detached before the new source is
            // set. _resume is assigned before the source so that the MediaOpened handler sees the
            // new value.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_element.IsPlaying || _element.Source != null)
                {
                    _element.Stop();
                    _element.Source = null;
                }
                this._resume = resume.Ticks;
                this._element.Source = new Uri(file);
                this._element.Play();
            }).Task;

            // Combining Continuous with SystemRequired and DisplayRequired keeps the system and
            // display awake, and Stop later resets this with Continuous alone.
            SetThreadExecutionState(ExecutionState.SystemRequired | ExecutionState.DisplayRequired | ExecutionState.Continuous);
        }

        public void ScreenChange()
        {
            if(Client!=null)
               Client.ScreenChangeCallback();
        }

        public void SetAudioRenderer(string renderer)
        {
            _element.AudioRenderer = renderer;
        }

        /// <summary>
        /// Adds items sorted by Number without clearing, marks the item matching the current file
        /// as selected, and leaves ProgramTitle set to the last item's title. An empty list changes
        /// nothing.
        /// </summary>
        public void SetPlaylist(System.Collections.Generic.List<VhPlaylistItem> items)
        {
            if (items == null) return;
            foreach (var item in items.OrderBy(x => x.Number))
            {
                item.SetImage();
                if (item.FullName == _file)
                    item.IsSelected = true;
                PlaylistItems.Add(item);
                ProgramTitle = item.Title;
            }
        }

        /// <summary>
        /// Each call overwrites the target and starts SeekTimer, and the tick 300 ms later applies
        /// only the most recent target. Example: 90000 ms becomes 900,000,000 ticks.
        /// </summary>
        public void SetPosition(double milliseconds)
        {
            lock (_lcSeekTimer)
            {
                _seekTimeSpan = TimeSpan.FromMilliseconds(milliseconds).Ticks;
                SeekTimer.Start();
            }
        }

        /// <summary>
        /// On the dispatcher, setwindow moves the window in Normal state, and the window is then
        /// maximized again if visible so it fills the screen at the new location.
        /// </summary>
        public void SetScreen(Point location )
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    lock(lcScreen)
                    {
                        Location = location;
                        setwindow();
                        if (Application.Current.MainWindow.Visibility == Visibility.Visible)
                            Application.Current.MainWindow.WindowState = WindowState.Maximized;
                    }
                }));
        }

        /// <summary>
        /// Only stores the theme name.
        /// </summary>
        public void SetTheme(string theme)
        {
            try
            {
                _theme = theme;
            }
            catch { }
        }    
        
        public void SetTheme()
        {
            if (!string.IsNullOrWhiteSpace(_theme))
                SetTheme(_theme);
        }

        public void SetVolume(double volume)
        {
            VolumeSliderValue = volume;
        }

        /// <summary>
        /// ShutDownEvent is invoked directly, so it needs at least one subscriber.
        /// </summary>
        public void ShutDown()
        {
            _element.IsEnabled = false;
            _element.Stop();
            ShutDownEvent();
        }

        /// <summary>
        /// Clearing _file lets ResumeStart accept the same file again. Passing Continuous alone
        /// clears the keep-awake flags set when playback started.
        /// </summary>
        public void Stop()
        {
            _file = "";
            _element.Stop();
            _element.Source = null;
            Application.Current.MainWindow.Visibility = Visibility.Collapsed;
            SetThreadExecutionState(ExecutionState.Continuous);

        }

        /// <summary>
        /// Locking _client serializes this callback with the media event callbacks, and any failure
        /// is written to the console instead of propagating.
        /// </summary>
        private void CaptureExecute()
        {
            if (_client != null)
            {
                try
                {
                    lock (_client)
                    {
                        string bitmapstring = _capture.Capture();
                        _client.Captured(bitmapstring);
                    }

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        private void InitHandlers()
        {
            // OpenTimer runs once, 300 ms after a file opens, to reapply volume and jump to the
            // resume position.
            OpenTimer = new System.Windows.Threading.DispatcherTimer();
            OpenTimer.Interval = TimeSpan.FromMilliseconds(300);
            OpenTimer.Tick += (s, e) =>
            {
                OpenTimer.Stop();
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Volume = _volume;
                    // The resume position is applied once and then cleared, so later opens do not
                    // reuse it.
                    if (_resume != 0)
                    {
                        _element.MediaPosition = _resume;
                    }
                    _resume = 0;

                }));
            };
            // Backs the resume point up by five seconds when it is more than five seconds in and
            // more than five seconds before the end. Example: 60 s in a 600 s file resumes at 55
            // s, while 3 s or 598 s are kept unchanged.
            _element.MediaOpened += (s, e) =>
            {
                var resume = TimeSpan.FromTicks(_resume);
                if (resume>TimeSpan.FromSeconds(5)&&
                    TimeSpan.FromTicks(_element.MediaDuration)-TimeSpan.FromSeconds(5)>resume)
                    _resume = (resume-TimeSpan.FromSeconds(5)).Ticks;

                OpenTimer.Start();
                // Shows the window once media opens, then notifies the controller under the same
                // lock as the other callbacks.
                Application.Current.MainWindow.Visibility = Visibility.Visible;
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
            _element.MediaClosed += (s, e) =>
            {
                if (_client != null)
                {
                    try
                    {
                        lock (_client)
                        {
                            _client.MediaClosed();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message, e);
                    }
                }
            };
            _element.MediaEnded += (s, e) =>
            {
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
            // SeekTimer fires once per start, because it stops itself before applying the seek
            // target.
            SeekTimer = new System.Windows.Threading.DispatcherTimer();
            SeekTimer.Interval = TimeSpan.FromMilliseconds(300);
            SeekTimer.Tick += (s, e) =>
            {
                SeekTimer.Stop();
                lock (_lcSeekTimer)
                {
                    _element.MediaPosition = _seekTimeSpan;
                }
            };
        }

        /// <summary>
        /// Window commands do not control playback directly. They forward to the controller and do
        /// nothing without a callback channel.
        /// </summary>
        private void NextCommandExecute()
        {
            if (Client != null)
                Client.NextCallback();
        }

        private void PauseCommandExecute()
        {
            if (_client != null)
                _client.PauseCallback();
        }

        private void PlayCommandExecute()
        {
            if (_client != null)
                _client.PlayCallback();
        }

        private void PrevCommandExecute()
        {
            if (Client != null)
                Client.PrevCallback();
        }

        /// <summary>
        /// Always makes the window visible. It moves the window only when the target changed or the
        /// window is not maximized: it switches to Normal, moves to Location, and becomes
        /// borderless and topmost, and callers maximize it afterwards.
        /// </summary>
        private void setwindow()
        {
            Window w = Application.Current.MainWindow;
            w.Visibility = Visibility.Visible;
            
            if (double.IsNaN(w.Left))
            {
                return;
            }

            if (Location.X != p_location.X || Location.Y != p_location.Y || w.WindowState != WindowState.Maximized)
            {
                w.WindowState=WindowState.Normal;
                w.Left = Location.X;
                w.Top = Location.Y;
                w.WindowStyle = WindowStyle.None;
                w.Topmost = true;
                p_location = Location;
            }

         }

        private void StopCommandExecute()
        {
            if (_client != null)
                _client.StopCallback();
        }

    }
}

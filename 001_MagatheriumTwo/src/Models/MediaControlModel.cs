/*
 * Client side of the video window: starts EvdetecVideoHost.exe when its pipe is not up, drives it
 * through IVideoWindowService (net.pipe://localhost/EvdetecVideo), handles its IVideoCallback
 * calls, polls its status while a file is open, keeps the playing folder's playlist and
 * screenshots, and writes the folder's resume point. MediaPlaylist holds the playing folder's
 * video files.
 */
using EvlaNix;
using MagatheriumTwo.Constant;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.WindowsAPICodePack.Shell;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace MagatheriumTwo.Models
{
    /// <summary>
    /// 再生中フォルダのプレイリスト
    /// </summary>
    internal class MediaPlaylist
    {
        /// <summary>
        /// フォルダの動画ファイル(話数順)
        /// </summary>
        public ObservableCollection<FileItem> Files { get; } = new ObservableCollection<FileItem>();
    }

    /// <summary>
    /// ビデオウインドウ(EvdetecVideoHost)の操作
    /// </summary>
    internal class MediaControlModel : BindableBase, IDisposable
    {
        #region 定数
        /// <summary>
        /// The host program is looked up in the program's own folder (see StartHost) and serves the
        /// pipe at PipeAddress.
        /// </summary>
        private const string HostFile = "EvdetecVideoHost.exe";
        private const string PipeAddress = "net.pipe://localhost/EvdetecVideo";
        // ステータス取得の間隔
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// This is the wait after MediaOpend before the saved volume is sent.
        /// </summary>
        private static readonly TimeSpan VolumeDelay = TimeSpan.FromMilliseconds(600);
        // レジュームを書く間隔(ステータス取得の回数)
        private const int ResumeSaveCount = 10;
        // StopIfPlayingがクローズを待つ上限
        private static readonly TimeSpan CloseWaitLimit = TimeSpan.FromSeconds(5);
        #endregion

        /// <summary>
        /// Errors from calls, callbacks and polling are logged here rather than thrown to the UI.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        #region private
        /// <summary>
        /// This is created once on the first OpenChannel and reused for every later factory, so all
        /// callbacks reach this instance.
        /// </summary>
        private VideoCallback _callback;
        /// <summary>
        /// These are tasks of StopIfPlaying callers. ClearPlaying completes and removes them all.
        /// The list is locked because adding and completing can happen from different paths.
        /// </summary>
        private readonly List<TaskCompletionSource<bool>> _closeWaiters = new List<TaskCompletionSource<bool>>();
        /// <summary>
        /// Guards _chain, so each Post appends to the tail in one step.
        /// </summary>
        private readonly object _lcChain = new object();
        /// <summary>
        /// Guards _service and _factory. Connect, Invoke and Dispose all change them under this
        /// lock.
        /// </summary>
        private readonly object _lcChannel = new object();
        /// <summary>
        /// This is the tail of the call chain. Each Post continues from it, so calls to the host
        /// run one at a time in the order they were posted.
        /// </summary>
        private Task _chain = Task.CompletedTask;
        private bool _disposed;
        private DuplexChannelFactory<IVideoWindowService> _factory;
        private FolderProperty _folderProperty;
        private ObservableCollection<ImageItem> _imageItems;
        // 再生要求からファイルが閉じるまで
        private bool _isActive;
        private MediaPlaylist _myPlaylist;
        // 再生要求からMediaOpendまで(古いファイルのMediaClosedを無視する)
        private bool _opening;
        /// <summary>
        /// Set while a Poll loop is running, so Start does not begin a second loop.
        /// </summary>
        private bool _polling;
        /// <summary>
        /// This is the file last sent to the host. OnMediaOpend copies it into NowPlaying.
        /// </summary>
        private string _requestedFile = "";
        private IVideoWindowService _service;
        /// <summary>
        /// Counts statuses received while playing. Every ResumeSaveCount-th one saves the resume
        /// point; at one poll per second that is about every 10 seconds, plus any pushed
        /// StatusChanged calls.
        /// </summary>
        private int _statusCount;

        private TimeSpan _Duration;
        private string _FolderName = "";
        private bool _IsEnabled;
        private bool _IsPlaying;
        private string _NowPlaying = "";
        private double _Position;
        private double _PositionMaximum;
        private TimeSpan _Time;
        private string _Title = "";
        #endregion

        /// <summary>
        /// 接続は最初に必要になった時に行う
        /// </summary>
        public MediaControlModel()
        {
        }

        /// <summary>
        /// 再生中フォルダのレジュームを書いた
        /// </summary>
        public event EventHandler ResumePointSaved;

        #region Property
        /// <summary>
        /// 再生中ファイルのフォルダ
        /// </summary>
        public string CurrentFolder
        {
            // Empty while nothing plays; otherwise it is NowPlaying's folder.
            get { return string.IsNullOrEmpty(NowPlaying) ? "" : GetFolder(NowPlaying); }
        }

        public TimeSpan Duration
        {
            get { return _Duration; }
            set { SetProperty(ref _Duration, value); }
        }

        public string FolderName
        {
            get { return _FolderName; }
            set { SetProperty(ref _FolderName, value); }
        }

        /// <summary>
        /// スクリーンショット(最初に参照された時に作り、以後入れ替えない)
        /// </summary>
        public ObservableCollection<ImageItem> ImageItems
        {
            // Created on first read and never replaced. The view can bind once, and Start and
            // OnCaptured only change its contents.
            get { return _imageItems ?? (_imageItems = new ObservableCollection<ImageItem>()); }
        }

        public bool IsEnabled
        {
            get { return _IsEnabled; }
            private set { SetProperty(ref _IsEnabled, value); }
        }

        public bool IsPlaying
        {
            get { return _IsPlaying; }
            private set { SetProperty(ref _IsPlaying, value); }
        }

        /// <summary>
        /// 再生中フォルダのプレイリスト(最初に参照された時に作る)
        /// </summary>
        public MediaPlaylist MyPlaylist
        {
            // Start and MarkNowPlaying work on this one instance; its Files collection is cleared
            // and refilled per folder.
            get { return _myPlaylist ?? (_myPlaylist = new MediaPlaylist()); }
        }

        /// <summary>
        /// 再生中ファイルのフルパス(無ければ空)
        /// </summary>
        public string NowPlaying
        {
            get { return _NowPlaying; }
            set
            {
                // Null is stored as "" so the Length checks elsewhere need no null test. The
                // following steps run only when the value really changed.
                if (SetProperty(ref _NowPlaying, value ?? ""))
                {
                    OnPropertyChanged("CurrentFolder");
                    // The controls are enabled exactly while a file path is set.
                    IsEnabled = _NowPlaying.Length > 0;
                    if (_myPlaylist != null)
                        MarkNowPlaying();
                }
            }
        }

        /// <summary>
        /// 再生位置(秒)。ビューからの設定はシークする
        /// </summary>
        public double Position
        {
            get { return _Position; }
            set
            {
                // SetProperty is true only on a change. ApplyStatus writes _Position directly, so
                // a status update never comes back here as a seek. The seconds are multiplied by
                // 1000, so 90 seconds is sent as 90000.
                if (SetProperty(ref _Position, value) && IsConnected)
                {
                    Post(x => x.SetPosition(value * 1000), false);
                }
            }
        }

        public double PositionMaximum
        {
            get { return _PositionMaximum; }
            set { SetProperty(ref _PositionMaximum, value); }
        }

        public TimeSpan Time
        {
            get { return _Time; }
            set { SetProperty(ref _Time, value); }
        }

        public string Title
        {
            get { return _Title; }
            set { SetProperty(ref _Title, value); }
        }

        /// <summary>
        /// 音量(0～100)
        /// </summary>
        public double Volume
        {
            get { return CommonSetting.Volume; }
            set
            {
                // The value is clamped to 0 through 100, e.g. 150 becomes 100 and -5 becomes 0.
                var volume = Math.Max(0, Math.Min(100, value));
                if (CommonSetting.Volume != volume)
                {
                    CommonSetting.Volume = volume;
                    OnPropertyChanged("Volume");
                    if (IsConnected)
                    {
                        // The value is copied to a local so the chained call sends the volume as
                        // it was set now, not whatever it is when the call runs.
                        var sent = CommonSetting.Volume;
                        Post(x => x.SetVolume(sent), false);
                    }
                }
            }
        }

        public bool ビデオウインドウをセカンダリに表示
        {
            get { return CommonSetting.Flagビデオウインドウをセカンダリに表示; }
            set
            {
                // SetScreen both raises the change for this property and, when connected, sends
                // the new screen to the host.
                if (CommonSetting.Flagビデオウインドウをセカンダリに表示 != value)
                {
                    CommonSetting.Flagビデオウインドウをセカンダリに表示 = value;
                    SetScreen();
                }
            }
        }

        private bool IsConnected
        {
            get
            {
                // A local copy is taken because another thread may set _service to null between
                // the null check and the State read.
                var service = _service;
                return service != null && ((ICommunicationObject)service).State == CommunicationState.Opened;
            }
        }
        #endregion

        #region Public Function
        /// <summary>
        /// ビデオウインドウを終了する
        /// </summary>
        public void Close()
        {
            // The resume point is written first, while NowPlaying and _folderProperty still
            // describe the open file.
            SaveResumePoint(_folderProperty);
            // Clearing this ends the Poll loop, so it stops asking a closing host for status.
            _isActive = false;
            // Uses false so Close never launches the host just to shut it down. Without a
            // connection, the call does nothing.
            Post(x =>
            {
                try
                {
                    // The inner catch keeps Invoke from taking the lost reply as a broken channel,
                    // dropping it and trying again.
                    x.ShutDown();
                }
                catch (CommunicationException)
                {
                    // 終了したので応答が来ない
                }
            }, false).Wait(TimeSpan.FromSeconds(3));
        }

        public void Dispose()
        {
            // A second Dispose does nothing. Connect and Poll check _disposed, so no new channel
            // is opened afterwards.
            if (_disposed)
                return;
            _disposed = true;
            _isActive = false;
            lock (_lcChannel)
            {
                // The channel is aborted rather than closed, so Dispose does not wait for the
                // host.
                DropChannel();
                if (_factory != null)
                {
                    _factory.Abort();
                    _factory = null;
                }
            }
        }

        /// <summary>
        /// 話数順のファイル一覧filesで、currentの次(step=1)または前(step=-1)のファイル。無ければnull
        /// </summary>
        public static string GetNeighbor(IList<string> files, string current, int step)
        {
            // Example: with files [a, b, c], current b and step 1 the result is c, and with step
            // -1 it is a. At either end, or when current is not in the list, the result is null.
            if (files == null)
                return null;
            for (int i = 0; i < files.Count; i++)
            {
                // Comparison uses SamePath, so case, '/' versus '\' and a trailing separator do
                // not matter.
                if (SamePath(files[i], current))
                {
                    var n = i + step;
                    return n >= 0 && n < files.Count ? files[n] : null;
                }
            }
            return null;
        }

        /// <summary>
        /// プレイリストで次のファイルを再生する
        /// </summary>
        public void Next()
        {
            PlayNeighbor(1);
        }

        public void Pause()
        {
            // The position is saved before pausing, so a pause always leaves a fresh resume point.
            SaveResumePoint(_folderProperty);
            if (IsConnected)
                Post(x => x.Pause(), false);
        }

        public void Play()
        {
            // Without a connection or an open file, Play does nothing and does not start the host.
            if (IsConnected && NowPlaying.Length > 0)
                Post(x => x.Play(), false);
        }

        /// <summary>
        /// Because this method is async void, its errors are caught and logged here; an uncaught
        /// one could not be observed by any caller.
        /// </summary>
        public async void PlayFile(FileItem item)
        {
            if (item == null)
                return;
            try
            {
                await Start(item.FullName, TimeSpan.Zero);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// プレイリストで前のファイルを再生する
        /// </summary>
        public void Prev()
        {
            PlayNeighbor(-1);
        }

        /// <summary>
        /// フォルダのレジュームファイルをレジューム位置から再生する
        /// </summary>
        public async void ResumeStart(string folder)
        {
            try
            {
                // If the folder has no FolderProperty, there is nothing to resume and nothing
                // happens.
                var fp = await FolderPropertyManager.Get(folder);
                if (fp == null)
                    return;
                var file = fp.ResumeFile;
                var span = fp.ResumeSpan;
                // The saved file path may no longer exist, e.g. after a rename. In that case the
                // video with the saved episode number is used instead, starting at the same
                // position.
                if (!File.Exists(file))
                {
                    // リネームされていたら話数で探す
                    var item = (await GetVideoFiles(folder)).FirstOrDefault(x => x.Number == fp.ResumeEpsodeNo);
                    // Without a file for that episode number, ResumeStart returns quietly.
                    if (item == null)
                        return;
                    file = item.FullName;
                }
                await Start(file, span);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// 再生中ファイルのレジューム(ファイル、位置、話数、最終再生日時)をそのフォルダのFolderPropertyに書く
        /// </summary>
        /// <param name="folderProperty">再生中ファイルのフォルダのFolderProperty</param>
        public void SaveResumePoint(FolderProperty folderProperty)
        {
            var file = NowPlaying;
            // Nothing is written when there is no property or no file is playing.
            if (folderProperty == null || string.IsNullOrEmpty(file))
                return;
            // The write happens only when the playing file lies in that property's folder. A
            // property of another folder is never given this file.
            if (!SamePath(GetFolder(file), folderProperty.Folder))
                return;

            folderProperty.ResumeFile = file;
            folderProperty.ResumeSpan = Time;
            // The episode number is looked up only in an existing playlist. Otherwise the previous
            // ResumeEpsodeNo stays.
            if (_myPlaylist != null)
                SetResumeEpisodeNo(folderProperty, file);
            folderProperty.LastPlayTime = DateTime.Now;

            // Raised after each write, including the periodic writes from ApplyStatus.
            ResumePointSaved?.Invoke(this, EventArgs.Empty);
        }

        public void ScreenShot()
        {
            // The captured image arrives later through the Captured callback and OnCaptured.
            if (IsConnected && NowPlaying.Length > 0)
                Post(x => x.Capture(), false);
        }

        /// <summary>
        /// セカンダリ表示の設定をビデオウインドウに反映する(SettingViewModel.VideoScreenChanged)
        /// </summary>
        public void SetScreen()
        {
            OnPropertyChanged("ビデオウインドウをセカンダリに表示");
            if (IsConnected)
            {
                // The screen is read on the calling thread, before the chained call runs.
                var location = new Screen().GetLocation();
                Post(x => x.SetScreen(location), false);
            }
        }

        public void Stop()
        {
            SaveResumePoint(_folderProperty);
            // Clearing _opening lets the MediaClosed that follows clear the playing state, instead
            // of being ignored as the close of an earlier file.
            _opening = false;
            // Without a connection no MediaClosed will come, so the state is cleared here
            // directly.
            if (IsConnected)
                Post(x => x.Stop(), false);
            else
                ClearPlaying();
        }

        /// <summary>
        /// 再生中ファイルがpathsのどれか、またはその配下なら停止し、ビデオウインドウが閉じるのを待つ
        /// </summary>
        public async Task StopIfPlaying(params string[] paths)
        {
            var file = NowPlaying;
            // Returns at once when nothing plays or the file lies under none of the paths.
            // Example: "C:\v\a.mp4" under "C:\v" stops, but under "C:\video" it does not.
            if (string.IsNullOrEmpty(file) || paths == null || !paths.Any(x => SamePathOrUnder(file, x)))
                return;

            var closed = new TaskCompletionSource<bool>();
            // The waiter is registered before Stop, because Stop may run ClearPlaying
            // synchronously and that must already find it.
            lock (_closeWaiters)
            {
                _closeWaiters.Add(closed);
            }
            Stop();
            // This returns when the file has closed or after CloseWaitLimit (5 seconds), whichever
            // comes first. A timeout is not reported to the caller.
            await Task.WhenAny(closed.Task, Task.Delay(CloseWaitLimit));
        }
        #endregion

        #region 再生
        /// <summary>
        /// Examples: "4:3" gives 1.333, "1.85" gives 1.85, while "3", "16:0", text or null give the
        /// 16:9 default. A single number is accepted only above 0 and below 3.
        /// </summary>
        private static double ParseAspectRate(string aspect)
        {
            var value = 16.0 / 9.0;
            var v = (aspect ?? "").Trim().Split(':');
            double r, s;
            if (v.Length == 2 && double.TryParse(v[0], out r) && double.TryParse(v[1], out s) && s > 0)
                value = r / s;
            else if (v.Length == 1 && double.TryParse(v[0], out r) && r > 0 && r < 3)
                value = r;
            return value;
        }

        private void MarkNowPlaying()
        {
            // Each item's flag is set, not only the new one, so the previously playing item is
            // unmarked.
            foreach (var item in _myPlaylist.Files)
            {
                item.NowPlaying = SamePath(item.FullName, _NowPlaying);
            }
        }

        private void PlayNeighbor(int step)
        {
            var files = MyPlaylist.Files;
            // At either end of the list, or when NowPlaying is not in it, file is null. No item
            // matches null, so nothing plays.
            var file = GetNeighbor(files.Select(x => x.FullName).ToList(), NowPlaying, step);
            var item = files.FirstOrDefault(x => SamePath(x.FullName, file));
            if (item != null)
                PlayFile(item);
        }

        /// <summary>
        /// レジュームファイルの話数
        /// </summary>
        private void SetResumeEpisodeNo(FolderProperty folderProperty, string file)
        {
            var item = _myPlaylist.Files.FirstOrDefault(x => SamePath(x.FullName, file));
            if (item != null)
                folderProperty.ResumeEpsodeNo = item.Number;
        }

        /// <summary>
        /// フォルダの動画ファイルを話数順で返す
        /// </summary>
        private async Task<List<FileItem>> GetVideoFiles(string folder)
        {
            // Database entries are kept only when they are videos that still exist on disk.
            var list = (await FileManager.GetFromDB(folder)).OfType<FileItem>()
                .Where(x => x.Kind == KIND.VIDEO && File.Exists(x.FullName))
                .ToList();
            // DBに無いファイルを追加
            foreach (var path in Directory.GetFiles(folder).Where(x => MyTools.IsVideoFile(x)))
            {
                if (!list.Any(x => SamePath(x.FullName, path)))
                {
                    var item = await FileManager.Add(ShellObject.FromParsingName(path)) as FileItem;
                    if (item != null)
                        list.Add(item);
                }
            }
            // The order comes from FileItem.CompareTo; GetNeighbor and PlayNeighbor step through
            // the list in this order.
            list.Sort((a, b) => a.CompareTo(b));
            return list;
        }

        /// <summary>
        /// ファイルの再生を始める
        /// </summary>
        private async Task Start(string file, TimeSpan resume)
        {
            // A missing or empty file path makes Start do nothing; the current file keeps playing.
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return;

            // 今のファイルのレジューム
            SaveResumePoint(_folderProperty);

            // _folderProperty is replaced only after the old file's resume point was written to
            // the old property above.
            var folder = GetFolder(file);
            _folderProperty = await FolderPropertyManager.Get(folder);
            var files = await GetVideoFiles(folder);
            MyPlaylist.Files.Clear();
            foreach (var f in files)
            {
                // NowPlaying still holds the old file here, so it is marked if the new folder
                // contains it. The new file is marked when MediaOpend sets NowPlaying.
                f.NowPlaying = SamePath(f.FullName, NowPlaying);
                MyPlaylist.Files.Add(f);
            }
            // Screenshots are kept only when the same file is started again.
            if (!SamePath(file, NowPlaying))
                ImageItems.Clear();

            var playItem = files.FirstOrDefault(x => SamePath(x.FullName, file));
            Title = playItem != null ? playItem.DisplayName : Path.GetFileNameWithoutExtension(file);
            // Falls back to the folder's own name when it has no FolderProperty.
            FolderName = _folderProperty != null ? _folderProperty.FolderName : Path.GetFileName(folder);

            _requestedFile = file;
            // 再生中のファイルならビデオウインドウは開き直さない
            _opening = !SamePath(file, NowPlaying);
            _isActive = true;
            var location = new Screen().GetLocation();
            // Both calls pass true, so the first of them launches the host if its pipe is not up.
            // The chain guarantees SetScreen runs before the play request.
            Post(x => x.SetScreen(location), true);
            // A resume span of zero starts at the beginning through PlayFile.
            if (resume > TimeSpan.Zero)
                Post(x => x.ResumeStart(file, resume), true);
            else
                Post(x => x.PlayFile(file), true);

            // Starts the status loop, or does nothing if one is already running.
            Poll();
        }
        #endregion

        #region ステータス
        /// <summary>
        /// 再生中はステータスを取りに行く
        /// </summary>
        private async void Poll()
        {
            // This guard keeps a second Start from running two loops at once.
            if (_polling)
                return;
            _polling = true;
            try
            {
                while (_isActive && !_disposed)
                {
                    await Task.Delay(PollInterval);
                    // _isActive is checked after each await, because Stop or ClearPlaying may have
                    // run on the UI thread during the wait.
                    if (!_isActive)
                        break;
                    var status = await Post(x => x.GetStatus(), false);
                    if (!_isActive)
                        break;
                    // Post yields null when the call failed or no host could be reached, and Poll
                    // treats that as the window having gone away.
                    if (status == null)
                    {
                        // ビデオウインドウが居ない
                        ClearPlaying();
                        break;
                    }
                    ApplyStatus(status);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                _polling = false;
            }
        }

        private void ApplyStatus(VideoStatus status)
        {
            // Statuses that arrive after a stop are ignored, so they cannot revive the cleared
            // state.
            if (!_isActive || status == null)
                return;
            if (string.IsNullOrEmpty(status.Fullname))
            {
                // ビデオウインドウ側で停止された
                ClearPlaying();
                return;
            }
            // Follows a file change made in the video window itself, e.g. through its own
            // playlist.
            if (!SamePath(status.Fullname, NowPlaying))
                NowPlaying = status.Fullname;

            Duration = status.Duration;
            Time = status.Time;
            PositionMaximum = status.Duration.TotalSeconds;
            // シークしない
            if (_Position != status.Time.TotalSeconds)
            {
                // The backing field is written and only the change is raised, so the Position
                // setter's seek is not triggered.
                _Position = status.Time.TotalSeconds;
                OnPropertyChanged("Position");
            }
            IsPlaying = status.IsPlaying;

            // The count advances only while playing, so a paused file does not rewrite its resume
            // point.
            if (IsPlaying && ++_statusCount % ResumeSaveCount == 0)
                SaveResumePoint(_folderProperty);
        }
        #endregion

        #region コールバック
        private void OnCaptured(string path)
        {
            try
            {
                // OnLoad reads the whole file during EndInit, and Freeze makes the image
                // read-only. The image then does not keep the capture file open.
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path);
                image.EndInit();
                image.Freeze();
                // The image is tied to the file playing when the capture arrived.
                ImageItems.Add(new ImageItem { FullName = NowPlaying, ImageFullName = path, Image = image });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void OnGetPlaylist()
        {
            // Every playlist item gets the folder name as its title.
            var title = FolderName;
            var items = MyPlaylist.Files.Select(x => new VhPlaylistItem
            {
                FullName = x.FullName,
                Title = title,
                Number = x.Number >= 0
                    ? x.Number.ToString("000.##") + (x.Is分割 && x.Part > 0 ? " Part" + x.Part : "")
                    : Path.GetFileNameWithoutExtension(x.FullName),
                No = x.Number,
                Part = x.Part ?? 0,
                Subtitle = x.Subtitle,
                Duration = Converters.TimeSpanConverter.Get(x.Duration),
                AspectRate = ParseAspectRate(x.AspectRate),
            }).ToList();
            // Sent without starting the host, since this only answers a request the host made.
            Post(x => x.SetPlaylist(items), false);
        }

        private void OnMediaClosed()
        {
            // 次のファイルを開く前に前のファイルが閉じた
            if (_opening)
                return;
            ClearPlaying();
        }

        /// <summary>
        /// 再生中ファイルが閉じた。レジュームを書き、状態を空にし、StopIfPlayingの待ちを終える
        /// </summary>
        private void ClearPlaying()
        {
            // This runs first, while NowPlaying still names the closing file and the resume point
            // can be written.
            SaveResumePoint(_folderProperty);
            _opening = false;
            _isActive = false;
            _requestedFile = "";
            NowPlaying = "";
            IsPlaying = false;
            Time = TimeSpan.Zero;
            Duration = TimeSpan.Zero;
            // シークしない
            _Position = 0;
            OnPropertyChanged("Position");
            PositionMaximum = 0;

            TaskCompletionSource<bool>[] waiters;
            lock (_closeWaiters)
            {
                // The waiters are copied and the list emptied under the lock. They are completed
                // outside it, so their continuations do not run while the lock is held.
                waiters = _closeWaiters.ToArray();
                _closeWaiters.Clear();
            }
            foreach (var waiter in waiters)
                waiter.TrySetResult(true);
        }

        private void OnMediaEnded()
        {
            SaveResumePoint(_folderProperty);
            IsPlaying = false;
            // Moves on to the next file. After the last file in the list there is none, and
            // playback simply ends.
            Next();
        }

        private async void OnMediaOpend()
        {
            _opening = false;
            IsPlaying = true;
            // NowPlaying is set only here, when the file has really opened, and only if a request
            // is pending.
            if (_requestedFile.Length > 0)
                NowPlaying = _requestedFile;
            // 開いたビデオウインドウを設定の画面に最大化する
            SetScreen();
            // ビデオウインドウは開いて300ms後に保存した音量を当てるので、その後に送る
            await Task.Delay(VolumeDelay);
            // The volume is read after the delay, so a change made during the wait is the one that
            // is sent.
            var volume = Volume;
            Post(x => x.SetVolume(volume), false);
        }

        private void OnPlaylistSelected(string fullName)
        {
            // Only a file in this model's playlist can be started from the host's selection.
            var item = MyPlaylist.Files.FirstOrDefault(x => SamePath(x.FullName, fullName));
            if (item != null)
                PlayFile(item);
        }

        /// <summary>
        /// UIスレッドで実行する
        /// </summary>
        private static void OnUi(Action action)
        {
            // Without a running Application the action is dropped. BeginInvoke does not wait, so
            // the pipe thread returns at once.
            var app = System.Windows.Application.Current;
            if (app != null)
                app.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// ビデオウインドウからの呼び出し(パイプのスレッドで届く)
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private sealed class VideoCallback : IVideoCallback
        {
            /// <summary>
            /// Every callback below only queues the owner's matching method on the UI thread. None
            /// of them touches state on the pipe thread.
            /// </summary>
            private readonly MediaControlModel _owner;

            public VideoCallback(MediaControlModel owner)
            {
                _owner = owner;
            }

            public void Captured(string uri)
            {
                OnUi(() => _owner.OnCaptured(uri));
            }

            public void GetPlaylistCallBack()
            {
                OnUi(_owner.OnGetPlaylist);
            }

            public void MediaClosed()
            {
                OnUi(_owner.OnMediaClosed);
            }

            public void MediaEnded()
            {
                OnUi(_owner.OnMediaEnded);
            }

            public void MediaOpend()
            {
                OnUi(_owner.OnMediaOpend);
            }

            public void NextCallback()
            {
                OnUi(_owner.Next);
            }

            public void PauseCallback()
            {
                OnUi(_owner.Pause);
            }

            public void PlayCallback()
            {
                OnUi(_owner.Play);
            }

            public void PlaylistSelectedCallBack(string fullName)
            {
                OnUi(() => _owner.OnPlaylistSelected(fullName));
            }

            public void PrevCallback()
            {
                OnUi(_owner.Prev);
            }

            public void ScreenChangeCallback()
            {
                // The host only asks for a toggle; the setter saves the flag and sends the new
                // screen back.
                OnUi(() => _owner.ビデオウインドウをセカンダリに表示 = !_owner.ビデオウインドウをセカンダリに表示);
            }

            public void StatusChanged(VideoStatus status)
            {
                // Pushed statuses go through the same ApplyStatus as polled ones, so they also
                // count toward the periodic resume save.
                OnUi(() => _owner.ApplyStatus(status));
            }

            public void StopCallback()
            {
                OnUi(_owner.Stop);
            }
        }
        #endregion

        #region 接続
        /// <summary>
        /// 接続してから呼ぶ。呼び出しは順に別スレッドで行う。失敗はnull(既定値)
        /// </summary>
        /// <param name="startHost">パイプが無ければビデオウインドウを起動する</param>
        private Task<T> Post<T>(Func<IVideoWindowService, T> call, bool startHost)
        {
            lock (_lcChain)
            {
                // ContinueWith runs whether the previous call failed or not, so one failure does
                // not block later calls. Each call runs on a pool thread, never on the UI thread.
                var task = _chain.ContinueWith(_ => Invoke(call, startHost), TaskScheduler.Default);
                _chain = task;
                return task;
            }
        }

        private Task Post(Action<IVideoWindowService> call, bool startHost)
        {
            // Void calls are wrapped to return null, so they share the same chain and retry logic.
            return Post<object>(x =>
            {
                call(x);
                return null;
            }, startHost);
        }

        private T Invoke<T>(Func<IVideoWindowService, T> call, bool startHost)
        {
            // 切れていたら繋ぎ直して1回だけやり直す
            for (int i = 0; i < 2; i++)
            {
                var service = Connect(startHost);
                // No connection means the default result. For reference types that is null, which
                // Poll reads as "no host".
                if (service == null)
                    return default(T);
                try
                {
                    return call(service);
                }
                catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException || ex is ObjectDisposedException)
                {
                    _logger.Warn(ex);
                    lock (_lcChannel)
                    {
                        // The channel is dropped only if it is still the one that failed; another
                        // thread may already have connected a new one.
                        if (_service == service)
                            DropChannel();
                    }
                }
                catch (Exception ex)
                {
                    // Any other error gets no retry, because reconnecting would not change its
                    // outcome.
                    _logger.Error(ex);
                    return default(T);
                }
            }
            return default(T);
        }

        private IVideoWindowService Connect(bool startHost)
        {
            lock (_lcChannel)
            {
                // After Dispose no channel is ever opened again.
                if (_disposed)
                    return null;
                if (IsConnected)
                    return _service;
                // Whatever channel is left is aborted before opening a new one, so at most one
                // channel is held.
                DropChannel();

                var service = OpenChannel();
                // The host is launched only when the first open fails and the caller allowed it.
                if (service == null && startHost && StartHost())
                {
                    // パイプができるまで待つ
                    for (int i = 0; i < 40 && service == null; i++)
                    {
                        Thread.Sleep(250);
                        service = OpenChannel();
                    }
                }
                if (service == null)
                    return null;
                // _service is set before the setup calls, so IsConnected already sees it as
                // connected.
                _service = service;

                try
                {
                    // Failed setup calls are only logged; the channel is still returned for the
                    // call that asked for it.
                    service.SetTheme(Properties.Settings.Default.ThemeIsDark ? "BaseDark" : "BaseLight");
                    if (!string.IsNullOrWhiteSpace(CommonSetting.AudioRenderer))
                        service.SetAudioRenderer(CommonSetting.AudioRenderer);
                    service.SetVolume(CommonSetting.Volume);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex);
                }
                return service;
            }
        }

        /// <summary>
        /// Callers hold _lcChannel. Abort is used rather than Close, so dropping a broken channel
        /// never waits.
        /// </summary>
        private void DropChannel()
        {
            if (_service != null)
            {
                ((ICommunicationObject)_service).Abort();
                _service = null;
            }
        }

        private IVideoWindowService OpenChannel()
        {
            // A factory that is faulted, closing or closed can make no channels, so it is
            // discarded and built again.
            if (_factory != null && _factory.State != CommunicationState.Opened && _factory.State != CommunicationState.Created)
            {
                _factory.Abort();
                _factory = null;
            }
            if (_factory == null)
            {
                if (_callback == null)
                    _callback = new VideoCallback(this);
                // ReceiveTimeout set to its maximum keeps an idle channel from being closed
                // between calls and callbacks.
                var binding = new NetNamedPipeBinding
                {
                    OpenTimeout = TimeSpan.FromSeconds(5),
                    ReceiveTimeout = TimeSpan.MaxValue,
                };
                _factory = new DuplexChannelFactory<IVideoWindowService>(
                    new InstanceContext(_callback), binding, new EndpointAddress(PipeAddress));
            }

            var channel = _factory.CreateChannel();
            try
            {
                ((ICommunicationObject)channel).Open();
                return channel;
            }
            catch (Exception)
            {
                ((ICommunicationObject)channel).Abort();
                return null;
            }
        }

        /// <summary>
        /// プログラムのフォルダからビデオウインドウを起動する
        /// </summary>
        private bool StartHost()
        {
            try
            {
                var folder = AppDomain.CurrentDomain.BaseDirectory;
                var info = new ProcessStartInfo(Path.Combine(folder, HostFile))
                {
                    // MBlue.icoを相対パスで読むため
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                };
                // Without the argument the host opens its default window; MediaElement adds
                // MEDIA_ELEMENTS.
                if (CommonSetting.VideoModule == VIDEO_MODULE.MediaElement)
                    info.Arguments = "MEDIA_ELEMENTS";
                Process.Start(info);
                // True means only that the process started. Connect still waits for the pipe to
                // appear.
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }
        #endregion

        #region パス
        private static string GetFolder(string file)
        {
            return Path.GetDirectoryName(file) ?? "";
        }

        private static string Normalize(string path)
        {
            // Example: "C:/a/b/" becomes "C:\a\b", and null becomes "".
            return (path ?? "").Replace('/', '\\').TrimEnd('\\');
        }

        private static bool SamePath(string a, string b)
        {
            // An empty first path never matches, not even another empty one.
            if (string.IsNullOrEmpty(a))
                return false;
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// fileがpathそのものか、その配下か
        /// </summary>
        private static bool SamePathOrUnder(string file, string path)
        {
            var p = Normalize(path);
            if (p.Length == 0)
                return false;
            var f = Normalize(file);
            return string.Equals(f, p, StringComparison.OrdinalIgnoreCase)
                || f.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase);
        }
        #endregion
    }
}

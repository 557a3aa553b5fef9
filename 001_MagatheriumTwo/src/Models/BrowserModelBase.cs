/*
 * Keeps a locked list of file items for a watched folder and keeps it in step with
 * FileSystemWatcher events, calling the abstract Analize once file sizes stop changing. A subclass
 * calls WatcherStart with a folder. Watcher events are passed to the WPF dispatcher, where items
 * are added through FileManager, removed, or marked MODE.サイズ変化. Two self-stopping timers then
 * re-read file lengths: a 500 ms one for Mode and a 5 s one for IsSizeCheck. Each restarts while
 * some item is still changing and otherwise calls Analize. LcFiles guards every read and write of
 * Files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.WindowsAPICodePack.Shell;
using NLog;

using FileInfo = System.IO.FileInfo;
using Timer = System.Timers.Timer;

namespace MagatheriumTwo.Models
{
    internal abstract class BrowserModelBase : BindableBase, IDisposable
    {
        /// <summary>
        /// Lock object for Files, shared with subclasses; any code touching Files from a timer or
        /// watcher thread must hold it.
        /// </summary>
        protected object LcFiles = new object();
        /// <summary>
        /// 5000 ms poll over items flagged IsSizeCheck; AddFile starts it after each add.
        /// </summary>
        protected Timer sizechechTimer;
        /// <summary>
        /// 500 ms pass over item Modes, started by WatcherStart and by watcher_Changed.
        /// </summary>
        private Timer _timer;

        private ObservableCollection<FileItemBase> _Files = new ObservableCollection<FileItemBase>();
        private string _Title;

        private bool disposedValue;
        /// <summary>
        /// Empty while not watching; AddFile does nothing while it is empty.
        /// </summary>
        private string Folder = "";
        private FileSystemWatcher watcher;

        public BrowserModelBase()
        {
            // Watcher events arrive on worker threads, so each handler below re-posts its work to
            // the dispatcher.
            watcher = new FileSystemWatcher();
            watcher.Created += watcher_Created;
            watcher.Deleted += watcher_Deleted;
            watcher.Renamed += watcher_Renamed;
            watcher.Changed += watcher_Changed;

            _timer = new Timer();
            _timer.Interval = 500;
            _timer.Elapsed += _timer_Elapsed;

            InitSizeCheckTimer();
        }

        protected static Logger _logger = LogManager.GetCurrentClassLogger();

        public ObservableCollection<FileItemBase> Files => _Files;

        public Func<string> GetAnotherWindowFolder { get; set; }

        public string Title
        {
            get { return _Title; }
            set { SetProperty(ref _Title, value); }
        }

        public abstract void Analize();

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Returns a snapshot copied under the lock, so callers can enumerate it while watcher and
        /// timer threads change Files.
        /// </summary>
        public FileItemBase[] GetFiles()
        {
            FileItemBase[] ret = null;

            lock (LcFiles)
            {
                ret = Files.ToArray();
            }
            return ret;
        }

        public virtual void ReLoad()
        {
        }

        /// <summary>
        /// A second call does nothing because of disposedValue. The watcher is turned off before
        /// disposal so it raises no more events, and every field is nulled.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (watcher != null)
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                        watcher = null;
                    }
                    if (_timer != null)
                    {
                        _timer.Stop();
                        _timer.Dispose();
                        _timer = null;
                    }
                    if (sizechechTimer != null)
                    {
                        sizechechTimer.Stop();
                        sizechechTimer.Dispose();
                        sizechechTimer = null;
                    }
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// For a missing folder, watching stops and Folder is cleared, so later AddFile calls are
        /// ignored. Otherwise _timer starts an initial size pass, which ends in Analize.
        /// </summary>
        protected void WatcherStart(string folder)
        {
            if (Directory.Exists(folder))
            {
                Folder = folder;
                watcher.Path = folder;
                watcher.EnableRaisingEvents = true;
                _timer.Start();
            }
            else
            {
                WatcherStop();
            }
        }

        protected void WatcherStop()
        {
            Folder = "";
            watcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Stops itself first so ticks do not overlap while the loop awaits. It checks only items
        /// in MODE.サイズ変化, or every FileItem if there are none. Example: stored 1000, disk 1500
        /// gives サイズ変化 and stores 1500, and the timer restarts. Next pass 1500 equals 1500, so the
        /// item goes back to 通常, and Analize runs once nothing is changing.
        /// </summary>
        private async void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _timer.Stop();
            try
            {
                FileItem[] fs = null;

                lock (LcFiles)
                {
                    fs = Files.OfType<FileItem>().Where(x => x.Mode == MODE.サイズ変化).ToArray();

                    if (fs.Count() == 0)
                    {
                        fs = Files.OfType<FileItem>().ToArray();
                    }
                }
                if (fs != null)
                {
                    foreach (FileItem m in fs)
                    {
                        // Errors for one file are swallowed so the rest of the pass still runs.
                        try
                        {
                            if (File.Exists(m.FullName))
                            {
                                FileInfo info = new FileInfo(m.FullName);

                                if (m.FileSize.HasValue)
                                {
                                    if (info.Length != (long)m.FileSize.Value)
                                    {
                                        m.Mode = MODE.サイズ変化;
                                        m.FileSize = (ulong)info.Length;
                                    }
                                    else
                                    {
                                        m.Mode = MODE.通常;
                                    }
                                }
                                else
                                {
                                    // An unknown stored size or a missing file counts as settled.
                                    m.Mode = MODE.通常;
                                }
                            }
                            else
                            {
                                m.Mode = MODE.通常;
                            }
                        }
                        catch
                        {
                        }

                        // A pass over n files takes at least n × 100 ms.
                        await Task.Delay(100);
                    }

                    // Re-reads all Files, so items marked by watcher_Changed during the pass also
                    // keep the timer going.
                    bool sizeChanging = false;
                    lock (LcFiles)
                    {
                        sizeChanging = Files.Any(x => x.Mode == MODE.サイズ変化);
                    }
                    if (sizeChanging)
                    {
                        _timer.Start();
                    }
                    else
                    {
                        Analize();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exceptions are caught and logged here, since nothing awaits this call. Checking under
        /// the lock keeps at most one item per FullName, even if a path arrives more than once.
        /// </summary>
        private async void AddFile(string fullname)
        {
            if (Folder.Length > 0)
            {
                try
                {
                    ShellObject shell = ShellObject.FromParsingName(fullname);
                    if (shell != null)
                    {
                        var item = await FileManager.Add(shell);

                        lock (LcFiles)
                        {
                            if (Files.Any(x => x.FullName == item.FullName) == false)
                            {
                                Files.Add(item);
                            }
                        }
                        // Starts the 5 s poll so a file still being written is rechecked later.
                        sizechechTimer.Start();

                        // For video items, the folder property is loaded before Analize runs.
                        if (item.Kind == KIND.VIDEO)
                        {
                            await FolderPropertyManager.Get(Folder);
                        }

                        Analize();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        private void InitSizeCheckTimer()
        {
            sizechechTimer = new Timer();
            sizechechTimer.Interval = 5000;
            sizechechTimer.Elapsed += sizechechTimer_Elapsed;
        }

        /// <summary>
        /// Lookup and removal use separate lock sections, and FileManager.Remove is called outside
        /// the lock.
        /// </summary>
        private void RemoveFile(string fullname)
        {
            FileItemBase fb = null;
            lock (LcFiles)
            {
                fb = Files.FirstOrDefault(x => x.FullName == fullname);
            }
            if (fb != null)
            {
                lock (LcFiles)
                {
                    Files.Remove(fb);
                }
                FileManager.Remove(new List<FileItemBase>() { fb }.ToArray());
            }
        }

        /// <summary>
        /// Items whose Filename starts with ':' have their flag cleared without a size read. A
        /// stable size clears IsSizeCheck and turns サイズ変化 back to 通常. A changed size stores the new
        /// length, keeps the flag and marks サイズ変化.
        /// </summary>
        private void sizechechTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            sizechechTimer.Stop();

            FileItem[] fs = null;
            lock (LcFiles)
            {
                fs = Files.OfType<FileItem>().Where(x => x.IsSizeCheck).ToArray();
            }

            foreach (FileItem m in fs)
            {
                if (File.Exists(m.FullName))
                {
                    try
                    {
                        if (m.Filename[0] == ':')
                        {
                            m.IsSizeCheck = false;
                        }
                        else
                        {
                            long size = new FileInfo(m.FullName).Length;
                            if ((long)m.FileSize.Value == size)
                            {
                                m.IsSizeCheck = false;

                                if (m.Mode == MODE.サイズ変化)
                                {
                                    m.Mode = MODE.通常;
                                }
                            }
                            else
                            {
                                m.FileSize = (ulong)size;
                                m.Mode = MODE.サイズ変化;
                                System.Threading.Thread.Sleep(10);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                }
            }
            // Looks only at this tick's snapshot; items added since are covered by the Start in
            // AddFile.
            if (fs.Any(x => x.IsSizeCheck))
            {
                sizechechTimer.Start();
            }
            else
            {
                Analize();
            }
        }

        /// <summary>
        /// Affects only items already in Files: marks the item as changing and starts the 500 ms
        /// pass.
        /// </summary>
        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                FileItem fb = null;
                lock (LcFiles)
                {
                    fb = Files.OfType<FileItem>().FirstOrDefault(x => x.FullName == e.FullPath);
                }
                if (fb != null)
                {
                    fb.Mode = MODE.サイズ変化;
                    _timer.Start();
                }
            }));
        }

        /// <summary>
        /// AddFile returns at its first await, so this Analize runs before the item is added;
        /// AddFile calls Analize again once it has added the item.
        /// </summary>
        private void watcher_Created(object sender, FileSystemEventArgs e)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                AddFile(e.FullPath);
                Analize();
            }));
        }

        private void watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                RemoveFile(e.FullPath);
                Analize();
            }));
        }

        /// <summary>
        /// A rename is handled as removing the old path and adding the new one.
        /// </summary>
        private void watcher_Renamed(object sender, RenamedEventArgs e)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                RemoveFile(e.OldFullPath);
                AddFile(e.FullPath);
                Analize();
            }));
        }
    }
}

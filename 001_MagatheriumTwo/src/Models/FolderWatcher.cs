/*
 * Creates one recursive watcher per ready drive on a background task, skipping a drive whose
 * watcher cannot be set up, and turns its folder notifications into two path events. Subscribers
 * get the affected path as the event's sender and empty args. A rename reaches them as a deletion
 * of the old path, then an addition of the new one. Dispose detaches and releases every watcher
 * under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace MagatheriumTwo.Models
{
    class FolderWatcher : IDisposable
    {
        #region Fields
        static FolderWatcher _instance;

        List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Lock object that serializes Dispose calls.
        /// </summary>
        object lsDispose = new object();
        #endregion

        #region Singleton
        FolderWatcher()
        {
            // Drive setup runs on a background task, so the constructor returns before any watcher
            // is active.
            Task.Factory.StartNew( () =>
            {
                foreach (var d in DriveInfo.GetDrives().Where(d=>d.IsReady))
                {
                    try
                    {
                        var w = new FileSystemWatcher(d.RootDirectory.FullName);

                        w.IncludeSubdirectories = true;
                        // Only directory-name changes raise events, so file content writes produce no
                        // notifications.
                        w.NotifyFilter = NotifyFilters.DirectoryName;
                        w.Created += w_Created;
                        w.Deleted += w_Deleted;
                        w.Renamed += w_Renamed;

                        w.EnableRaisingEvents = true;
                        _watchers.Add(w);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Empty handlers let the methods below raise the events without a null check.
                FolderAdded += (s, e) => { };
                FolderDeleted += (s, e) => { };
            });
        }
        #endregion

        public event EventHandler FolderAdded;
        public event EventHandler FolderDeleted;


        #region Instance
        public static FolderWatcher Instance
        {
            get
            {
                // Creates the single instance on first access.
                return _instance ?? (_instance = new FolderWatcher());
            }
        }
        #endregion

        #region IDisposable 메서드
        public void Dispose()
        {
            lock (lsDispose)
            {
                if (_watchers != null && _watchers.Count > 0)
                {
                    foreach (var w in _watchers)
                    {
                        w.EnableRaisingEvents = false;
                        w.Created -= w_Created;
                        w.Deleted -= w_Deleted;
                        w.Renamed -= w_Renamed;

                        w.Dispose();
                    }

                    _watchers.Clear();
                }

                // Because the list is now null, later Dispose calls skip the loop.
                _watchers = null;
            }
        }
        #endregion

        #region 이벤트
        void w_Created(object sender, FileSystemEventArgs e)
        {
            if (e.FullPath.Contains("$RECYCLE.BIN") ||
                e.FullPath.IsArchive()) return;
            
            FolderAdded(e.FullPath, EventArgs.Empty);
        }

        void w_Deleted(object sender, FileSystemEventArgs e)
        {
            FolderDeleted(e.FullPath, EventArgs.Empty);
        }

        void w_Renamed(object sender, RenamedEventArgs e)
        {
            // The old path is always reported as deleted, whatever the new name is.
            FolderDeleted(e.OldFullPath, EventArgs.Empty);
            if (!e.FullPath.IsArchive()) FolderAdded(e.FullPath, EventArgs.Empty);
        }
        #endregion
    }
}

/*
 * Drives a browser for videos that shows either a real folder tree (the home folder or the Videos
 * library) or a flat list built by a FileManager query (creation date, favorites, last play, last
 * transfer). Each Load method records three things: the mode in _browserMode, the list's top
 * entries in _rootChildren and, for folder views, the rootFolder boundary. PopUp reads these three
 * to choose between reloading the list and climbing to the parent shell. Setting MetroSelectedItem
 * either opens a folder or hands a video file to PlayFileRequest. List loads go through
 * LoadFromDate, which cancels any running load through the shared cancelSrc before filling Files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MagatheriumTwo.Constant;
using Microsoft.WindowsAPICodePack.Shell;

namespace MagatheriumTwo.Models
{
    /// <summary>
    /// Metro専用モデル。
    /// </summary>
    class MetroFilerModel : BrowserModel
    {

        public MetroFilerModel()
        {
            // Starts on the Videos library, whose parsing name equals VideoParsingName, so CanPop
            // is false until the user moves away.
            CurrentShell = KnownFolders.VideosLibrary as ShellContainer;
            this.FileContextMenu.AnalizeRequest = Analize;
        }

        #region プロパティ

        private bool _IsStayRoot = false;

        /// <summary>
        /// ルートに居残るか？
        /// </summary>
        public bool IsStayRoot
        {
            get { return _IsStayRoot; }
            set
            {
                if (_IsStayRoot != value)
                {                    
                    _IsStayRoot = value;
                }
            }
        }

        /// <summary>
        /// Backing field; the load and pop methods assign it directly to clear the selection
        /// without running SetMetroSelectedItem.
        /// </summary>
        private FileItemBase _MetroSelectedItem;


        /// <summary>
        /// リストで選択されたアイテム
        /// </summary>
        public FileItemBase MetroSelectedItem
        {
            get { return _MetroSelectedItem; }
            set
            {
                // SetMetroSelectedItem runs only when SetProperty returns true.
                if (SetProperty(ref _MetroSelectedItem, value))
                {
                    SetMetroSelectedItem(value);
                }
            }
        }

        /// <summary>
        /// 動画再生要求デリゲート
        /// </summary>
        public Action<FileItem> PlayFileRequest
        {
            get; set;
        }


        /// <summary>
        /// Tells PopUp which reload to run when popping from a list entry; HOME has no such branch,
        /// so it falls through to the folder climb.
        /// </summary>
        BROWSER_MODE _browserMode = BROWSER_MODE.VIDEO_LIB;
        /// <summary>
        /// Paths of the top entries of the current view, compared with CurrentFolder in PopUp; list
        /// views fill it from the FullName of each file, the Videos library from each child's
        /// ParsingName.
        /// </summary>
        List<string> _rootChildren = new List<string>();

        /// <summary>
        /// Upper bound for the folder climb in PopUp, which stops stepping up and sets IsStayRoot
        /// once CurrentShell.ParsingName equals it.
        /// </summary>
        string rootFolder = "";

        /// <summary>
        /// 動画格納フォルダのルート。ホームとは別管理
        /// </summary>
        string VideoParsingName = KnownFolders.VideosLibrary.ParsingName;

        /// <summary>
        /// ポップアップでルート領域（ホーム、ビデオ格納所、作成日付、お気に入り、最近再生した動画）に戻れるか
        /// </summary>
        public bool CanPop()
        {
            // False while a list view is showing, because LoadFromDate sets CurrentShell to null,
            // and also at the Videos library itself.
            return CurrentShell != null && CurrentFolder != VideoParsingName;
        }

        /// <summary>
        /// 作成日付順の一覧にジャンプ
        /// </summary>
        public void LoadAsCreationDate()
        {
            LoadFromDate(FileManager.GetAsCreationDate, () =>
            {
                _sorter.SortMode = SORT_MODE.作成日付;
                FilesCollectionView.IsLiveSorting = true;
                FilesCollectionView.Refresh();
                // Snapshot of the list's full names, so that PopUp can recognize a folder opened
                // from this list and reload the list instead of climbing.
                _rootChildren = GetFiles().Select(x => x.FullName).ToList();
                _browserMode = BROWSER_MODE.CREATE;

                this.Title = "新しいファイル";
            });

            // LoadFromDate is async void, so this runs as soon as it reaches its first await,
            // usually before the items have loaded.
            IsStayRoot = true;
        }


        /// <summary>
        /// お気に入りにジャンプ
        /// </summary>
        public void LoadFavolites()
        {
            LoadFromDate(FileManager.GetFavoliteItems, () =>
            {
                _sorter.SortMode = SORT_MODE.通常;
                FilesCollectionView.IsLiveSorting = true;
                FilesCollectionView.Refresh();
                _rootChildren = GetFiles().Select(x => x.FullName).ToList();
                _browserMode = BROWSER_MODE.FAVOLITE;
                this.Title = "お気に入り";
            });

            IsStayRoot = true;
        }

        public void LoadFromFolderStyle(string fullname, FOLDER_STYLE folderStyle)
        {
            IsStayRoot = false;

            if (folderStyle == FOLDER_STYLE.Home)
            {
                rootFolder = CommonSetting.HomeFolder;
                _browserMode = BROWSER_MODE.HOME;
            }
            else
            {
                rootFolder = KnownFolders.VideosLibrary.ParsingName;
                _browserMode = BROWSER_MODE.VIDEO_LIB;
                // The Home branch keeps the previous _rootChildren; only this branch refreshes it.
                _rootChildren = (KnownFolders.VideosLibrary as ShellContainer).Select(x => x.ParsingName).ToList();
            }


            // When fullname resolves to a container, the method returns right after setting
            // CurrentShell and skips FolderLoadedRequest; any other path, including a missing
            // folder, calls it with CurrentShell unchanged.
            if (Directory.Exists(fullname))
            {
                if (ShellObject.FromParsingName(fullname) is ShellContainer container)
                {
                    this.CurrentShell = container;
                    return;
                }


            }

            FolderLoadedRequest();
        }




        /// <summary>
        /// 最近再生されたフォルダにジャンプ
        /// </summary>
        public void LoadFromLastPlay()
        {
            LoadFromDate(FileManager.GetAsLastPlay, () =>
            {
                _sorter.SortMode = SORT_MODE.再生日付;
                FilesCollectionView.IsLiveSorting = true;
                FilesCollectionView.Refresh();
                _rootChildren = GetFiles().Select(x => x.FullName).ToList();
                _browserMode = BROWSER_MODE.PLAY;

                this.Title = "最近再生されたフォルダ";
            });

            IsStayRoot = true;
        }


        /// <summary>
        /// 最近転送されたフォルダにジャンプ
        /// </summary>
        public void LoadFromLastTransfer()
        {
            LoadFromDate(FileManager.GetAsLastTransfer, () =>
            {
                _sorter.SortMode = SORT_MODE.転送日付;
                FilesCollectionView.IsLiveSorting = true;
                FilesCollectionView.Refresh();
                _rootChildren = GetFiles().Select(x => x.FullName).ToList();
                _browserMode = BROWSER_MODE.TRANSFER;

                this.Title = "最近転送されたフォルダ";
            });

            IsStayRoot = true;
        }



        /// <summary>
        /// ホームにジャンプ
        /// </summary>
        public void LoadHome()
        {
            string target = CommonSetting.HomeFolder;
            // If the home folder is missing, rootFolder and CurrentShell keep their previous
            // values, yet the mode still becomes HOME and FolderLoadedRequest still runs.
            if (Directory.Exists(target))
            {
                if (ShellObject.FromParsingName(target) is ShellContainer container)
                {
                    rootFolder = container.ParsingName;
                    this.CurrentShell = container;
                }
            }
            _browserMode = BROWSER_MODE.HOME;
            FolderLoadedRequest();
            IsStayRoot = true;
        }

        /// <summary>
        /// ビデオライブラリにジャンプ
        /// </summary>
        public void LoadVideoLib()
        {
            _rootChildren = (KnownFolders.VideosLibrary as ShellContainer).Select(x => x.ParsingName).ToList();
            rootFolder = KnownFolders.VideosLibrary.ParsingName;
            this.CurrentShell = KnownFolders.VideosLibrary as ShellContainer;
            _browserMode = BROWSER_MODE.VIDEO_LIB;
            FolderLoadedRequest();
            IsStayRoot = true;
        }

        public void PopUp()
        {
            if (this.CurrentShell != null)
            {
                // Example: in FAVOLITE mode, opening favorite folder F makes CurrentFolder equal
                // F, which is in _rootChildren, so popping reloads the favorites list instead of
                // moving to F's parent.
                if (_browserMode == BROWSER_MODE.FAVOLITE && _rootChildren.Any(x => x == this.CurrentFolder))
                {
                    LoadFavolites();
                    return;
                }
                if (_browserMode == BROWSER_MODE.CREATE && _rootChildren.Any(x => x == this.CurrentFolder))
                {
                    LoadAsCreationDate();
                    return;
                }
                else if (_browserMode == BROWSER_MODE.PLAY && _rootChildren.Any(x => x == this.CurrentFolder))
                {
                    LoadFromLastPlay();
                    return;
                }
                else if (_browserMode == BROWSER_MODE.VIDEO_LIB && _rootChildren.Any(x => x == this.CurrentFolder))
                {
                    LoadVideoLib();
                    return;
                }
                else if (_browserMode == BROWSER_MODE.TRANSFER && _rootChildren.Any(x => x == this.CurrentFolder))
                {
                    LoadFromLastTransfer();
                    return;
                }
                else
                {
                    // Folder climb. Example: with rootFolder R and the current folder R\A\B, one
                    // pop moves to R\A; a second pop reaches R and sets IsStayRoot; further pops
                    // stay at R.
                    IsStayRoot = false;

                    if (this.CurrentShell.ParsingName != rootFolder)
                    {
                        this.CurrentShell = this.CurrentShell.Parent as ShellContainer;
                        // Cleared through the field so that the setter does not open a folder
                        // again.
                        _MetroSelectedItem = null;
                    }
                    if (this.CurrentShell.ParsingName == rootFolder)
                    {
                        IsStayRoot = true;
                    }
                }
            }
        }


        #endregion

        /// <summary>
        /// Shared loader for the list views. It stops the watcher, empties Files, fills it from
        /// GetItems and then runs postprocessor, which sets the sort mode, _rootChildren, the mode
        /// and Title.
        /// </summary>
        private async void LoadFromDate(Func<Task<List<FileItemBase>>> GetItems, Action postprocessor)
        {
            this.WatcherStop();
            _MetroSelectedItem = null;
            try
            {

                // A load still running is cancelled; this load then polls every 10 ms until that
                // load's finally block sets cancelSrc to null, so the two loads do not fill Files
                // at the same time.
                if (this.cancelSrc != null)
                {
                    cancelSrc.Cancel();
                    while (this.cancelSrc != null)
                    {
                        await Task.Delay(10);
                    }
                }

                cancelSrc = new System.Threading.CancellationTokenSource();

                // Live sorting stays off while items are added one at a time; the postprocessor
                // turns it back on.
                FilesCollectionView.IsLiveSorting = false;
                // Every clear and add of Files in this method happens under the LcFiles lock.
                lock (LcFiles)
                    Files.Clear();

                FolderProperty = null;
                // A null CurrentShell marks a list view: CanPop returns false, and PopUp does
                // nothing until a folder is opened.
                CurrentShell = null;

                var items = await GetItems();

                foreach (var item in items)
                {
                    lock (LcFiles)
                    {
                        Files.Add(item);
                    }
                    // Cancellation is checked only between adds, so a load cancelled while
                    // GetItems is awaited still adds one item before it stops.
                    cancelSrc.Token.ThrowIfCancellationRequested();
                }
                await Task.Delay(10); //たまに最後のCancelTokenを呼んでくれないZE

            }
            catch (Exception e)
            {
                // Any failure, including the cancellation exception, leaves the list empty.
                _logger.Error(e);
                lock (LcFiles)
                    Files.Clear();
            }
            finally
            {
                // Setting cancelSrc to null releases a load that is waiting in the polling loop
                // above. The postprocessor also runs after a failure or cancellation, so the mode,
                // Title and _rootChildren are set in every case.
                cancelSrc = null;
                postprocessor();
            }
            FolderLoadedRequest();
        }


        async private void SetMetroSelectedItem(FileItemBase item)
        {
            IsStayRoot = false;
            if (item is FolderItem)
            {
                if (item.Shell == null)
                {
                    item.Shell = ShellObject.FromParsingName(item.FullName) as ShellContainer;
                }
                if (item.Shell != null)
                {
                    // The shell is fetched again as the child of its parent whose ParsingName
                    // matches, and then becomes CurrentShell.
                    item.Shell = (item.Shell.Parent as ShellContainer).FirstOrDefault(x => x.ParsingName == item.FullName);
                    this.CurrentShell = item.Shell as ShellContainer;
                    // FolderProperty is loaded for the new folder only after CurrentShell has
                    // changed.
                    FolderProperty = await FolderPropertyManager.Get(this.CurrentShell.ParsingName);
                }
            }
            else
            {
                // A file with a non-video extension, or one chosen while no PlayFileRequest is
                // set, is ignored.
                if (MyTools.IsVideoFile(item.Extension) && PlayFileRequest != null)
                {
                    PlayFileRequest(item as FileItem);
                }
            }
        }
    }
}

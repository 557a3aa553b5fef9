/*
 * Exposes a folder browser's state and actions to the view by wrapping a BrowserModel, relaying
 * its change notifications as bindable properties and turning user actions into calls on that
 * model or its folder tree. Navigation requests go to the folder tree when the inherited
 * TreeIsSelected is true and to GotoInFindMode otherwise. Editing a per-folder setting writes it
 * to the model's FolderProperty and, in most cases, re-runs Analize and ColumnAdjust. The model's
 * AnalizeComplete event then refreshes rename and convert availability. Every instance registers
 * itself in a static list so another open browser can be looked up.
 */
using IoLib;
using MagatheriumTwo.Constant;
using MagatheriumTwo.Models;
using EvlaNix;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using Microsoft.WindowsAPICodePack.Shell;
using SharpCompress.Archives;
using SharpCompress.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Views = MagatheriumTwo.Views;
using Microsoft.Practices.Prism.Mvvm;
using NLog;

namespace MagatheriumTwo.ViewModels
{
    /// <summary>
    /// Each command property builds its DelegateCommand on first read and caches it in the matching
    /// field. Repeated reads therefore return the same instance, so RaiseCanExecuteChanged reaches
    /// the command the view is bound to.
    /// </summary>
    internal class BrowserViewModel : BrowserFindViewModel
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private DelegateCommand _BBCopyUri_command;

        private string _BBCurrentFolder;

        private DelegateCommand _BBExplorer_command;

        private FOLDER_STYLE _BBFolderStyle;

        private DelegateCommand<string> _BBPasteUri_command;

        private DelegateCommand<string> _BookMarkBarSelect_command;

        /// <summary>
        /// Null until CategoryList is first read or LoadCategolyList runs.
        /// </summary>
        private List<string> _categoryList;

        private DelegateCommand _DeleteFromTree_command;

        private DelegateCommand<ListBoxItem> _DoubleClick_command;

        private DelegateCommand _FlvConvert_command;

        private bool _FileViewSelect = true;

        private bool _FolderPropertyIsEnabled;

        private DelegateCommand _GoBack_command;

        private DelegateCommand _GotoNowplaying_command;

        /// <summary>
        /// Raised from _model_FolderLoaded so the view can scroll its file list back to the top
        /// after a folder has loaded.
        /// </summary>
        private InteractionRequest<Notification> scroolToTopRequest = new InteractionRequest<Notification>();

        private DelegateCommand _Refresh_command;

        private DelegateCommand _Rename_command;

        private DelegateCommand _ResumeStart_command;

        private DelegateCommand _UpTo_command;

        /// <summary>
        /// Every constructed instance is added here and this class never removes one;
        /// AnotherInstance searches this list.
        /// </summary>
        private static List<BrowserViewModel> _models = new List<BrowserViewModel>();

        public BrowserViewModel(BrowserModel model) : base(model)
        {
            _models.Add(this);
            // The model's analysis and load events drive command availability and scrolling, and
            // the shared media control's PropertyChanged drives GotoNowplayingCommand's
            // availability.
            _model.AnalizeComplete += _model_AnalizeComplete;
            _model.FolderLoaded += _model_FolderLoaded;
            MainModel.Instance.MediaControlModel.PropertyChanged += MediaControlModel_PropertyChanged;
        }

        public DelegateCommand BBCopyUriCommand
        {
            get
            {
                return _BBCopyUri_command = (_BBCopyUri_command ?? new DelegateCommand(delegate
                {
                    // Copies only when the current container is a ShellObject whose parsing name
                    // is an existing directory; otherwise the command does nothing.
                    if (CurrentShellContainer is ShellObject && System.IO.Directory.Exists(CurrentShellContainer.ParsingName))
                    {
                        System.Windows.Clipboard.SetText(CurrentShellContainer.ParsingName);
                    }
                }));
            }
        }

        public string BBCurrentFolder
        {
            get
            {
                return _BBCurrentFolder;
            }
            set
            {
                // Navigation happens only when the value actually changed, is non-null and names
                // an existing directory. Setting the same path again, or a path that does not
                // exist, just updates the stored text.
                if (SetProperty(ref _BBCurrentFolder, value, "BBCurrentFolder") && value != null && System.IO.Directory.Exists(value))
                {
                    if (TreeIsSelected)
                    {
                        // Tree mode passes the selected BBFolderStyle along; the find-mode call
                        // does not take it.
                        _model.FolderTreeModel.GoTo(value, BBFolderStyle);
                    }
                    else
                    {
                        GotoInFindMode(value);
                    }
                }
            }
        }

        public DelegateCommand BBExplorerCommand
        {
            get
            {
                return _BBExplorer_command = (_BBExplorer_command ?? new DelegateCommand(delegate
                {
                    if (CurrentShellContainer is ShellObject && System.IO.Directory.Exists(CurrentShellContainer.ParsingName))
                    {
                        // Explorer receives the /e switch and the path as a single argument, e.g.
                        // "/e,C:\Videos".
                        System.Diagnostics.Process.Start("EXPLORER.EXE", "/e," + CurrentShellContainer.ParsingName);
                    }
                }));
            }
        }

        public FOLDER_STYLE BBFolderStyle
        {
            get
            {
                return _BBFolderStyle;
            }
            set
            {
                SetProperty(ref _BBFolderStyle, value, "BBFolderStyle");
            }
        }

        public DelegateCommand<string> BBPasteUriCommand
        {
            get
            {
                return _BBPasteUri_command = (_BBPasteUri_command ?? new DelegateCommand<string>(delegate(string x)
                {
                    // The pasted string is used only if it is an existing directory. Unlike
                    // BookMarkBarSelectCommand, this always navigates the folder tree, even
                    // outside tree mode.
                    if (x != null && System.IO.Directory.Exists(x))
                    {
                        _model.FolderTreeModel.Goto(x);
                    }
                }));
            }
        }

        public DelegateCommand<string> BookMarkBarSelectCommand
        {
            get
            {
                return _BookMarkBarSelect_command = (_BookMarkBarSelect_command ?? new DelegateCommand<string>(delegate(string x)
                {
                    // The bookmark path is not checked for existence before it is passed on.
                    if (TreeIsSelected)
                    {
                        _model.FolderTreeModel.Goto(x);
                    }
                    else
                    {
                        GotoInFindMode(x);
                    }
                }));
            }
        }

        public bool CanRename
        {
            get
            {
                return _model.CanRename;
            }
        }

        public string Category
        {
            get
            {
                // With no FolderProperty loaded, this reads as empty and writes are ignored;
                // Exclusion, IsFavolite, NgWord, Title and 百話 use the same guard.
                if (_model.FolderProperty == null)
                {
                    return "";
                }
                return _model.FolderProperty.Category;
            }
            set
            {
                // Only a real change re-runs Analize and ColumnAdjust, so a binding that writes
                // back the same value triggers no reanalysis.
                if (_model.FolderProperty != null && _model.FolderProperty.Category != value)
                {
                    _model.FolderProperty.Category = value;
                    _model.Analize();
                    ColumnAdjust();
                }
            }
        }

        public List<string> CategoryList
        {
            get
            {
                // The list is built from CommonSetting.ThrowWords on first read and then reused;
                // LoadCategolyList rebuilds it.
                if (_categoryList == null)
                {
                    LoadCategolyList();
                }
                return _categoryList;
            }
        }

        public string CurrentFolder
        {
            get
            {
                return _model.CurrentFolder;
            }
        }

        public FolderProperty CurrentFolderProperty
        {
            get
            {
                return _model.FolderProperty;
            }
        }

        public DelegateCommand DeleteFromTreeCommand
        {
            get
            {
                return _DeleteFromTree_command = (_DeleteFromTree_command ?? new DelegateCommand(DeleteFromTreeCommandExecute));
            }
        }

        public DelegateCommand<ListBoxItem> DoubleClickCommand
        {
            get
            {
                return _DoubleClick_command = (_DoubleClick_command ?? new DelegateCommand<ListBoxItem>(delegate(ListBoxItem x)
                {
                    if (x != null)
                    {
                        try
                        {
                            // The cast throws if the item's content is not a FileItemBase. That
                            // error, and any failure while opening, is logged by the catch below
                            // instead of propagating.
                            FileItemBase fileItemBase = (FileItemBase)x.Content;
                            if (fileItemBase is FolderItem)
                            {
                                if (TreeIsSelected)
                                {
                                    // In tree mode the subfolder is found and selected as a node
                                    // beneath the current tree selection.
                                    GotoSubfolder(fileItemBase.FullName);
                                }
                                else
                                {
                                    GotoInFindMode(fileItemBase.FullName);
                                }
                            }
                            else
                            {
                                // A file whose name starts with "ffmpeg" and whose extension is
                                // .7z or .zip, in any letter case, is offered for installation.
                                // For example, "FFmpeg-win64.ZIP" matches, while "my-ffmpeg.zip"
                                // does not because IndexOf must return 0.
                                if (fileItemBase.Filename.ToLower().IndexOf("ffmpeg") == 0 && (fileItemBase.Extension.ToLower() == ".7z" || fileItemBase.Extension.ToLower() == ".zip"))
                                {
                                    InstallFFMpeg(fileItemBase);
                                }
                                else if (fileItemBase.Kind == KIND.VIDEO)
                                {
                                    MainModel.Instance.MediaControlModel.PlayFile((FileItem)fileItemBase);
                                }
                                else if (MyTools.IsExecutableFile(fileItemBase.FullName))
                                {
                                    System.Diagnostics.Process.Start(fileItemBase.FullName);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex);
                        }
                    }
                }));
            }
        }

        public bool Exclusion
        {
            get
            {
                if (_model.FolderProperty == null)
                {
                    return false;
                }
                return _model.FolderProperty.Exclusion;
            }
            set
            {
                if (_model.FolderProperty != null && _model.FolderProperty.Exclusion != value)
                {
                    _model.FolderProperty.Exclusion = value;
                    _model.Analize();
                    ColumnAdjust();
                }
            }
        }

        public bool FileViewSelect
        {
            get
            {
                return _FileViewSelect;
            }
            set
            {
                SetProperty(ref _FileViewSelect, value, "FileViewSelect");
            }
        }

        public DelegateCommand FlvConvertCommand
        {
            get
            {
                return _FlvConvert_command = (_FlvConvert_command ?? new DelegateCommand(delegate
                {
                    // The stored FFMpeg path is checked when the command runs. If the file is
                    // missing, the setting is cleared, and the can-execute test below, which
                    // requires a non-empty path, then disables the command the next time
                    // availability is re-evaluated.
                    if (System.IO.File.Exists(CommonSetting.FFMpeg))
                    {
                        // ShowDialog blocks until the converter window closes. After that,
                        // availability is re-evaluated and Analize is queued on the dispatcher so
                        // the folder is re-analysed once the dialog has returned.
                        new Views.FlvConverter(CurrentFolder).ShowDialog();
                        FlvConvertCommand.RaiseCanExecuteChanged();
                        Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            _model.Analize();
                        }));
                    }
                    else
                    {
                        MyTools.ShowMessageAsyncAtMainWindow("error", "FFMpeg.exeが見つかりません", MessageDialogStyle.Affirmative);
                        CommonSetting.FFMpeg = "";
                    }
                }, delegate
                {
                    // Enabled only when the current file list has at least one non-folder item
                    // with extension .flv, .mkv or .avi in any case, and an FFMpeg path is set.
                    return _model.GetFiles().Where((FileItemBase x) => x.Kind != KIND.FOLDER).Select((FileItemBase x) => x.Extension.ToLower()).Any((string x) => x == ".flv" || x == ".mkv" || x == ".avi")
                        && CommonSetting.FFMpeg.Length > 0;
                }));
            }
        }

        public string FolderInformation
        {
            get
            {
                if (_model == null)
                {
                    return "";
                }
                return _model.FolderInformation;
            }
        }

        public bool FolderPropertyIsEnabled
        {
            get
            {
                return _FolderPropertyIsEnabled;
            }
            set
            {
                SetProperty(ref _FolderPropertyIsEnabled, value, "FolderPropertyIsEnabled");
            }
        }

        public DelegateCommand GoBackCommand
        {
            get
            {
                return _GoBack_command = (_GoBack_command ?? new DelegateCommand(delegate
                {
                    // Outside tree mode, going back opens the find popup instead of moving through
                    // the model's history.
                    if (TreeIsSelected)
                    {
                        _model.GoBack();
                    }
                    else
                    {
                        FindPopup();
                    }
                }));
            }
        }

        public DelegateCommand GotoNowplayingCommand
        {
            get
            {
                return _GotoNowplaying_command = (_GotoNowplaying_command ?? new DelegateCommand(delegate
                {
                    // Jumps to the folder of what is playing. The command is enabled only while
                    // NowPlaying is non-blank, and MediaControlModel_PropertyChanged re-evaluates
                    // that whenever NowPlaying changes.
                    string currentFolder = MainModel.Instance.MediaControlModel.CurrentFolder;
                    if (!string.IsNullOrWhiteSpace(currentFolder))
                    {
                        _model.GoTo(currentFolder);
                    }
                }, () => !string.IsNullOrWhiteSpace(MainModel.Instance.MediaControlModel.NowPlaying)));
            }
        }

        public Brush InformationBrush
        {
            get
            {
                Brush brush;
                // Returns orange for 不足, red for 欠番 and blue for every other status. A new brush
                // is built on each read, so ThemeChangedRecieve only needs to re-raise this
                // property.
                switch (_model.FolderStatus)
                {
                    case FOLDER_STATUS.不足:
                        brush = MyTools.Brush(System.Windows.Media.Colors.Orange);
                        break;
                    case FOLDER_STATUS.欠番:
                        brush = MyTools.Brush(System.Windows.Media.Colors.Red);
                        break;
                    default:
                        brush = MyTools.Brush(System.Windows.Media.Colors.Blue);
                        break;
                }
                return brush;
            }
        }

        public bool IsFavolite
        {
            get
            {
                if (_model.FolderProperty == null)
                {
                    return false;
                }
                return _model.FolderProperty.IsFavolite;
            }
            set
            {
                // Unlike the other per-folder settings, changing the favourite flag does not
                // re-run Analize or ColumnAdjust.
                if (_model.FolderProperty != null && _model.FolderProperty.IsFavolite != value)
                {
                    _model.FolderProperty.IsFavolite = value;
                }
            }
        }

        public string NgWord
        {
            get
            {
                if (_model.FolderProperty == null)
                {
                    return "";
                }
                return _model.FolderProperty.NgWord;
            }
            set
            {
                if (_model.FolderProperty != null && _model.FolderProperty.NgWord != value)
                {
                    _model.FolderProperty.NgWord = value;
                    _model.Analize();
                    ColumnAdjust();
                }
            }
        }

        public InteractionRequest<Notification> ScroolToTopRequest
        {
            get
            {
                return scroolToTopRequest;
            }
        }

        public DelegateCommand RefreshCommand
        {
            get
            {
                return _Refresh_command = (_Refresh_command ?? new DelegateCommand(delegate
                {
                    _model.ReLoad();
                }));
            }
        }

        public DelegateCommand RenameCommand
        {
            get
            {
                return _Rename_command = (_Rename_command ?? new DelegateCommand(delegate
                {
                    // Availability follows CanRename, which _model_AnalizeComplete re-raises after
                    // each analysis.
                    _model.Rename();
                }, () => CanRename));
            }
        }

        public string ResumeInformation
        {
            get
            {
                return _model.ResumeInformation;
            }
        }

        public DelegateCommand ResumeStartCommand
        {
            get
            {
                return _ResumeStart_command = (_ResumeStart_command ?? new DelegateCommand(delegate
                {
                    _model.ResumeStart();
                }));
            }
        }

        public string Title
        {
            get
            {
                if (_model.FolderProperty == null)
                {
                    return "";
                }
                return _model.FolderProperty.FolderName;
            }
            set
            {
                if (_model.FolderProperty != null && _model.FolderProperty.FolderName != value)
                {
                    _model.FolderProperty.FolderName = value;
                    _model.Analize();
                    ColumnAdjust();
                }
            }
        }

        public DelegateCommand UpToCommand
        {
            get
            {
                return _UpTo_command = (_UpTo_command ?? new DelegateCommand(delegate
                {
                    _model.ParentSelect();
                }));
            }
        }

        public bool? 百話
        {
            get
            {
                if (_model.FolderProperty == null)
                {
                    // Reads false rather than null when no FolderProperty is loaded.
                    return false;
                }
                return _model.FolderProperty.百話;
            }
            set
            {
                if (_model.FolderProperty != null && _model.FolderProperty.百話 != value)
                {
                    _model.FolderProperty.百話 = value;
                    _model.Analize();
                    ColumnAdjust();
                }
            }
        }

        public static BrowserViewModel AnotherInstance(BrowserViewModel model)
        {
            // Returns the first registered instance other than the given one, or null when no
            // other instance exists.
            return _models.Where((BrowserViewModel x) => x != model).FirstOrDefault();
        }

        public void Analize()
        {
            if (_model != null)
            {
                _model.Analize();
            }
        }

        public void Goto(string fullname)
        {
            // Uses the same tree-versus-find dispatch as BookMarkBarSelectCommand, with no
            // existence check.
            if (TreeIsSelected)
            {
                _model.FolderTreeModel.Goto(fullname);
            }
            else
            {
                GotoInFindMode(fullname);
            }
        }

        public void LoadCategolyList()
        {
            _categoryList = new List<string>();
            // Splits on single spaces and keeps empty entries, so "A  B" yields "A", an empty
            // entry and "B".
            foreach (string item in CommonSetting.ThrowWords.Split(' '))
            {
                _categoryList.Add(item);
            }
        }

        public void ThemeChangedRecieve()
        {
            OnPropertyChanged(() => InformationBrush);
        }

        protected override void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(sender, e);
            // Maps the model's property names onto this view model's bindings. FolderProperty
            // refreshes all per-folder fields, FolderStatus refreshes InformationBrush and
            // CurrentShell refreshes CurrentFolder.
            if (e.PropertyName == "FolderProperty")
            {
                OnFolderPropertyChanged();
            }
            if (e.PropertyName == "FolderInformation")
            {
                OnPropertyChanged(() => FolderInformation);
            }
            if (e.PropertyName == "FolderStatus")
            {
                OnPropertyChanged(() => InformationBrush);
            }
            if (e.PropertyName == "CurrentShell")
            {
                OnPropertyChanged(() => CurrentFolder);
            }
            if (e.PropertyName == "ResumeInformation")
            {
                OnPropertyChanged(() => ResumeInformation);
            }
        }

        private void _model_AnalizeComplete(object sender, EventArgs e)
        {
            // Both the rename flag and the FLV conversion test depend on the freshly analysed file
            // list, so both are re-evaluated here.
            OnPropertyChanged(() => CanRename);
            RenameCommand.RaiseCanExecuteChanged();
            FlvConvertCommand.RaiseCanExecuteChanged();
        }

        private void _model_FolderLoaded(object sender, EventArgs e)
        {
            ScroolToTopRequest.Raise(new Notification());
        }

        private async void DeleteFromTreeCommandExecute()
        {
            // The path is read before the await, so the folder deleted is the one selected when
            // the command ran, even if the selection changes while loading is cancelled.
            string folder = SelectedFolderNode.FullName;
            if (System.IO.Directory.Exists(folder))
            {
                // Loading in the model is cancelled, and that cancellation is awaited, before
                // FileOperation.Delete runs.
                await _model.LoadCancel();
                FileOperation.Delete(folder);
            }
        }

        private void GotoSubfolder(string fullname)
        {
            // The true argument is passed to Find; if no node matches, nothing happens.
            FolderNode folderNode = SelectedFolderNode.Find(fullname, true);
            if (folderNode != null)
            {
                // Expanding and then selecting the found node moves the tree to that subfolder.
                folderNode.IsExpanded = true;
                folderNode.IsSelected = true;
            }
        }

        private async void InstallFFMpeg(FileItemBase file)
        {
            MetroDialogSettings metroDialogSettings = new MetroDialogSettings
            {
                AffirmativeButtonText = "Yes",
                NegativeButtonText = "No"
            };
            // Only the Yes answer continues; No or a dismissed dialog leaves everything unchanged.
            MessageDialogResult result = await DialogManager.ShowMessageAsync(MyTools.MetroWindow, "FFMpeg", "インストールしますか？ ", MessageDialogStyle.AffirmativeAndNegative, metroDialogSettings);
            if (result == MessageDialogResult.Affirmative)
            {
                // The target is an FFMpeg folder under Environment.SpecialFolder.Personal, created
                // if it is missing.
                string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FFMpeg");
                if (!System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }
                // The archive is read on a worker thread. Only file entries whose lower-cased key
                // contains "/bin/" are written, e.g. "ffmpeg-x/bin/ffmpeg.exe", and existing files
                // are overwritten.
                await Task.Run(delegate
                {
                    using (Stream stream = System.IO.File.OpenRead(file.FullName))
                    {
                        using (IArchive archive = ArchiveFactory.Open(stream, new SharpCompress.Readers.ReaderOptions { LeaveStreamOpen = true }))
                        {
                            IEnumerable<IArchiveEntry> entries = from entry in archive.Entries
                                                                 where !entry.IsDirectory
                                                                 where entry.Key.ToLower().Contains("/bin/")
                                                                 select entry;
                            foreach (IArchiveEntry item in entries)
                            {
                                item.WriteToDirectory(folder, new ExtractionOptions { Overwrite = true });
                            }
                        }
                    }
                });
                // The setting expects ffmpeg.exe directly inside the target folder;
                // FlvConvertCommand checks that this file exists before using it.
                CommonSetting.FFMpeg = System.IO.Path.Combine(folder, "ffmpeg.exe");
                MyTools.ShowProgressDialog("FFMpeg", "インストール完了", false);
            }
        }

        private void MediaControlModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only NowPlaying affects this view model, through GotoNowplayingCommand's can-execute
            // test.
            if (e.PropertyName == "NowPlaying")
            {
                GotoNowplayingCommand.RaiseCanExecuteChanged();
            }
        }

        private async void OnFolderPropertyChanged()
        {
            // The enabled flag tracks whether a FolderProperty is loaded, and then every binding
            // that reads from it is re-raised.
            FolderPropertyIsEnabled = _model.FolderProperty != null;
            OnPropertyChanged("NgWord");
            OnPropertyChanged("Exclusion");
            OnPropertyChanged("Title");
            OnPropertyChanged("Category");
            OnPropertyChanged(() => IsFavolite);
            // 百話 and CurrentFolderProperty are raised only after a 10 ms delay that follows the
            // other notifications. Because this method is async void, callers do not wait for that
            // delay.
            await Task.Delay(10);
            OnPropertyChanged("百話");
            OnPropertyChanged("CurrentFolderProperty");
        }
    }
}

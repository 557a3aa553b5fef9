/*
 * Drives a folder-browsing file list. User actions such as item clicks, going back, popping up and
 * the various Load methods are forwarded to the model, and the model's PropertyChanged,
 * AnalizeComplete and FolderLoaded events are relayed back to bindings. Folder settings are
 * exposed as properties that write through to the model's FolderProperty and usually re-run
 * Analize when they change. Two filtered CollectionViewSources split out renamable files and
 * transferable files, and a two-second DispatcherTimer keeps them and the CanTransfer/CanRename
 * flags current. Most load paths call LoadStart, set IsWaiting, then call the model, and only the
 * FolderLoaded handler clears IsWaiting.
 */
#region

using IoLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using Microsoft.WindowsAPICodePack.Shell;
using MahApps.Metro.Controls.Dialogs;
using MagatheriumTwo.Constant;
using MagatheriumTwo.Models;
using MagatheriumTwo.Views;

#endregion

namespace MagatheriumTwo.ViewModels
{
    internal class MetroFilerViewModel : MetroTransferViewModel
    {
        /// <summary>
        /// Subscribes to the model's events before anything else runs. CanWriteFiles is created
        /// before InitTransferViewSource starts the timer whose tick refreshes it.
        /// </summary>
        public MetroFilerViewModel()
        {
            _model.PropertyChanged += _model_PropertyChanged;
            _model.AnalizeComplete += _model_AnalizeComplete;
            _model.FolderLoaded += _model_FolderLoaded;

            MetroContextMenu = new FileContextMenu();
            MetroContextMenu.CreateMetroMenu();

            // These lambdas read the model each time they are called, so the context menu always
            // sees the files and folder that are current at that moment, not the ones from
            // construction.
            MetroContextMenu.GetFiles = () => { return _model.GetFiles(); };
            MetroContextMenu.GetFolder = () => { return _model.CurrentFolder; };
            InitCanWriteFiles();
            InitTransferViewSource();

            MagatheriumTwo.Models.MainModel.Instance.MediaControlModel.PropertyChanged += MediaControlModel_PropertyChanged;
        }
        /// <summary>
        /// Raised by GoBackCommand only when the model reports IsStayRoot. If nobody has
        /// subscribed, going back falls through to an ordinary PopUp instead.
        /// </summary>
        public event EventHandler GotoHomeRequest;

        public bool CanRename
        {
            get { return _model.CanRename; }
        }

        /// <summary>
        /// The getter has side effects. Each read re-runs CheckMatch on every FileItem and
        /// refreshes TransferViewSource before answering. It returns false early, skipping that
        /// work, when the folder property disables transfer. It is true when at least one
        /// TransferItem has a non-empty SendTo and a Mode other than サイズ変化, the same test
        /// TransferViewSource_Filter applies.
        /// </summary>
        public bool CanTransfer
        {
            get
            {
                if (_model.FolderProperty != null && _model.FolderProperty.IsTransferDisabled) return false;

                // Matching is recomputed before the view refresh so the filter sees up-to-date
                // SendTo values.
                _model.GetFiles().OfType<FileItem>().ForEach(x => { x.CheckMatch(); });
                TransferViewSource.View.Refresh();
                return _model.GetFiles().OfType<TransferItem>().Any(x => x.SendTo.Length > 0 && x.Mode != MODE.サイズ変化);

            }
        }

        /// <summary>
        /// A view over the model's Files that shows only FileItems whose CanRename is true. It is
        /// re-filtered on every timer tick.
        /// </summary>
        public CollectionViewSource CanWriteFiles { get; set; }

        /// <summary>
        /// Reads return an empty string when no folder property is loaded. Writes are ignored then,
        /// and Analize runs only when the value actually differs, so a binding echoing the same
        /// value costs nothing.
        /// </summary>
        public string Category
        {
            get
            {
                if (_model.FolderProperty != null) return _model.FolderProperty.Category;
                return "";
            }
            set
            {
                if (_model.FolderProperty != null && _model.FolderProperty.Category != value)
                {
                    _model.FolderProperty.Category = value;
                    _model.Analize();
                }
            }
        }

        /// <summary>
        /// Built lazily on first read and then cached. A later change to CommonSetting.ThrowWords
        /// is only picked up if LoadCategolyList is called again.
        /// </summary>
        public List<string> CategoryList
        {
            get
            {
                if (_categoryList == null) LoadCategolyList();
                return _categoryList;
            }
        }

        /// <summary>
        /// The parameter is untyped. Anything other than a ListBoxItem whose Content is a FileItem
        /// is ignored. After the rename, both CanRename and CanTransfer are re-raised so bindings
        /// read them again.
        /// </summary>
        public DelegateCommand<object> DoubleClickCommand
        {
            get
            {
                return _DoubleClick_command
                    ?? (_DoubleClick_command = new DelegateCommand<object>(x =>
                    {
                        var lbi = x as ListBoxItem;
                        if (lbi != null)
                        {
                            var fi = lbi.Content as FileItem;
                            if (fi != null)
                            {
                                fi.Rename();
                                OnPropertyChanged(() => CanRename);
                                OnPropertyChanged(() => CanTransfer);
                            }
                        }
                    }));
            }
        }

        /// <summary>
        /// Filled and cleared by OnFolderPropertyChanged whenever the folder property changes.
        /// </summary>
        public List<FolderProperty.SubtitleItem> EpisodeList
        {
            get { return _EpisodeList; }
            set { SetProperty(ref _EpisodeList, value); }
        }

        public bool Exclusion
        {
            get
            {
                if (_model.FolderProperty != null) return _model.FolderProperty.Exclusion;
                return false;
            }
            set
            {
                if (_model.FolderProperty != null && _model.FolderProperty.Exclusion != value)
                {
                    _model.FolderProperty.Exclusion = value;
                    _model.Analize();
                }
            }
        }

        /// <summary>
        /// Comes from the model's FileContextMenu, which is a different object from the
        /// MetroContextMenu built in the constructor.
        /// </summary>
        public ContextMenu FileViewContextMenu
        {
            get { return _model.FileContextMenu.ContextMenu; }
        }

        /// <summary>
        /// Can execute only when some non-folder item has a .flv, .mkv or .avi extension (compared
        /// after ToLower) and an FFMpeg path is configured.
        /// </summary>
        public DelegateCommand FlvConvertCommand
        {
            get
            {
                return _FlvConvert_command ?? (_FlvConvert_command = new DelegateCommand(() =>
                {
                    // If the configured executable is missing, the setting is cleared. Its Length
                    // then becomes 0, so the can-execute test turns false the next time it is
                    // evaluated.
                    if (System.IO.File.Exists(CommonSetting.FFMpeg))
                    {
                        new FlvConverter(CurrentFolder).ShowDialog();
                        FlvConvertCommand.RaiseCanExecuteChanged();
                        // Analize is queued on the dispatcher rather than called directly, so it
                        // runs after the modal dialog's close has been processed.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => { _model.Analize(); }));
                    }
                    else
                    {
                        MyTools.ShowMessageAsyncAtMainWindow("error", "FFMpeg.exeが見つかりません", MessageDialogStyle.Affirmative);
                        CommonSetting.FFMpeg = "";
                    }
                }
                    , () => { return _model.GetFiles().Where(x => x.Kind != KIND.FOLDER).Select(x => x.Extension.ToLower()).Any(x => (x == ".flv" || x == ".mkv" || x == ".avi")) && CommonSetting.FFMpeg.Length > 0; }));
            }
        }

        public string FolderInformation
        {
            get { return _model.FolderInformation; }
        }

        public bool FolderPropertyIsEnabled
        {
            get { return _FolderPropertyIsEnabled; }
            set { SetProperty(ref _FolderPropertyIsEnabled, value); }
        }

        /// <summary>
        /// Same write-through rule as Category: the value is ignored with no folder property and
        /// re-analyzed only on a real change.
        /// </summary>
        public string FolderTitle
        {
            get { return _model.FolderProperty == null ? "" : _model.FolderProperty.FolderName; }
            set
            {
                if (_model.FolderProperty != null && _model.FolderProperty.FolderName != value)
                {
                    _model.FolderProperty.FolderName = value;
                    _model.Analize();
                }
            }
        }

        /// <summary>
        /// LoadStart runs in both branches. At the root, a subscribed listener takes over through
        /// GotoHomeRequest. Otherwise the list scrolls to top and the model pops one level.
        /// </summary>
        public DelegateCommand GoBackCommand
        {
            get
            {
                return _GoBack_command
                    ?? (_GoBack_command = new DelegateCommand(() =>
                    {
                        LoadStart();
                        if (_model.IsStayRoot && GotoHomeRequest != null)
                        {
                            GotoHomeRequest(this, EventArgs.Empty);
                        }
                        else
                        {
                            IsWaiting = true;
                            // Uses the backing field directly, so the interaction request must
                            // already have been created by an earlier read of ScroolToTopRequest.
                            scroolToTopRequest.Raise(new Notification());
                            _model.PopUp();
                        }
                        // Re-raised after either branch so the pop-up button re-checks CanPop
                        // against the new location.
                        PouUpCommand.RaiseCanExecuteChanged();
                    }));
            }
        }
        /// <summary>
        /// Enablement follows NowPlaying, while execution uses CurrentFolder. If that folder is
        /// blank or no longer exists, the command does nothing. MediaControlModel_PropertyChanged
        /// re-raises can-execute when NowPlaying changes.
        /// </summary>
        public DelegateCommand GotoNowplayingCommand
        {
            get
            {
                return _GotoNowplaying_command
                    ?? (_GotoNowplaying_command = new DelegateCommand(() =>
                    {
                        var folder = MagatheriumTwo.Models.MainModel.Instance.MediaControlModel.CurrentFolder;
                        if (!string.IsNullOrWhiteSpace(folder))
                        {
                            if (Directory.Exists(folder))
                            {
                                LoadFromFullName(folder);
                            }
                        }
                    },
                        () =>
                        {
                            return !string.IsNullOrWhiteSpace(MagatheriumTwo.Models.MainModel.Instance.MediaControlModel.NowPlaying);
                        }
                        ));
            }
        }
        /// <summary>
        /// A new brush is created on each read. 不足 maps to orange, 欠番 to deep pink, and every other
        /// status to white. It is re-raised alongside FolderInformation.
        /// </summary>
        public Brush InformationBrush
        {
            get
            {
                switch (_model.FolderStatus)
                {
                    case FOLDER_STATUS.不足:
                        return new SolidColorBrush(Colors.Orange);
                    case FOLDER_STATUS.欠番:
                        return new SolidColorBrush(Colors.DeepPink);
                    default:
                        return new SolidColorBrush(Colors.White);
                }
            }
        }

        /// <summary>
        /// Writes through without calling Analize and without raising PropertyChanged here.
        /// </summary>
        public bool IsFavolite
        {
            get
            {
                if (_model.FolderProperty == null) return false;
                return _model.FolderProperty.IsFavolite;
            }
            set
            {
                if (_model.FolderProperty != null && _model.FolderProperty.IsFavolite != value)
                {
                    _model.FolderProperty.IsFavolite = value;
                }
            }
        }

        /// <summary>
        /// Like IsFavolite, this does not re-raise CanTransfer itself. The timer re-raises
        /// CanTransfer within about two seconds, and that read honours the new value.
        /// </summary>
        public bool IsTransferDisabled
        {
            get
            {
                if (_model.FolderProperty == null) return false;
                return _model.FolderProperty.IsTransferDisabled;
            }
            set
            {
                if (_model.FolderProperty != null && _model.FolderProperty.IsTransferDisabled != value)
                {
                    _model.FolderProperty.IsTransferDisabled = value;
                }
            }
        }

        /// <summary>
        /// Set true by the load paths. Within this class only _model_FolderLoaded sets it back to
        /// false.
        /// </summary>
        public bool IsWaiting
        {
            get { return _IsWaiting; }
            set { SetProperty(ref _IsWaiting, value); }
        }

        /// <summary>
        /// Clicks on the item that is already selected (same FullName) are ignored. The compound
        /// condition reduces to: nothing selected yet, or a different FullName.
        /// </summary>
        public DelegateCommand<ListBoxItem> ItemClickCommand
        {
            get
            {
                return _ItemClick_command
                    ?? (_ItemClick_command = new DelegateCommand<ListBoxItem>(o =>
                    {
                        if (o != null)
                        {
                            var fso = o.Content as FileItemBase;
                            if (fso != null)
                            {
                                if (_model.MetroSelectedItem == null ||
                                    ((fso != null) && (_model.MetroSelectedItem != null)
                                     && (_model.MetroSelectedItem.FullName != fso.FullName)))
                                {
                                    // Only folders show the waiting state. This matches
                                    // FolderLoaded being the event that clears it.
                                    if (fso is FolderItem) IsWaiting = true;

                                    ScroolToTopRequest.Raise(new Notification());

                                    LoadStart();
                                    // LoadStart and scroll-to-top happen before the model receives
                                    // the new selection.
                                    _model.MetroSelectedItem = fso;
                                    PouUpCommand.RaiseCanExecuteChanged();
                                    OnPropertyChanged("Title");
                                }
                            }
                        }
                    }));
            }
        }

        public FileContextMenu MetroContextMenu
        {
            get { return _MetroContextMenu; }
            set { SetProperty(ref _MetroContextMenu, value); }
        }
        /// <summary>
        /// The model's ReLoad is bound as a method group the first time the command is read.
        /// </summary>
        public DelegateCommand MetroRefreshCommand
        {
            get
            {
                return _MetroRefresh_command
                    ?? (_MetroRefresh_command = new DelegateCommand(_model.ReLoad));
            }
        }

        public string NgWord
        {
            get { return _model.FolderProperty == null ? "" : _model.FolderProperty.NgWord; }
            set
            {
                if (_model.FolderProperty != null && _model.FolderProperty.NgWord != value)
                {
                    _model.FolderProperty.NgWord = value;
                    _model.Analize();
                }
            }
        }

        /// <summary>
        /// Can execute while the model's CanPop is true. After popping, it re-raises its own
        /// can-execute, since the new level may be the top.
        /// </summary>
        public DelegateCommand PouUpCommand
        {
            get
            {
                return _PouUp_command
                    ?? (_PouUp_command = new DelegateCommand(() =>
                    {
                        LoadStart();
                        _model.PopUp();
                        PouUpCommand.RaiseCanExecuteChanged();
                        // Scroll-to-top is queued on the dispatcher so it runs after the pop's
                        // synchronous work. It goes through the property, so the request is
                        // created if needed.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => { ScroolToTopRequest.Raise(new Notification()); }));

                    }
                        , () => { return _model.CanPop(); }
                        ));
            }
        }
        /// <summary>
        /// Works only when SelectedItem is a FileItem. Media info is fetched first if the duration
        /// is still zero.
        /// </summary>
        public DelegateCommand ReDrawCommand
        {
            get
            {
                return _ReDraw_command
                    ?? (_ReDraw_command = new DelegateCommand(() =>
                    {
                        if (SelectedItem != null)
                        {
                            if (SelectedItem is FileItem)
                            {
                                if (SelectedItem.Duration == TimeSpan.Zero) (SelectedItem as FileItem).GetMediaInfo();
                                ThumbnailUpdateItem ti = new ThumbnailUpdateItem() { FileItem = SelectedItem as FileItem };
                                // Items of 100 seconds or less are dropped. Longer ones are queued
                                // with their duration cut by Random.Next(30), which is 0–29
                                // seconds. For example, 600 s becomes somewhere from 571 s to 600
                                // s.
                                if (ti.Duration.TotalSeconds > 100)
                                {
                                    ti.Duration = TimeSpan.FromSeconds(ti.Duration.TotalSeconds - (new Random().Next(30)));
                                    ThumbnailImages.Add(ti);
                                }
                            }
                        }
                    }));
            }
        }

        /// <summary>
        /// Can execute mirrors CanRename. After renaming, the CanRename property is re-raised for
        /// bindings.
        /// </summary>
        public DelegateCommand RenameCommand
        {
            get
            {
                return _Rename_command
                    ?? (_Rename_command = new DelegateCommand(() =>
                    {
                        _model.Rename();
                        OnPropertyChanged(() => CanRename);
                    }
                        , () => { return CanRename; }
                        ));
            }
        }

        public FileItem RenameViewSelectedItem
        {
            get { return _RenameViewSelectedItem; }
            set { SetProperty(ref _RenameViewSelectedItem, value); }
        }

        /// <summary>
        /// Does nothing when no row is selected in the rename view. Otherwise it builds the trimmed
        /// name and then re-analyzes so the folder status reflects it.
        /// </summary>
        public DelegateCommand RenameViewSubtitleTrimingCommand
        {
            get
            {
                return _RenameViewSubtitleTriming_command
                    ?? (_RenameViewSubtitleTriming_command = new DelegateCommand(() =>
                    {
                        if (RenameViewSelectedItem != null)
                        {
                            RenameViewSelectedItem.CreateTrimingName();
                            _model.Analize();
                        }
                    }));
            }
        }

        public string ResumeFile
        {
            get { return _ResumeFile; }
            set { SetProperty(ref _ResumeFile, value); }
        }

        public TimeSpan ResumePosition
        {
            get { return _ResumePosition; }
            set { SetProperty(ref _ResumePosition, value); }

        }

        /// <summary>
        /// Created lazily on first read. Code that uses the backing field directly depends on this
        /// read having happened.
        /// </summary>
        public InteractionRequest<Notification> ScroolToTopRequest
        {
            get { return scroolToTopRequest ?? (scroolToTopRequest = new InteractionRequest<Notification>()); }
        }

        public FileItemBase SelectedItem
        {
            get { return _SelectedItem; }
            set { SetProperty(ref _SelectedItem, value); }
        }

        /// <summary>
        /// Only FileItem rows are transferred. Other content and a null parameter are ignored.
        /// </summary>
        public DelegateCommand<ListBoxItem> TransferFileCommand
        {
            get
            {
                return _TransferFile_command
                    ?? (_TransferFile_command = new DelegateCommand<ListBoxItem>(x =>
                    {
                        if (x != null)
                        {
                            var fmi = x.Content as FileItem;
                            if (fmi != null)
                            {
                                TransferFile(fmi);
                            }
                        }
                    }));
            }
        }
        /// <summary>
        /// Sourced from Files with a TransferSorter order. It is refreshed whenever CanTransfer is
        /// read.
        /// </summary>
        public CollectionViewSource TransferViewSource { get; private set; }

        /// <summary>
        /// Nullable, but reads return false rather than null when no folder property is loaded. A
        /// change triggers Analize.
        /// </summary>
        public bool? 百話
        {
            get
            {
                if (_model.FolderProperty == null) return false;
                return _model.FolderProperty.百話;
            }
            set
            {
                if (_model.FolderProperty != null && _model.FolderProperty.百話 != value)
                {
                    _model.FolderProperty.百話 = value;
                    _model.Analize();
                }
            }
        }

        public void Analize()
        {
            _model.Analize();
        }

        /// <summary>
        /// Re-raises every folder-property-backed binding and reloads the resume and episode data.
        /// </summary>
        public void InformationUpdate()
        {
            OnFolderPropertyChanged();
        }

        /// <summary>
        /// Follows the shared load pattern: LoadStart, IsWaiting, then the model call, then the
        /// CanRename notification and the rename can-execute re-raise. This variant does not scroll
        /// to top.
        /// </summary>
        public void LoadAsCreationDate()
        {
            LoadStart();
            IsWaiting = true;
            _model.LoadAsCreationDate();
            OnPropertyChanged(() => CanRename);
            RenameCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The list is rebuilt from CommonSetting.ThrowWords split on single spaces, so runs of
        /// spaces give empty entries. For example, "a  b" yields "a", "" and "b".
        /// </summary>
        public void LoadCategolyList()
        {
            _categoryList = new List<string>();
            foreach (var item in CommonSetting.ThrowWords.Split(' '))
            {
                _categoryList.Add(item);
            }
        }

        /// <summary>
        /// Scrolls to top through the backing field, which therefore must already exist.
        /// </summary>
        public void LoadFavolites()
        {
            LoadStart();
            IsWaiting = true;
            scroolToTopRequest.Raise(new Notification());
            _model.LoadFavolites();
            OnPropertyChanged(() => CanRename);
            RenameCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// LoadStart always runs. The model only loads, and IsWaiting is only set, when fullname
        /// differs from the current folder, so a repeat call waits on no FolderLoaded. The result
        /// reports whether the model has a CurrentShell, which can be true even when nothing was
        /// reloaded.
        /// </summary>
        public bool LoadFromFolderStyle(string fullname, FOLDER_STYLE folderStyle)
        {
            LoadStart();
            if (_model.CurrentFolder != fullname)
            {
                IsWaiting = true;
                _model.LoadFromFolderStyle(fullname, folderStyle);
            }
            OnPropertyChanged(() => CanRename);
            RenameCommand.RaiseCanExecuteChanged();
            return _model.CurrentShell != null;
        }
        /// <summary>
        /// Does nothing when the folder is already current. Home style is chosen by substring
        /// match. With HomeFolder C:\Media, both C:\Media\Drama and C:\Media2\x contain it and load
        /// as Home. LoadFromFolderStyle repeats LoadStart and IsWaiting.
        /// </summary>
        public void LoadFromFullName(string fullname)
        {
            if (_model.CurrentFolder != fullname)
            {
                LoadStart();
                IsWaiting = true;
                if (!string.IsNullOrWhiteSpace(CommonSetting.HomeFolder) &&
                    fullname.IndexOf(CommonSetting.HomeFolder) >= 0)
                    LoadFromFolderStyle(fullname, FOLDER_STYLE.Home);
                else LoadFromFolderStyle(fullname, FOLDER_STYLE.Video);
            }
        }

        /// <summary>
        /// Same pattern as LoadFavolites, including the direct use of the scroll request field.
        /// </summary>
        public void LoadFromLastPlay()
        {
            LoadStart();
            IsWaiting = true;
            scroolToTopRequest.Raise(new Notification());
            _model.LoadFromLastPlay();
            OnPropertyChanged(() => CanRename);
            RenameCommand.RaiseCanExecuteChanged();
        }
        public void LoadFromLastTransfer()
        {
            LoadStart();
            IsWaiting = true;
            scroolToTopRequest.Raise(new Notification());
            _model.LoadFromLastTransfer();
            OnPropertyChanged(() => CanRename);
            RenameCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Neither this nor LoadVideoLib scrolls to top.
        /// </summary>
        public void LoadHome()
        {
            LoadStart();
            IsWaiting = true;
            _model.LoadHome();
            OnPropertyChanged(() => CanRename);
            RenameCommand.RaiseCanExecuteChanged();
        }

        public void LoadVideoLib()
        {
            LoadStart();
            IsWaiting = true;
            _model.LoadVideoLib();
            OnPropertyChanged(() => CanRename);
            RenameCommand.RaiseCanExecuteChanged();
        }


        /// <summary>
        /// Stays null until CategoryList is first read.
        /// </summary>
        private List<string> _categoryList;

        private DelegateCommand<object> _DoubleClick_command;

        private List<FolderProperty.SubtitleItem> _EpisodeList;
        private DelegateCommand _FlvConvert_command;
        private bool _FolderPropertyIsEnabled;
        private DelegateCommand _GoBack_command;
        private DelegateCommand _GotoNowplaying_command;
        private bool _IsWaiting;
        private DelegateCommand<ListBoxItem> _ItemClick_command;
        private FileContextMenu _MetroContextMenu;
        private DelegateCommand _MetroRefresh_command;
        private DelegateCommand _PouUp_command;
        private DelegateCommand _ReDraw_command;
        private DelegateCommand _Rename_command;
        private FileItem _RenameViewSelectedItem;
        private DelegateCommand _RenameViewSubtitleTriming_command;
        private string _ResumeFile;
        private TimeSpan _ResumePosition;
        private FileItemBase _SelectedItem;
        private DelegateCommand<ListBoxItem> _TransferFile_command;
        /// <summary>
        /// Created only through the ScroolToTopRequest getter.
        /// </summary>
        private InteractionRequest<Notification> scroolToTopRequest;
        /// <summary>
        /// Started in InitTransferViewSource. Within this class it is never stopped.
        /// </summary>
        private DispatcherTimer TransferCheckTimer;


        /// <summary>
        /// Re-evaluates rename and convert enablement after analysis. The CurrentFolder
        /// notification is queued on the dispatcher, so it arrives after the current dispatcher
        /// work finishes.
        /// </summary>
        private void _model_AnalizeComplete(object sender, EventArgs e)
        {
            OnPropertyChanged(() => CanRename);
            RenameCommand.RaiseCanExecuteChanged();
            FlvConvertCommand.RaiseCanExecuteChanged();

            Application.Current.Dispatcher.BeginInvoke(new Action(() => { OnPropertyChanged(() => CurrentFolder); }));
        }

        private void _model_FolderLoaded(object sender, EventArgs e)
        {
            IsWaiting = false;
        }

        /// <summary>
        /// Maps model property names onto this view model's bindings. A FolderProperty change fans
        /// out into the full folder refresh.
        /// </summary>
        private void _model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e != null)
            {
                switch (e.PropertyName)
                {
                    case "FolderProperty":
                        OnPropertyChanged(() => CurrentFolderProperty);
                        OnPropertyChanged(() => Title);
                        OnPropertyChanged(() => IsFavolite);
                        OnFolderPropertyChanged();
                        break;
                    case "Title":
                        OnPropertyChanged(() => Title);
                        break;
                    case "FolderInformation":
                        OnPropertyChanged(() => FolderInformation);
                        OnPropertyChanged(() => InformationBrush);
                        break;
                    default:
                        break;
                }
            }
            // Runs after every notification, including unmatched names and null arguments.
            _model.IsShuffle = true;
        }



        /// <summary>
        /// Folders and other non-FileItem entries are always rejected. Only renamable FileItems
        /// pass.
        /// </summary>
        private void CanWriteFiles_Filter(object sender, FilterEventArgs e)
        {
            var item = e.Item as FileItem;
            if (item != null && item.CanRename)
            {
                e.Accepted = true;
            }
            else
                e.Accepted = false;
        }

        private void InitCanWriteFiles()
        {
            CanWriteFiles = new CollectionViewSource();
            CanWriteFiles.Source = _model.Files;
            CanWriteFiles.Filter += CanWriteFiles_Filter;
        }

        /// <summary>
        /// The cast to ListCollectionView relies on Files being an IList source, for which WPF
        /// creates that view type.
        /// </summary>
        private void InitTransferViewSource()
        {
            TransferViewSource = new CollectionViewSource();
            TransferViewSource.Source = Files;
            ((ListCollectionView)TransferViewSource.View).CustomSort = new TransferSorter();
            TransferViewSource.Filter += TransferViewSource_Filter;
            TransferCheckTimer = new DispatcherTimer();
            TransferCheckTimer.Interval = TimeSpan.FromSeconds(2);
            // Each tick re-applies the CanWriteFiles filter so items whose CanRename changed
            // appear or disappear. Raising CanTransfer makes bindings read it, which re-runs
            // matching and refreshes TransferViewSource.
            TransferCheckTimer.Tick += (sender, e) =>
            {
                CanWriteFiles.View.Refresh();
                OnPropertyChanged(() => CanTransfer);
                OnPropertyChanged(() => CanRename);
            };
            TransferCheckTimer.Start();
        }
        private void MediaControlModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NowPlaying") GotoNowplayingCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// This is async void, so callers do not wait for it. The first four notifications go out
        /// immediately. After the 10 ms delay, the rest run in a continuation that reads
        /// FolderProperty again, so they see whatever is current at that time.
        /// </summary>
        private async void OnFolderPropertyChanged()
        {
            FolderPropertyIsEnabled = (_model.FolderProperty != null);

            OnPropertyChanged("NgWord");
            OnPropertyChanged("Exclusion");
            OnPropertyChanged("FolderTitle");
            OnPropertyChanged("Category");
            await Task.Delay(10);
            OnPropertyChanged("百話");

            OnPropertyChanged("CurrentFolderProperty");
            OnPropertyChanged(() => IsTransferDisabled);

            if (_model.FolderProperty != null)
            {
                var fileName = _model.FolderProperty.ResumeFile;
                // Keeps only the last path segment. For example, C:\a\b.mp4 becomes b.mp4.
                if (fileName.Contains('\\'))
                {
                    fileName = fileName.Substring(fileName.LastIndexOf('\\') + 1);
                }
                ResumeFile = fileName;
                ResumePosition = _model.FolderProperty.ResumeSpan;
                EpisodeList = _model.FolderProperty.GetSubtitles();
                if (EpisodeList != null)
                {
                    // An episode is marked IsUsing when any FileItem in the current list has a
                    // Number equal to that episode's No.
                    EpisodeList.ForEach(x =>
                    {
                        x.IsUsing = _model.GetFiles().OfType<FileItem>().Any(y => y.Number == x.No);
                    });
                }
            }
            else
            {
                ResumeFile = "";
                ResumePosition = TimeSpan.Zero;
                EpisodeList = null;
            }


        }

        /// <summary>
        /// Choosing the destination: 複数マッチ asks the user through a dialog, and closing it with no
        /// selection aborts. 単独マッチ takes the first match. Any other mode returns without moving
        /// anything.
        /// </summary>
        private async void TransferFile(FileItem item)
        {
            var files = new List<string>();
            var destination = "";
            if (item.GroupMode == GROUPING_FILE_MODE.複数マッチ)
            {
                var dialog = new TransferConflictWindow();
                // Each MatchList entry is cast to GroupingItem as it is added.
                foreach (GroupingItem group in item.MatchList)
                {
                    dialog.Items.Add(group);
                }
                dialog.ShowDialog();
                if (dialog.SelectedItem != null)
                    destination = dialog.SelectedItem.FullName;
                else return;
            }
            else if (item.GroupMode == GROUPING_FILE_MODE.単独マッチ)
            {
                destination = item.MatchList[0].FullName;
            }
            else return;
            // When 道連れ転送 is on, every FileItem whose matches include the chosen destination moves
            // with it, except those in サイズ変化 mode. That exclusion applies to the clicked item too.
            if (CommonSetting.道連れ転送)
            {
                files = _model.GetFiles().OfType<FileItem>()
                    .Where(x => x.Mode != MODE.サイズ変化)
                    .Where(x => x.MatchList.Any(y => y.FullName == destination))
                    .Select(x => x.FullName).ToList();
            }
            else
            {
                files.Add(item.FullName);
            }

            // Playback of the affected files is stopped before the move. The move itself runs on
            // the thread pool so the UI stays responsive.
            await MagatheriumTwo.Models.MainModel.Instance.MediaControlModel.StopIfPlaying(files.ToArray());
            await Task.Run(() =>
            {
                FileOperation.Move(files, destination);
            });
            // Stamps the destination's folder property with the transfer time. This is skipped if
            // none is found.
            var folder = await FolderPropertyManager.Get(destination);
            if (folder != null)
            {
                folder.LastTransferTime = DateTime.Now;
            }
            // CanTransfer is re-raised so its read re-runs matching against the list as it stands
            // after the move.
            await Application.Current.Dispatcher.BeginInvoke(new System.Action(() => { OnPropertyChanged(() => CanTransfer); }));

        }

        /// <summary>
        /// Same acceptance test as the CanTransfer getter: a non-empty SendTo and a Mode other than
        /// サイズ変化.
        /// </summary>
        private void TransferViewSource_Filter(object sender, FilterEventArgs e)
        {
            var item = e.Item as TransferItem;
            if (item != null && item.SendTo.Length > 0 && item.Mode != MODE.サイズ変化)
            {
                e.Accepted = true;
            }
            else
                e.Accepted = false;
        }
    }
}

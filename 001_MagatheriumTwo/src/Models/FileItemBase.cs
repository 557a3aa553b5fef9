/*
 * Abstract bindable base for file and folder entries shown in WPF lists, where each setter raises
 * change notifications and some setters also notify derived values such as DisplayResolution,
 * FontColor and CanRename. Update fills the item from a ShellObject, and setting Folder starts an
 * asynchronous lookup of folder settings into _fp, which CompareTo later reads to choose size,
 * date, number or name ordering. Icon and Thumnbnail decode stored byte arrays or ask the shell on
 * the UI dispatcher, then cache the bitmap they get. Status moves from LOADED or CREATED to
 * COMPLETE or WRITE_READY through CheckTimeStamp and Icon.
 */
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MagatheriumTwo.Models
{
    abstract partial class FileItemBase : BindableBase, IComparable<FileItemBase>
    {
        /// <summary>
        /// Folder settings for the containing folder, assigned by SetFolderProperty after its await
        /// completes; while null, CompareTo skips the group and number rules and orders files by
        /// converted name only.
        /// </summary>
        protected FolderProperty _fp = null;

        /// <summary>
        /// Leaves Shell, paths and dates unset and marks the item LOADED, unlike the shell
        /// constructor, whose Update marks it CREATED.
        /// </summary>
        public FileItemBase()
        {
            Status = FILESTATUS.LOADED;
        }

        /// <summary>
        /// Update is virtual, so a derived override runs here before the derived class's own
        /// constructor body has executed.
        /// </summary>
        public FileItemBase(ShellObject so)
        {
            Update(so);
        }

        public abstract bool CanRename { get; }

        /// <summary>
        /// アスペクト比
        /// </summary>
        public string AspectRate
        {
            get { return _AspectRate; }
            set { SetProperty(ref _AspectRate, value); }
        }
        private string _AspectRate = "";
        public uint? Bitrate
        {
            get { return _Bitrate; }
            set { SetProperty(ref _Bitrate, value); }
        }
        private uint? _Bitrate = null;
        public DateTime CreationTime
        {
            get { return _CreationTime; }
            set { SetProperty(ref _CreationTime, value); }
        }
        private DateTime _CreationTime;

        public string Description { get => _Description; set => SetProperty(ref _Description, value); }

        public string DisplayHeight
        {
            get { return _DisplayHeight; }
            set
            {
                // SetProperty returns true only when the value really changed, so
                // DisplayResolution is re-notified only on an actual change.
                if (SetProperty(ref _DisplayHeight, value))
                    OnPropertyChanged(() => DisplayResolution);
            }
        }

        public virtual string DisplayName => Filename;

        public virtual string DisplayResolution => "";

        public string DisplayWidth
        {
            get { return _DisplayWidth; }
            set
            {
                if (SetProperty(ref _DisplayWidth, value))
                    OnPropertyChanged(() => DisplayResolution);
            }
        }

        public TimeSpan Duration
        {
            get { return _Duration; }
            set { SetProperty(ref _Duration, value); }
        }
        private TimeSpan _Duration = TimeSpan.Zero;

        public virtual string EpisodeNumberString => "";

        public string Extension
        {
            get { return _Extension; }
            set { SetProperty(ref _Extension, value); }
        }
        private string _Extension = "";
        /// <summary>
        /// Thresholds are tested from newest to oldest and the first hit wins; for example, an item
        /// created five days ago fails the 1, 2 and 3 day tests and passes AddDays(7), giving
        /// THIS_WEEK. The value is computed against DateTime.Now on every read, so no change
        /// notification fires as time passes.
        /// </summary>
        public FILE_DATE_GROUP FileDateGroup
        {
            get
            {
                if (this is FolderItem)
                    return FILE_DATE_GROUP.FOLDER;

                if (CreationTime.AddDays(1) > DateTime.Now)
                    return FILE_DATE_GROUP.TODAY;
                if (CreationTime.AddDays(2) > DateTime.Now)
                    return FILE_DATE_GROUP.YESTADAY;
                if (CreationTime.AddDays(3) > DateTime.Now)
                    return FILE_DATE_GROUP.THREE_DAYS;
                if (CreationTime.AddDays(7) > DateTime.Now)
                    return FILE_DATE_GROUP.THIS_WEEK;

                if (CreationTime.AddDays(14) > DateTime.Now)
                    return FILE_DATE_GROUP.LAST_WEEEK;
                if (CreationTime.AddMonths(1) > DateTime.Now)
                    return FILE_DATE_GROUP.THIS_MONTH;
                if (CreationTime.AddMonths(2) > DateTime.Now)
                    return FILE_DATE_GROUP.TWO_MONTHS;

                if (CreationTime.AddYears(1) > DateTime.Now)
                    return FILE_DATE_GROUP.THIS_YEAR;

                return FILE_DATE_GROUP.OLD;
            }
        }
        public string Filename
        {
            get { return _Filename; }
            set
            {
                SetProperty(ref _Filename, value);
            }
        }
        private string _Filename;

        public string FilenameWithoutExtension
        {
            // Cuts the last Extension.Length characters without checking they match, e.g. "a.mp4"
            // with ".mp4" gives "a"; a name no longer than the extension is returned whole, and
            // Filename and Extension must not be null.
            get { return Filename.Length > Extension.Length ? Filename.Substring(0, Filename.Length - Extension.Length) : Filename; }
        }

        /// <summary>
        /// The base class has no size, so non-folder items that do not override this fall into the
        /// M0 group.
        /// </summary>
        public virtual ulong? FileSize { get => null; set { } }
        /// <summary>
        /// Bounds are tested in ascending order and the first one the size is below wins; for
        /// example 100 MiB is 104,857,600 bytes, which is not below 95 MiB but is below 110 MiB,
        /// giving M100. CompareTo subtracts these enum values, so their declared order decides the
        /// sort order.
        /// </summary>
        public FILE_SIZE_GROUP FileSizeGroup
        {
            get
            {
                if (this is FolderItem)
                    return FILE_SIZE_GROUP.FOLDER;
                if (FileSize == null)
                    return FILE_SIZE_GROUP.M0;
                if (FileSize < 35 * 1024 * 1024)
                    return FILE_SIZE_GROUP.SMALL;
                if (FileSize < 45L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M40;
                if (FileSize < 55L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M50;
                if (FileSize < 65L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M60;
                if (FileSize < 75L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M70;
                if (FileSize < 85L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M80;
                if (FileSize < 95L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M90;
                if (FileSize < 110L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M100;
                if (FileSize < 130L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M120;
                if (FileSize < 150L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M140;
                if (FileSize < 170L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M160;
                if (FileSize < 190L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M180;
                if (FileSize < 210L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M200;
                if (FileSize < 230L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M220;
                if (FileSize < 250L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M240;
                if (FileSize < 270L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M260;
                if (FileSize < 290L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M280;
                if (FileSize < 225L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M200;
                if (FileSize < 350L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M300;
                if (FileSize < 450L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M400;
                if (FileSize < 550L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M500;
                if (FileSize < 650L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M600;
                if (FileSize < 800L * 1024 * 1024)
                    return FILE_SIZE_GROUP.M700;
                return FILE_SIZE_GROUP.LARGE;
            }
        }

        /// <summary>
        /// フォルダ名
        /// </summary>
        public string Folder
        {
            get { return _Folder; }
            set
            {
                // Folder settings are reloaded only when the path changes to something non-blank;
                // the call is not awaited, so _fp still holds the old value when this setter
                // returns.
                if (SetProperty(ref _Folder, value) && !string.IsNullOrWhiteSpace(value))
                {
                    SetFolderProperty(value);
                }
            }
        }
        private string _Folder;
        /// <summary>
        /// Mode takes priority; in the default case an item created more than seven days ago is
        /// black and a newer one blue, e.g. created three days ago gives blue. The result is
        /// rebuilt on every read, which is why Mode and ThemeChangeRecieved only raise a
        /// notification for it.
        /// </summary>
        public virtual System.Windows.Media.Brush FontColor
        {
            get
            {
                switch (this.Mode)
                {
                    case MODE.重複:
                        return MyTools.Brush(Colors.Red);
                    case MODE.サイズ変化:
                        return MyTools.Brush(Colors.Orange);
                    default:
                        if (CreationTime.AddDays(7) < DateTime.Now)
                            return MyTools.Brush(Colors.Black);
                        else
                            return MyTools.Brush(Colors.Blue);
                }
            }
        }

        public string FullName
        {
            get { return _FullName; }
            set { SetProperty(ref _FullName, value); }
        }
        private string _FullName;

        public virtual System.Windows.Media.Brush GroupFontColor => MyTools.Brush(Colors.Black);

        /// <summary>
        /// アイコンイメージ
        /// </summary>
        public virtual BitmapSource Icon
        {
            // Built at most once and cached in _Icon: stored icon bytes are preferred, otherwise
            // the shell's small icon-only image is used; reading Shell here creates it from
            // FullName when it is unset.
            get
            {
                if (_Icon == null && IconArray != null)
                {
                    // Invoke blocks the caller until the decode finishes on the UI thread; Freeze
                    // makes the bitmap usable from other threads.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        using (var streamIcon = new MemoryStream(IconArray))
                        {
                            var decoder = BitmapDecoder.Create(streamIcon, BitmapCreateOptions.None, BitmapCacheOption.Default);
                            var bitmap = new WriteableBitmap(decoder.Frames[0]);
                            bitmap.Freeze();
                            _Icon = bitmap;
                        }
                    });
                }
                else if (_Icon == null && Shell != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Shell.Thumbnail.FormatOption = ShellThumbnailFormatOption.IconOnly;
                        _Icon = Shell.Thumbnail.SmallBitmapSource;
                        // Obtaining a shell icon moves a COMPLETE item, or any item whose Kind is
                        // FOLDER, to WRITE_READY.
                        if (Status == FILESTATUS.COMPLETE || Kind == KIND.FOLDER)
                            Status = FILESTATUS.WRITE_READY;
                    });
                }

                return _Icon;
            }
        }
        /// <summary>
        /// Setting the bytes raises no notification and does not clear an already cached _Icon.
        /// </summary>
        public byte[] IconArray
        {
            get
            {
                return _IconArray;
            }
            set
            {
                if (_IconArray != value)
                {
                    _IconArray = value;
                }
            }
        }
        public bool IsRename
        {
            get { return _IsRename; }
            set { SetProperty(ref _IsRename, value); }
        }
        /// <summary>
        /// Starts true, so new items count as renamable until told otherwise.
        /// </summary>
        private bool _IsRename = true;

        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }

            set
            {
                SetProperty(ref _IsSelected, value);
            }
        }
        public bool IsSelectedInPlaylist { get => _IsSelectedInPlaylist; set => SetProperty(ref _IsSelectedInPlaylist, value); }
        public bool Is分割 { get => _Is分割; set => SetProperty(ref _Is分割, value); }
        public virtual KIND Kind => KIND.FOLDER;

        public DateTime LastWriteTime
        {
            get { return _LastWriteTime; }
            set { SetProperty(ref _LastWriteTime, value); }
        }
        private DateTime _LastWriteTime;
        /// <summary>
        /// The base class reports media info as already checked and ignores writes.
        /// </summary>
        public virtual bool MediainfoChecked { get => true; set { } }
        public MODE Mode
        {
            get { return _Mode; }
            set
            {
                // CanRename and FontColor are re-notified only when Mode really changes.
                if (SetProperty(ref _Mode, value))
                {
                    OnPropertyChanged(() => CanRename);
                    OnPropertyChanged(() => FontColor);
                }
            }
        }

        /// <summary>
        /// 拡張子
        /// </summary>
        public string NewExtension
        {
            get { return _NewExtension; }
            set { SetProperty(ref _NewExtension, value); }
        }

        public virtual string NewName { get => ""; set { } }

        /// <summary>
        /// master番号の代用
        /// </summary>
        public double Number
        {
            get { return _Number; }
            set { SetProperty(ref _Number, value); }
        }
        /// <summary>
        /// -1 is the default; CompareTo compares this value before Part and the name unless the
        /// folder settings set Exclusion.
        /// </summary>
        private double _Number = -1;

        public virtual string NumberString { get => ""; set { } }

        public virtual double? Part { get => null; set { } }
        /// <summary>
        /// second番号の代用
        /// </summary>
        public double SecondNumber
        {
            get { return _SecondNumber; }
            set { SetProperty(ref _SecondNumber, value); }
        }
        private double _SecondNumber = -1;
        /// <summary>
        /// ファイルの情報
        /// </summary>
        public ShellObject Shell
        {
            get
            {
                // Created lazily from FullName on first read; this lazy creation raises no change
                // notification, unlike the setter.
                if(_Shell == null)
                    _Shell = ShellObject.FromParsingName(FullName);

                return _Shell;
            }
            set
            {
                SetProperty(ref _Shell, value);
            }
        }
        /// <summary>
        /// Plain property with no notification; set to LOADED by the parameterless constructor,
        /// CREATED by Update, and COMPLETE or WRITE_READY by CheckTimeStamp and Icon.
        /// </summary>
        public FILESTATUS Status { get; set; }
        public string Subtitle
        {
            get { return _Subtitle; }
            set { SetProperty(ref _Subtitle, value); }
        }
        private string _Subtitle = "";
        /// <summary>
        /// サムネイルイメージ
        /// </summary>
        public byte[] ThumbnailArray
        {
            get
            {
                return _ThumbnailArray;
            }
            set
            {
                if (_ThumbnailArray != value)
                {
                    _ThumbnailArray = value;
                }
            }
        }
        /// <summary>
        /// Cached after the first successful load; it tries the stored bytes first, then the
        /// shell's large thumbnail, and a null result is retried on the next read.
        /// </summary>
        public BitmapSource Thumnbnail
        {
            get
            {
                if (_Thumnbnail == null)
                {
                    if (ThumbnailArray != null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The static lock serialises decoding across all items.
                            lock (lcThumb)
                            {
                                using (var streamThumb = new MemoryStream(ThumbnailArray))
                                {
                                    var decoder = BitmapDecoder.Create(streamThumb, BitmapCreateOptions.None, BitmapCacheOption.Default);
                                    var bitmap = new WriteableBitmap(decoder.Frames[0]);
                                    bitmap.Freeze();
                                    // A decoded image 100 pixels wide or less is rejected and its
                                    // bytes dropped, e.g. a 96-pixel image falls through to the
                                    // shell path below.
                                    if (bitmap.Width > 100)
                                        _Thumnbnail = bitmap;
                                    else
                                        _ThumbnailArray = null;
                                }
                            }
                        });
                    }

                    // Re-checked because the decode above may have just cleared the array.
                    if (ThumbnailArray == null)
                    {
                        // Only FileItem instances are queued in ThumbnailImages; the shell
                        // thumbnail is still fetched right away in the same call.
                        if (this is FileItem)
                            ThumbnailImages.Add(new ThumbnailUpdateItem() { FileItem = this as FileItem });

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Any shell failure is swallowed, leaving _Thumnbnail null.
                            try
                            {
                                if (Shell == null)
                                    Shell = ShellObject.FromParsingName(FullName) as ShellContainer;
                                Shell.Thumbnail.FormatOption = ShellThumbnailFormatOption.Default;
                                Shell.Thumbnail.RetrievalOption = ShellThumbnailRetrievalOption.Default;
                                _Thumnbnail = Shell.Thumbnail.LargeBitmapSource;
                            }
                            catch
                            {
                            }
                        });
                    }
                }
                return _Thumnbnail;
            }
        }

        /// <summary>
        /// One lock object shared by every item.
        /// </summary>
        private static object lcThumb = new object();

        private bool IsFolder => this is FolderItem;

        /// <summary>
        /// Returns false only when the shell object is for a different path; folders are marked
        /// COMPLETE without checking dates. Otherwise the shell object is adopted, and a modified
        /// time more than one second after LastWriteTime reloads the item through Update and marks
        /// it WRITE_READY; for example, recorded 10:00:00 and shell 10:00:00.8 gives 09:59:59.8
        /// after the offset, which is not later, so the item becomes COMPLETE.
        /// </summary>
        public bool CheckTimeStamp(ShellObject so)
        {
            if (FullName != so.ParsingName)
                return false;
            if(this is FolderItem)
            {
                Status = FILESTATUS.COMPLETE;
                return true;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                Shell = so;
                if (so.Properties.System.DateModified.Value != null)
                    if (LastWriteTime < (so.Properties.System.DateModified.Value.Value.AddSeconds(-1)))
                    {
                        this.Update(so);
                        // Update sets CREATED, so this overwrite must come after it.
                        Status = FILESTATUS.WRITE_READY;
                        return;
                    }
                Status = FILESTATUS.COMPLETE;
            });
            return true;
        }

        /// <summary>
        /// Folders sort before files, and pairs of folders compare by converted name, using
        /// FullName when it is exactly three characters long. For two files with folder settings
        /// loaded, Size mode orders by size group, Date mode by date group, and unless Exclusion is
        /// set Number and then Part decide; anything left compares by converted Filename.
        /// </summary>
        public int CompareTo(FileItemBase source)
        {
            if (source.IsFolder && IsFolder)
            {//フォルダ同士
                if (FullName.Length == 3)
                    return Conv前後(FullName).CompareTo(Conv前後(source.FullName));

                return Conv前後(Filename).CompareTo(Conv前後(source.Filename));
            }
            else if (source.IsFolder)
            {//相手だけフォルダ
                return 1;
            }
            else if (this.IsFolder)
            {//自分だけフォルダ
                return -1;
            }

            if (_fp != null)
            {
                if (_fp.GroupMode == FOLDER_GROUP_MODE.Size && FileSizeGroup != source.FileSizeGroup)
                    return (int)source.FileSizeGroup - (int)FileSizeGroup;

                if (_fp.GroupMode == FOLDER_GROUP_MODE.Date && FileDateGroup != source.FileDateGroup)
                    return (int)FileDateGroup - (int)source.FileDateGroup;

                if (!_fp.Exclusion)
                {
                    if (this.Number != source.Number)
                        return (this.Number).CompareTo((source.Number));
                    // When only one side has a Part, this test is skipped and the name comparison
                    // decides.
                    if (Part != source.Part)
                        if (Part != null && source.Part != null)
                            return (Part.Value).CompareTo(source.Part.Value);
                }
            }

            // string.CompareTo uses the current culture's comparison rules.
            return Conv前後(Filename).CompareTo(Conv前後(source.Filename));
        }

        /// <summary>
        /// Replaces the cached thumbnail with one loaded from the given path and notifies; any
        /// failure, including a relative path that Uri rejects, is ignored and the previous
        /// thumbnail is kept.
        /// </summary>
        public void LoadThumbnail(string filename)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {

                    _Thumnbnail = new BitmapImage(new Uri(filename));
                    OnPropertyChanged(() => Thumnbnail);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Clearing both the bitmap and the bytes makes the next Thumnbnail read go to the shell
        /// and queue the item again.
        /// </summary>
        public void ReloadThumbnail()
        {
            _Thumnbnail = null;
            _ThumbnailArray = null;
            OnPropertyChanged(() => Thumnbnail);
        }

        public void ResetMode()
        {
            // Mode サイズ変化, which 使用中Check sets, is kept; every other mode returns to 通常.
            if (Mode != MODE.サイズ変化)
                Mode = MODE.通常;
            Is分割 = false;
            // UpdateNumber is empty in the base class, so only derived classes recompute numbers
            // here.
            UpdateNumber();
        }

        public void ThemeChangeRecieved()
        {
            OnPropertyChanged(() => FontColor);
        }

        /// <summary>
        /// Shell must be assigned before the extension is read from its properties, and assigning
        /// Folder starts the asynchronous folder-settings lookup. Dates and the type description
        /// are read on the UI dispatcher; a missing date becomes DateTime.MinValue, which puts the
        /// item in the OLD date group and colours it black.
        /// </summary>
        public virtual void Update(ShellObject so)
        {
            Status = FILESTATUS.CREATED;

            Shell = so;
            FullName = so.ParsingName;
            Folder = so.Parent.ParsingName;
            Filename = MyTools.GetFileName(so);
            // NewExtension is reset to the real extension, dropping any pending extension change.
            NewExtension = Extension = Shell.Properties.System.FileExtension.Value;
            IconArray = null;

            // The notification is raised, but a cached _Icon is not cleared here.
            OnPropertyChanged(() => Icon);
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (so.Properties.System.DateCreated.Value != null)
                    CreationTime = so.Properties.System.DateCreated.Value.Value;
                else
                    CreationTime = DateTime.MinValue;

                if (so.Properties.System.DateModified.Value != null)
                    LastWriteTime = so.Properties.System.DateModified.Value.Value;
                else
                    LastWriteTime = DateTime.MinValue;

                Description = so.Properties.System.ItemTypeText.Value ?? "";
            });
        }
        public virtual void UpdateNumber()
        {
        }
        /// <summary>
        /// Opens the file with FileShare.None: success means no other process holds it and returns
        /// false. An IOException while the file still exists marks the item サイズ変化, optionally shows
        /// a message and returns true; if the file is gone, or another exception type is thrown,
        /// the exception propagates.
        /// </summary>
        public bool 使用中Check(bool message)
        {
            try
            {
                System.IO.File.Open(FullName, FileMode.Open, FileAccess.Read, FileShare.None).Close();
                return false;
            }
            catch (IOException) when (System.IO.File.Exists(FullName))
            {
                Mode = MODE.サイズ変化;
                if (message)
                    MyTools.ShowMessageAsyncAtMainWindow("error", "[" + Filename + "]は使用中です", MessageDialogStyle.Affirmative);
                return true;
            }
        }
        /// <summary>
        /// Maps these five characters to 01 through 05 so names sort in that sequence, e.g. "X下"
        /// and "X上" become "X04" and "X02", putting 上 first.
        /// </summary>
        private string Conv前後(string s)
        {
            return s.Replace("前", "01").Replace("上", "02").Replace("中", "03").Replace("下", "04").Replace("後", "05");
        }
        /// <summary>
        /// async void, so callers cannot await it and _fp is assigned whenever the lookup
        /// completes.
        /// </summary>
        private async void SetFolderProperty(string folder)
        {
            _fp = await FolderPropertyManager.Get(folder);
        }
        private string _Description;
        private string _DisplayHeight = "";
        private string _DisplayWidth = "";
        private BitmapSource _Icon;
        private byte[] _IconArray;
        private bool _IsSelected = false;
        private bool _IsSelectedInPlaylist;
        private bool _Is分割 = false;
        private MODE _Mode;
        private string _NewExtension = "";

        private ShellObject _Shell = null;
        private byte[] _ThumbnailArray = null;
        private BitmapSource _Thumnbnail = null;
    }
}

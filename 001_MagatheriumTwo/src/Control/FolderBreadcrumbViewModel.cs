/*
 * Holds the breadcrumb's root nodes and the state the control binds to: the current path, its
 * style, the selected node and its icon. It adds a Home root when CommonSetting.HomeFolder exists,
 * then adds the Videos library root. Selecting a node sets SelectedItem, which normally copies the
 * node's style and path into FolderStyle and CurrentFolder. GoTo sets ItemSearching around its
 * search, so selections made while locating a node skip that copy and raise no CurrentFolder
 * change.
 */
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MagatheriumTwo.Constant;
using MagatheriumTwo.Models;
namespace MagatheriumTwo.Control
{
    public class FolderBreadcrumbViewModel : BindableBase
    {
        /// <summary>
        /// Root order is Home first when its folder exists, then the Videos library; GoTo picks the
        /// first root whose style matches.
        /// </summary>
        public FolderBreadcrumbViewModel()
        {
            this.Items = new ObservableCollection<FolderBreadcrumbItem>();

            FolderBreadcrumbItem item;
            if (System.IO.Directory.Exists(CommonSetting.HomeFolder))
            {
                // The Home root's display name is replaced with "Home" instead of the shell's file
                // name.
                this.Items.Add(item = new FolderBreadcrumbItem(ShellObject.FromParsingName(CommonSetting.HomeFolder), FOLDER_STYLE.Home, this, null));
                item.Name = "Home";
            }
            this.Items.Add(new FolderBreadcrumbItem(KnownFolders.VideosLibrary as ShellObject, FOLDER_STYLE.Video, this, null));

        }
        private string _CurrentFolder;

        public string CurrentFolder
        {
            get
            {
                return _CurrentFolder;
            }
            set
            {
                SetProperty(ref _CurrentFolder, value);
            }
        }

        /// <summary>
        /// Built lazily from the thumbnail of explorer.exe under the Windows folder; it stays null
        /// when that file is missing, so every later read tries again.
        /// </summary>
        private Image _explorer_icon;

        public Image ExplorerIcon
        {
            get
            {
                if (_explorer_icon == null)
                {
                    string name = Path.Combine(Environment.GetEnvironmentVariable("windir"), "explorer.exe");
                    if (File.Exists(name))
                    {

                        var exe = ShellFile.FromFilePath(name);
                        if (exe != null)
                        {
                            _explorer_icon = new Image()
                            {
                                Height = 16,
                                Width = 16,
                                Source = exe.Thumbnail.SmallBitmapSource
                            };
                        }
                    }
                }
                return _explorer_icon;
            }
        }

        private FOLDER_STYLE _FolderStyle = FOLDER_STYLE.Video;

        public FOLDER_STYLE FolderStyle
        {
            get
            {
                return _FolderStyle;
            }
            set
            {
                SetProperty(ref _FolderStyle, value);
            }
        }
        private BitmapSource _imageSource;

        public BitmapSource ImageSource
        {
            get
            {
                return _imageSource;
            }
            set
            {
                if (_imageSource != value)
                {
                    _imageSource = value;
                    OnPropertyChanged("ImageSource");
                }
            }
        }
        private bool _IsSelected;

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

        public ObservableCollection<FolderBreadcrumbItem> Items { get; set; }
        /// <summary>
        /// Assigned by the control; FolderBreadcrumbItem.Find calls it without a null check, so it
        /// must be set before any search.
        /// </summary>
        public Action<FolderBreadcrumbItem> ItemSelect;
        private FolderBreadcrumbItem _selectedItem;

        public FolderBreadcrumbItem SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    OnPropertyChanged("SelectedItem");
                    // Skipped for null and during GoTo, so only user-driven selection updates
                    // FolderStyle and CurrentFolder and notifies the control.
                    if (value != null && !this.ItemSearching)
                    {
                        this.FolderStyle = value.FolderStyle;
                        this.CurrentFolder = value.FullName;
                    }
                }
            }
        }

        private bool ItemSearching;
        /// <summary>
        /// Writes the backing fields directly, so no PropertyChanged is raised for CurrentFolder or
        /// FolderStyle. A root with the node's style must exist, otherwise First throws
        /// InvalidOperationException, for example when a Home node is requested and no Home root
        /// was added.
        /// </summary>
        public void GoTo(FolderNode node)
        {
            this.ItemSearching = true;
            this._CurrentFolder = node.Shell.ParsingName;
            this._FolderStyle = node.FolderStyle;
            var item = this.Items.Where(x => x.FolderStyle == node.FolderStyle).First().Find(node.Shell.ParsingName);
            if (item != null)
            {
                // Find has already marked a matched node selected, so this set usually finds no
                // change.
                item.IsSelected = true;
            }
            this.ItemSearching = false;
        }
    }
}

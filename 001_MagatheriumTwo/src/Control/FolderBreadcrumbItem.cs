/*
 * Represents one node of the breadcrumb's folder tree: it wraps a ShellObject and lists its
 * subfolders as child nodes only when needed. CreateChildren builds the child list once and keeps
 * it until its flag is cleared; it runs when a node becomes selected or when Find passes through
 * it. Find walks down from a root toward a parsing name, calling the view model's ItemSelect for
 * each node it enters and marking the target selected. Selection then pushes the node's icon and
 * the node itself into the shared view model. ViewSource shows Items sorted by Name.
 */
using MagatheriumTwo.Constant;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MagatheriumTwo.Models;
namespace MagatheriumTwo.Control
{
    public class FolderBreadcrumbItem : BindableBase
    {
        /// <summary>
        /// Leaves Items and ViewSource null, so CreateChildren and Find cannot be used on an
        /// instance built this way.
        /// </summary>
        public FolderBreadcrumbItem()
        {

        }

        /// <summary>
        /// Pass null as parent for a root node; children pass their creating node, which is what
        /// the breadcrumb trail uses.
        /// </summary>
        public FolderBreadcrumbItem(ShellObject sh, FOLDER_STYLE folder_style, FolderBreadcrumbViewModel viewModel, FolderBreadcrumbItem parent = null)
        {
            this.Shell = sh;
            this.FolderStyle = folder_style;

            this.Name = MyTools.GetFileName(sh);

            _viewModel = viewModel;
            this.Parent = parent;
            Items = new ObservableCollection<FolderBreadcrumbItem>();
            // The sorted view orders items by Name for display, while Items itself keeps the order
            // in which folders were enumerated.
            ViewSource = new CollectionViewSource();
            ViewSource.Source = Items;
            ViewSource.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
        }
        private FOLDER_STYLE _FolderStyle;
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

        /// <summary>
        /// An empty string when there is no shell object, otherwise the shell parsing name that
        /// Find compares against.
        /// </summary>
        public string FullName
        {
            get
            {
                if (this.Shell == null)
                {
                    return "";
                }
                return this.Shell.ParsingName;
            }
        }

        /// <summary>
        /// Guards CreateChildren; Find clears it to force a fresh listing of the folder.
        /// </summary>
        protected bool _children_created;
        private Image _Image;

        /// <summary>
        /// The icon is created on first read at 16x16 and then cached for the node's lifetime.
        /// </summary>
        public Image Image
        {
            get
            {
                if (_Image == null && FullName != null)
                {
                    _Image = new Image();
                    _Image.Source = FolderIcons.GetIcon(FullName);
                    _Image.Height = 16;
                    _Image.Width = 16;
                }
                return _Image;
            }
        }
        private bool _IsSelected;

        /// <summary>
        /// Only a change to true has effects: the view model gets this node's icon, the children
        /// are listed, and then the node becomes the view model's SelectedItem. Deselecting only
        /// raises the notification.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }
            set
            {
                if (SetProperty(ref _IsSelected, value))
                {
                    if (value)
                    {
                        // Yields null when the icon's source is an ImageSource that is not a
                        // BitmapSource.
                        _viewModel.ImageSource = Image.Source as System.Windows.Media.Imaging.BitmapSource;
                        CreateChildren();
                        _viewModel.SelectedItem = this;
                    }
                }
            }
        }
        public ObservableCollection<FolderBreadcrumbItem> Items { get; set; }
        private string _Name;
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                SetProperty(ref _Name, value);
            }
        }
        private FolderBreadcrumbItem _Parent;

        public FolderBreadcrumbItem Parent
        {
            get
            {
                return _Parent;
            }
            set
            {
                SetProperty(ref _Parent, value);
            }
        }
        protected FolderBreadcrumbViewModel _viewModel;

        private ShellObject _Shell;

        public ShellObject Shell
        {
            get
            {
                return _Shell;
            }
            set
            {
                SetProperty(ref _Shell, value);
            }
        }

        public CollectionViewSource ViewSource { get; set; }

        /// <summary>
        /// Example: this node is C:\Videos and fullName is C:\Videos\A\B; the names differ but
        /// fullName starts with this node's name, so the node is reported to ItemSelect, its
        /// children are listed and each child is searched in turn. Nodes whose name starts with ':'
        /// skip the prefix test, since shell virtual folder names do not prefix the file system
        /// paths of their children.
        /// </summary>
        public FolderBreadcrumbItem Find(string fullName)
        {
            if (fullName == this.FullName)
            {
                _viewModel.ItemSelect(this);
                this.IsSelected = true;
                return this;
            }
            if (this.FullName.Length > 0)
            {
                if (this.FullName[0] != ':')
                {
                    if (fullName.IndexOf(this.FullName) != 0)
                    {
                        return null;
                    }
                }
            }
            _viewModel.ItemSelect(this);
            CreateChildren();

            foreach (FolderBreadcrumbItem item in Items)
            {

                FolderBreadcrumbItem ret = item.Find(fullName);
                if (ret != null)
                {
                    return ret;
                }
            }
            // If no child matched, the listing is rebuilt and searched once more, which picks up
            // subfolders created since the first listing.
            _children_created = false;
            CreateChildren();

            foreach (FolderBreadcrumbItem item in Items)
            {

                FolderBreadcrumbItem ret = item.Find(fullName);
                if (ret != null)
                {
                    return ret;
                }
            }
            return null;


        }

        /// <summary>
        /// A shell object that is not a folder makes the cast give null, so the enumeration throws
        /// and the empty catch leaves Items empty with the flag still set; errors while enumerating
        /// are swallowed the same way.
        /// </summary>
        protected virtual void CreateChildren()
        {
            if (!_children_created)
            {
                _children_created = true;
                this.Items.Clear();

                try
                {

                    ShellFolder folder = this.Shell as ShellFolder;
                    foreach (ShellFolder sh in folder.OfType<ShellFolder>())
                    {
                        // Folders reporting a .zip extension, which the shell presents as folders,
                        // are left out of the tree.
                        if (sh.Properties.System.FileExtension.Value == ".zip") continue;
                        // Children inherit this node's folder style and view model, and this node
                        // becomes their parent.
                        FolderBreadcrumbItem item = new FolderBreadcrumbItem(sh, this.FolderStyle, this._viewModel, this);

                        this.Items.Add(item);
                    }

                }
                catch
                {

                }
            }
        }

    }
}

/*
 * Node of a lazily filled folder tree built from Windows shell containers. A node's subfolders are
 * loaded on first demand: when it is expanded, when its icon is first read, or when a forced
 * search passes through. Loading skips archives, the recycle bin and one control-panel parsing
 * name. IsChildrenReady marks that loading has begun, and expanding a node collapses the other
 * children of each of its ancestors. The Find overloads walk downward, pruning branches whose path
 * is not part of the target, and all searches skip dummy nodes built by the parameterless
 * constructor.
 */
using IoLib;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using MagatheriumTwo.Constant;

namespace MagatheriumTwo.Models
{
    public class FolderNode : BindableBase
    {
        #region Constructor
        /// <summary>
        /// Children stay unloaded until first demand.
        /// </summary>
        public FolderNode(ShellContainer shell, FolderNode parent, FOLDER_STYLE folderStyle)
        {
            Create(shell, parent, folderStyle);
            BindingOperations.EnableCollectionSynchronization(Children, new object());
        }

        /// <summary>
        /// Dummy node: it is marked ready with an empty child list so no load is attempted, and it
        /// has no shell object or icon.
        /// </summary>
        public FolderNode()
        {
            IsDummy = true;
            IsChildrenReady = true;
            _Children = new ObservableCollection<FolderNode>();
            BindingOperations.EnableCollectionSynchronization(Children, new object());
        }
        #endregion

        #region private
        static readonly string desktopStr = KnownFolders.Desktop.ParsingName;

        static readonly string myComputerStr = KnownFolders.Computer.ParsingName;

        static readonly string videoStr = KnownFolders.VideosLibrary.ParsingName;
        /// <summary>
        /// Excluded from every child list, alongside the recycle bin.
        /// </summary>
        readonly string control_panel = @"::{26EE0668-A00A-44D7-9371-BEB064C98683}";
        readonly string recycle = KnownFolders.RecycleBin.ParsingName;
        /// <summary>
        /// Lower-cased once for the case-insensitive Desktop exemption in the Find methods.
        /// </summary>
        string desktop = KnownFolders.Desktop.ParsingName.ToLower();
        ObservableCollection<FolderNode> _Children;
        FOLDER_STYLE _FolderStyle;
        BitmapSource _Icon;
        bool _IsExpanded;
        bool _IsSelected;
        ShellContainer _ShellObject;
        string _Text;

        /// <summary>
        /// Sorted view over Children, attached asynchronously in Create. It stays null for Computer
        /// and Desktop, whose children keep enumeration order.
        /// </summary>
        ListCollectionView _view;

        bool IsDummy;

        object lcGetChildren = new object();
        /// <summary>
        /// Serialises the background part of LoadChildren for this node.
        /// </summary>
        object lcLoad = new object();

        /// <summary>
        /// Orders children by Text using culture-sensitive comparison; both arguments must be
        /// FolderNodes with non-null Text.
        /// </summary>
        private class ChildSorter : System.Collections.IComparer
        {
            public int Compare(object x, object y)
            {
                FolderNode nodeX = x as FolderNode;
                FolderNode nodeY = y as FolderNode;

                return nodeX.Text.CompareTo(nodeY.Text);
            }
        }

        #endregion

        #region Property
        public ObservableCollection<FolderNode> Children
        {
            get { return _Children; }
        }

        /// <summary>
        /// Set when loading starts, not when it ends, so repeat requests are ignored. A failed load
        /// or ResetChildren sets it back to false so the next request reloads.
        /// </summary>
        public bool IsChildrenReady;

        public FOLDER_STYLE FolderStyle
        {
            get { return _FolderStyle; }
            set { SetProperty(ref _FolderStyle, value); }
        }

        public string FullName
        {
            get
            {
                if (Shell != null)
                    return Shell.ParsingName;
                return "";
            }
        }

        /// <summary>
        /// The first read fetches the icon and queues a child load on the UI thread. Assigning an
        /// icon beforehand, as the tree model does for Home, skips both steps.
        /// </summary>
        public virtual BitmapSource Icon
        {
            get
            {
                if (IsDummy)
                    return null;
                if (_Icon == null)
                {
                    _Icon = FolderIcons.GetIcon(Shell.ParsingName);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        LoadChildrenSync();
                    }));
                }
                return _Icon;
            }
            set { _Icon = value; }
        }

        public bool IsExpanded
        {
            get { return _IsExpanded; }
            set
            {
                // Only a change to expanded loads children and collapses other branches;
                // collapsing does nothing further.
                if (SetProperty(ref _IsExpanded, value) && value)
                {
                    LoadChildrenSync();
                    if (value && Parent != null)
                        Parent.ContractOther(this);
                }
            }
        }

        public bool IsSelected
        {
            get { return _IsSelected; }
            set { SetProperty(ref _IsSelected, value); }
        }

        public FolderNode Parent { get; set; }

        public ShellContainer Shell
        {
            get { return _ShellObject; }
            set
            {
                if (SetProperty(ref _ShellObject, value))
                {
                    if (value != null)
                    {
                        Text = MyTools.GetFileName(value);
                        OnPropertyChanged(() => Text);
                    }
                }
            }
        }

        public string Text
        {
            get { return _Text; }
            set { SetProperty(ref _Text, value); }
        }
        #endregion

        #region Mehod
        /// <summary>
        /// Collapses every child except node, then repeats one level up keeping this node. Among
        /// the children of each ancestor, only the chain leading to node stays expanded; node's own
        /// descendants are untouched.
        /// </summary>
        public void ContractOther(FolderNode node)
        {
            Children.ForEach(x =>
            {
                if (x != node)
                    x.IsExpanded = false;
            }
            );
            if (Parent != null)
                Parent.ContractOther(this);
        }

        /// <summary>
        /// With force, this loads children synchronously and expands every node on the path,
        /// including the match; without force, only loaded children are searched. A branch is
        /// pruned when its lower-cased path does not occur in the target, except for "::" paths and
        /// Desktop. For example, "C:\Video" stays for "C:\Video\Anime" but is pruned for
        /// "D:\Music".
        /// </summary>
        public virtual FolderNode Find(string FullName, bool force)
        {
            if (Shell.ParsingName.ToLower() == FullName.ToLower())
            {
                if (force)
                    IsExpanded = true;
                return this;
            }
            // Without force, an unloaded node ends the search, so no shell enumeration is
            // triggered.
            if (!force && !IsChildrenReady)
                return null;
            if (Shell.ParsingName.Substring(0, 1) != ":" && Shell.ParsingName.ToLower() != desktop && FullName.ToLower().IndexOf(Shell.ParsingName.ToLower()) < 0)
                return null;
            if (force)
                LoadChildrenSync();

            FolderNode found = null;
            // This can be false after a forced load that failed, in which case null is returned.
            if (IsChildrenReady)
            {
                if (force)
                    IsExpanded = true;
                foreach (var child in Children.Where(x=>!x.IsDummy))
                {
                    found = child.Find(FullName, force);
                    if (found != null)
                    {
                        if (force)
                            found.IsExpanded = true;
                        return found;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Always loads children while descending and never expands anything. It prunes only when
        /// this path is not a case-insensitive prefix of the target, with the same "::" and Desktop
        /// exemptions.
        /// </summary>
        public FolderNode Find(ShellObject so)
        {
            if (Shell.ParsingName.ToLower() == so.ParsingName.ToLower())
                return this;
            if (Shell.ParsingName[0] != ':' && so.ParsingName.ToLower().IndexOf(Shell.ParsingName.ToLower()) != 0 && Shell.ParsingName.ToLower() != desktop)
                return null;
            LoadChildrenSync();
            foreach (var child in Children.Where(x=>!x.IsDummy))
            {
                FolderNode found = child.Find(so);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Read-only search: it never loads or expands, and it stops at unloaded nodes.
        /// </summary>
        public virtual FolderNode Find(string FullName)
        {
            if (IsDummy)
                return null;
            if (Shell.ParsingName.ToLower() == FullName.ToLower())
                return this;
            if (!IsChildrenReady)
                return null;
            if (Shell.ParsingName.Substring(0, 1) != ":" && Shell.ParsingName.ToLower() != desktop && FullName.ToLower().IndexOf(Shell.ParsingName.ToLower()) < 0)
                return null;
            foreach (var child in Children.Where(x=>!x.IsDummy))
            {
                FolderNode found = child.Find(FullName);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Yields every loaded node whose path equals FullName, without path pruning and without
        /// descending below a match. Children are snapshotted with ToArray so additions during the
        /// lazy walk do not disturb the iteration.
        /// </summary>
        public IEnumerable<FolderNode> FindAll(string FullName)
        {
            if (!string.IsNullOrWhiteSpace(FullName))
            {
                if (Shell.ParsingName.ToLower() == FullName.ToLower())
                    yield return this;
                else
                {
                    if (IsChildrenReady && Children != null)
                    {
                        foreach (var child in Children.Where(x=>!x.IsDummy).ToArray())
                        {
                            foreach (var found in child.FindAll(FullName))
                                yield return found;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the node ready before enumerating the shell on the calling thread. Each child is
        /// yielded before it is added, so Children fills only as far as the caller enumerates.
        /// </summary>
        public IEnumerable<FolderNode> GetChildren()
        {
            if (IsChildrenReady)
            {
                foreach (var child in Children)
                    yield return child;
            }
            else
            {
                if (Shell != null)
                {
                    IsChildrenReady = true;
                    Children.Clear();
                    var folders = Shell.OfType<ShellFolder>();
                    foreach (ShellFolder shell in folders)
                    {
                        if (!shell.ParsingName.IsArchive()
                            && shell.ParsingName != recycle
                            && shell.ParsingName != control_panel
                            )
                        {
                            var child = new FolderNode(shell, this, FolderStyle);
                            yield return child;
                            Children.Add(child);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the node ready and clears it on the calling thread, which gets control back at the
        /// first await. The enumeration then runs on a worker thread under lcLoad, adding each
        /// child through Dispatcher.Invoke.
        /// </summary>
        public async void LoadChildren()
        {
            if (IsDummy)
            {
                IsChildrenReady = true;
                return;
            }
            if (!IsChildrenReady && Shell != null)
            {
                IsChildrenReady = true;
                Children.Clear();
                await Task.Delay(10);
                await Task.Run(() =>
                {
                    lock (lcLoad)
                    {
                        ShellObject so = null;
                        // The fresh ShellObject is used only to check that the path is still a
                        // container; the enumeration itself goes through Shell.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            so = ShellObject.FromParsingName(Shell.ParsingName);
                        }));
                        if (so is ShellContainer)
                        {
                            var folders = Shell.OfType<ShellFolder>();
                            try
                            {

                                foreach (var folder in folders)
                                {
                                    if (!folder.ParsingName.IsArchive()
                                        && folder.ParsingName != recycle
                                        && folder.ParsingName != control_panel
                                        )
                                    {
                                        var child = new FolderNode(folder, this, FolderStyle);
                                        if (child != null)
                                        {
                                            Application.Current.Dispatcher.Invoke(new Action(() =>
                                            {
                                                Children.Add(child);
                                            }));
                                        }
                                    }
                                }
                                // The view, if already created, is refreshed once after all
                                // additions.
                                if (_view != null)
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        _view.Refresh();
                                    }));

                            }
                            catch (Exception)
                            {
                                // The ready flag is cleared so the next request retries; that load
                                // clears any partial children first.
                                IsChildrenReady = false;
                            }
                        }
                    }

                });
            }
        }

        /// <summary>
        /// Uses the same filtering as LoadChildren but enumerates on the calling thread.
        /// Dispatcher.Invoke runs inline when already on the UI thread, so forced searches from the
        /// UI return with the children in place.
        /// </summary>
        public void LoadChildrenSync()
        {
            if (IsDummy)
            {
                IsChildrenReady = true;
                return;
            }
            if (!IsChildrenReady && Shell != null)
            {
                IsChildrenReady = true;
                Children.Clear();
                try
                {
                    ShellObject so = ShellObject.FromParsingName(Shell.ParsingName);
                    if (so is ShellContainer)
                    {
                        var folders = Shell.OfType<ShellFolder>();
                        foreach (var folder in folders)
                        {
                            if (!folder.ParsingName.IsArchive()
                                && folder.ParsingName != recycle
                                && folder.ParsingName != control_panel 
                                )
                            {
                                var child = new FolderNode(folder, this, FolderStyle);
                                if (child != null)
                                {
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        Children.Add(child);
                                    }));
                                }
                            }
                        }
                        if (_view != null)
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                _view.Refresh();
                            }));
                    }
                }
                catch (Exception)
                {
                    IsChildrenReady = false;
                }
            }
        }

        /// <summary>
        /// Only the flag changes; the old children stay until the next load clears and refills
        /// them.
        /// </summary>
        public void ResetChildren()
        {
            IsChildrenReady = false;
        }

        /// <summary>
        /// Creates the Children list, so it must run before Children is used. The sorted view is
        /// attached later via BeginInvoke, and only for folders other than Computer and Desktop.
        /// </summary>
        protected void Create(ShellContainer shell, FolderNode parent, FOLDER_STYLE folderStyle)
        {
            Parent = parent;
            Shell = shell;
            _Children = new ObservableCollection<FolderNode>();
            FolderStyle = folderStyle;
            BindingOperations.EnableCollectionSynchronization(Children, new object());
            if (shell.ParsingName != myComputerStr && shell.ParsingName != desktopStr)
            {

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _view = CollectionViewSource.GetDefaultView(Children) as ListCollectionView;
                    _view.CustomSort = new ChildSorter();
                }));
            }
        }
        #endregion
    }
}

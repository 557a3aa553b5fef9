/*
 * Binds a BrowserModel's file list, folder tree and file context menu to the view and mediates
 * which tree node is selected. The constructor hooks OnPropertyChanged to the model, and derived
 * classes can override it to forward more of the model's properties. Selecting a node whose folder
 * no longer exists prunes it from the tree and moves the selection, instead of passing that node
 * to the model.
 */
using MagatheriumTwo.Models;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.WindowsAPICodePack.Shell;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Controls;

namespace MagatheriumTwo.ViewModels
{
    internal class BrowserViewModelBase : BindableBase
    {
        protected BrowserModel _model;

        private ShellContainer _CurrentShellContainer;

        private MainViewModel _Parent;

        public ShellContainer CurrentShellContainer
        {
            get
            {
                return _CurrentShellContainer;
            }
            set
            {
                SetProperty(ref _CurrentShellContainer, value, "CurrentShellContainer");
            }
        }

        public ObservableCollection<FileItemBase> Files
        {
            get
            {
                return _model.Files;
            }
        }

        public ContextMenu FileViewContextMenu
        {
            get
            {
                return _model.FileContextMenu.ContextMenu;
            }
        }

        public ObservableCollection<FolderNode> FolderNodes
        {
            get
            {
                return _model.FolderNodes;
            }
        }

        public MainViewModel Parent
        {
            get
            {
                return _Parent;
            }
            set
            {
                SetProperty(ref _Parent, value, "Parent");
            }
        }

        public FolderNode SelectedFolderNode
        {
            get
            {
                return _model.SelectedFolderNode;
            }
            set
            {
                // A parented node whose directory has vanished is removed, together with any
                // siblings that share its parsing name. Selection then moves to the parent's first
                // remaining child, or to the parent when none remain, and the model's selection is
                // not set. A root node is passed on even if missing.
                if (value != null && !System.IO.Directory.Exists(value.Shell.ParsingName) && value.Parent != null)
                {
                    // ToArray snapshots the children, so removing items from the collection during
                    // the loop does not disturb the enumeration.
                    IEnumerable<FolderNode> folderNodes = value.Parent.Children.ToArray().Where((FolderNode x) => x.Shell.ParsingName == value.Shell.ParsingName);
                    foreach (FolderNode item in folderNodes)
                    {
                        value.Parent.Children.Remove(item);
                    }
                    if (value.Parent.Children.Count > 0)
                    {
                        value.Parent.Children[0].IsSelected = true;
                        return;
                    }
                    value.Parent.IsSelected = true;
                }
                else
                {
                    _model.SelectedFolderNode = value;
                    if (value != null)
                    {
                        // CurrentShellContainer follows each non-null selection; a null selection
                        // leaves it unchanged.
                        CurrentShellContainer = value.Shell;
                    }
                }
            }
        }

        public BrowserViewModelBase(BrowserModel model)
        {
            _model = model;
            _model.PropertyChanged += OnPropertyChanged;
        }

        protected virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only SelectedFolderNode is forwarded here; overrides add other names.
            if (e.PropertyName == "SelectedFolderNode")
            {
                OnPropertyChanged(() => SelectedFolderNode);
            }
        }
    }
}

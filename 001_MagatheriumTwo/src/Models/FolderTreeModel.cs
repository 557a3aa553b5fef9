/*
 * Holds the folder tree's root nodes: a Home root when the configured home folder exists, then the
 * Videos library root. It navigates to a path with forced searches that load and expand the way
 * down. It also keeps the loaded parts of the tree in step with FolderWatcher add and delete
 * events, which pass the folder path as the sender.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using MagatheriumTwo.Constant;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.Practices.Prism.Mvvm;
using System.Windows.Media.Imaging;

namespace MagatheriumTwo.Models
{
    class FolderTreeModel : BindableBase
    {
        #region private
        ObservableCollection<FolderNode> _Nodes;
        FolderNode homeNode;
        FolderNode videoNode;
        #endregion

        #region Constructor
        public FolderTreeModel()
        {
            // Runs through Dispatcher.Invoke so the roots and their views are built on the UI
            // thread whichever thread constructs the model.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Nodes = new ObservableCollection<FolderNode>();
                if (Directory.Exists(CommonSetting.HomeFolder))
                {
                    homeNode = new FolderNode((ShellContainer)ShellObject.FromParsingName(CommonSetting.HomeFolder), null, FOLDER_STYLE.Home);
                    // Presetting the icon skips FolderNode's lazy icon lookup and the child load
                    // it would queue.
                    homeNode.Icon = new BitmapImage(new Uri("/Images/Small/Home.png", UriKind.RelativeOrAbsolute));
                    homeNode.Text = "Home";
                    Nodes.Add(homeNode);
                }
                videoNode = new FolderNode((ShellContainer)KnownFolders.VideosLibrary, null, FOLDER_STYLE.Video);
                Nodes.Add(videoNode);
                FolderWatcher.Instance.FolderAdded += Instance_FolderAdded;
                FolderWatcher.Instance.FolderDeleted += Instance_FolderDeleted;
            }));
        }
        #endregion

        #region Property
        public ObservableCollection<FolderNode> Nodes
        {
            get { return _Nodes; }
            set { SetProperty(ref _Nodes, value); }
        }
        #endregion

        #region Method
        /// <summary>
        /// Searches roots in order, Home before Videos, and selects the first match. It returns
        /// null when no root holds the folder.
        /// </summary>
        public FolderNode Goto(string folder)
        {
            foreach (var node in Nodes)
            {
                var found = node.Find(folder, true);
                if (found != null)
                {
                    found.IsExpanded = true;
                    found.IsSelected = true;
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Like Goto, but limited to the first root with the given style, and it returns nothing.
        /// </summary>
        public void GoTo(string folder, FOLDER_STYLE folderStyle)
        {
            var root = Nodes.FirstOrDefault(x => x.FolderStyle == folderStyle);
            if (root != null)
            {
                var found = root.Find(folder, true);
                if (found != null)
                {
                    found.IsExpanded = true;
                    found.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// The parent is looked up without forcing, and a child is added only when that parent's
        /// children are already loaded; an unloaded parent picks up the folder when it loads. Each
        /// root is checked, and any failure creating the node is ignored.
        /// </summary>
        private void Instance_FolderAdded(object sender, EventArgs e)
        {
            string folder = sender as string;
            if (!string.IsNullOrWhiteSpace(folder))
            {
                string parentFolder = Path.GetDirectoryName(folder);
                foreach (var node in Nodes)
                {
                    var parentNode = node.Find(parentFolder, false);
                    if (parentNode != null && parentNode.IsChildrenReady)
                    {
                        try
                        {
                            FolderNode child = new FolderNode(ShellObject.FromParsingName(folder) as ShellFolder, parentNode, parentNode.FolderStyle);
                            parentNode.Children.Add(child);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the matching node from its parent in each root where it is found without
        /// forcing. Root nodes have no Parent and are never removed, and all errors are ignored.
        /// </summary>
        private void Instance_FolderDeleted(object sender, EventArgs e)
        {
            string folder = sender as string;
            if (!string.IsNullOrWhiteSpace(folder))
            {
                try
                {
                    foreach (var node in Nodes)
                    {
                        var deletedNode = node.Find(folder, false);
                        if (deletedNode != null && deletedNode.Parent != null)
                        {
                            try
                            {
                                deletedNode.Parent.Children.Remove(deletedNode);
                            }
                            catch
                            {
                            }
                        }
                    }

                }
                catch
                {
                }
            }
        }
        #endregion
    }
}

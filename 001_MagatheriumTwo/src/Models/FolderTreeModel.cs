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
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Nodes = new ObservableCollection<FolderNode>();
                if (Directory.Exists(CommonSetting.HomeFolder))
                {
                    homeNode = new FolderNode((ShellContainer)ShellObject.FromParsingName(CommonSetting.HomeFolder), null, FOLDER_STYLE.Home);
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
        public FolderNode Goto(string folder)
        {
            foreach (var node in Nodes)
            {
                var f = node.Find(folder, true);
                if (f != null)
                {
                    f.IsExpanded = true;
                    f.IsSelected = true;
                    return f;
                }
            }
            return null;
        }

        public void GoTo(string folder, FOLDER_STYLE folderStyle)
        {
            var root = Nodes.FirstOrDefault(x => x.FolderStyle == folderStyle);
            if (root != null)
            {
                var c = root.Find(folder, true);
                if (c != null)
                {
                    c.IsExpanded = true;
                    c.IsSelected = true;
                }
            }
        }

        private void Instance_FolderAdded(object sender, EventArgs e)
        {
            string folder = sender as string;
            if (!string.IsNullOrWhiteSpace(folder))
            {
                string p = Path.GetDirectoryName(folder);
                foreach (var node in Nodes)
                {
                    var d = node.Find(p, false);
                    if (d != null && d.IsChildrenReady)
                    {
                        try
                        {
                            FolderNode child = new FolderNode(ShellObject.FromParsingName(folder) as ShellFolder, d, d.FolderStyle);
                            d.Children.Add(child);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        private void Instance_FolderDeleted(object sender, EventArgs e)
        {
            string folder = sender as string;
            if (!string.IsNullOrWhiteSpace(folder))
            {
                try
                {
                    foreach (var node in Nodes)
                    {
                        var d = node.Find(folder, false);
                        if (d != null && d.Parent != null)
                        {
                            try
                            {
                                d.Parent.Children.Remove(d);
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

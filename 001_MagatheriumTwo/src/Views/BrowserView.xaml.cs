/*
 * Code-behind of the browser pane: hands the tree's selection to SelectedFolderNode, and scrolls
 * the file list back to its top on ScroolToTopRequest.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using MagatheriumTwo.Models;
using MagatheriumTwo.ViewModels;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;

namespace MagatheriumTwo.Views
{
    /// <summary>
    /// BrowserView.xaml の相互作用ロジック
    /// </summary>
    public partial class BrowserView : UserControl
    {
        /// <summary>
        /// 区切り
        /// </summary>
        public BrowserView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ビューモデルの差し替え
        /// </summary>
        private void BrowserView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldModel = e.OldValue as BrowserViewModel;
            if (oldModel != null)
            {
                // The old view model holds a reference to this handler, so without this step it
                // would keep scrolling this view after being replaced.
                oldModel.ScroolToTopRequest.Raised -= ScroolToTopRequest_Raised;
            }

            var newModel = e.NewValue as BrowserViewModel;
            if (newModel != null)
            {
                newModel.ScroolToTopRequest.Raised += ScroolToTopRequest_Raised;

                // 起動時はツリー表示
                if (!newModel.TreeIsSelected && !newModel.FindIsSelected)
                {
                    // If neither the tree nor the find tab is selected yet, the tree is shown.
                    newModel.TreeIsSelected = true;
                }
            }
        }

        /// <summary>
        /// ツリーの選択をビューモデルに渡す
        /// </summary>
        private void FolderTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var model = this.DataContext as BrowserViewModel;
            var node = e.NewValue as FolderNode;
            // A null or non-FolderNode selection, such as when the tree selection is cleared,
            // leaves the view model unchanged.
            if (model != null && node != null)
            {
                model.SelectedFolderNode = node;
            }
        }

        /// <summary>
        /// ファイル一覧を先頭までスクロールする
        /// </summary>
        private void ScroolToTopRequest_Raised(object sender, InteractionRequestedEventArgs e)
        {
            // The scroll is queued on the dispatcher, so it runs after the work already in
            // progress, when the list may have been refilled.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // For an empty list, Items[0] would throw, so scrolling is skipped.
                if (FileListView.Items.Count > 0)
                {
                    FileListView.ScrollIntoView(FileListView.Items[0]);
                }
            }));
        }
    }
}

/*
 * Code-behind of the thumbnail view: scrolls the file list to its top on ScroolToTopRequest.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MagatheriumTwo.ViewModels;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;

namespace MagatheriumTwo.Views
{
    /// <summary>
    /// ThumbnailView.xaml の相互作用ロジック
    /// </summary>
    public partial class ThumbnailView : UserControl
    {
        public ThumbnailView()
        {
            InitializeComponent();

            this.DataContextChanged += ThumbnailView_DataContextChanged;
        }

        /// <summary>
        /// The subscription moves from the old view model to the new one, so a view that gets
        /// another MetroFilerViewModel stops answering the previous one's requests; a DataContext
        /// of any other type leaves the view unsubscribed.
        /// </summary>
        private void ThumbnailView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldModel = e.OldValue as MetroFilerViewModel;
            if (oldModel != null)
            {
                oldModel.ScroolToTopRequest.Raised -= ScroolToTopRequest_Raised;
            }

            var newModel = e.NewValue as MetroFilerViewModel;
            if (newModel != null)
            {
                newModel.ScroolToTopRequest.Raised += ScroolToTopRequest_Raised;
            }
        }

        private void ScroolToTopRequest_Raised(object sender, InteractionRequestedEventArgs e)
        {
            // An empty list has no first item to scroll to, so the request is ignored then;
            // otherwise bringing item 0 into view shows the top of the list.
            if (FileListBox.Items.Count > 0)
            {
                FileListBox.ScrollIntoView(FileListBox.Items[0]);
            }
        }
    }
}

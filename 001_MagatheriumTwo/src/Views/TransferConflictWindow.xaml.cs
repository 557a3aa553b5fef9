/*
 * A picker dialog that lets the user choose one GroupingItem from a list, with SelectedItem
 * holding the pick once the window closes. Items starts empty and is the same collection the bound
 * view model holds, so entries added before showing appear in the list. SelectedItem is null after
 * Cancel or a double-click that does not land on a GroupingItem.
 */
using MagatheriumTwo.Models;
using Microsoft.Practices.Prism.Commands;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MagatheriumTwo.Views
{
    /// <summary>
    /// TransferConflictWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TransferConflictWindow : MahApps.Metro.Controls.MetroWindow
    {
        private GroupingConflictViewModel _model = null;

        public TransferConflictWindow()
        {
            InitializeComponent();

            // Owning the main window keeps this dialog above it.
            this.Owner = Application.Current.MainWindow;
            this.DataContext = _model = new GroupingConflictViewModel();

            this.SelectedItem = null;
        }

        /// <summary>
        /// Returns the view model's collection itself, not a copy, so additions show in the bound
        /// list.
        /// </summary>
        public ObservableCollection<GroupingItem> Items { get { return _model.Items; } }
        public GroupingItem SelectedItem { get; set; }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.SelectedItem = null;

            Close();
        }

        /// <summary>
        /// The sender is expected to be the clicked ListViewItem; any other sender leaves
        /// SelectedItem unchanged, but the window still closes.
        /// </summary>
        private void myListView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            var listViewItem = sender as ListViewItem;
            if (listViewItem != null)
            {
                var groupingItem = listViewItem.Content as GroupingItem;
                if (groupingItem != null)
                {
                    this.SelectedItem = groupingItem;
                }
            }

            Close();
        }

        #region InternalClasses

        private class GroupingConflictViewModel
        {
            public GroupingConflictViewModel()
            {
                this.Items = new ObservableCollection<GroupingItem>();
            }

            DelegateCommand _cancel_command;
            /// <summary>
            /// Created on first read and cached, so every binding gets the same command instance.
            /// </summary>
            public DelegateCommand CancelCommand => _cancel_command ?? (_cancel_command = new DelegateCommand(CancelCommandExecute));
            public ObservableCollection<GroupingItem> Items { get; set; }
            public Window Owner { get; set; }

            private void CancelCommandExecute()
            {
                if(this.Owner != null) { this.Owner.Close(); }
            }
        }

        #endregion
    }
}

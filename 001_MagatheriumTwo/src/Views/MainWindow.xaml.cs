/*
 * Code-behind of the main window: on closing it runs WindowClosingCommand, saves the settings,
 * writes the pending folder properties and optimises the databases, then closes.
 */
using System;
using System.ComponentModel;
using System.Windows;

using MagatheriumTwo.BookmarkBar;
using MagatheriumTwo.Models;
using MagatheriumTwo.ViewModels;

namespace MagatheriumTwo.Views
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// 終了処理中
        /// </summary>
        bool _closing;

        /// <summary>
        /// 終了処理が済んだ
        /// </summary>
        bool _closed;

        /// <summary>
        /// 区切り
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 最初のClosingは取り消し、終了処理を待ってから閉じ直す
        /// </summary>
        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_closed)
            {
                return;
            }

            e.Cancel = true;

            if (_closing)
            {
                return;
            }
            _closing = true;

            var model = this.DataContext as MainViewModel;
            if (model != null)
            {
                model.WindowClosingCommand.Execute();
            }

            CommonSetting.Save();

            // 未書き込みのフォルダプロパティをDBへ
            await FolderPropertyManager.Flush();
            await FolderPropertyManager.Close();

            // DB最適化
            if (CommonSetting.DB最適化)
            {
                FolderPropertyManager.Vacuum();
                FileManager.Vacuum();
                GroupingItemCollection.Vacuum();
                BookmarkBarModel.Vacuum();
            }

            _closed = true;

            // Closingの中では閉じられないので改めて閉じる
            this.Dispatcher.BeginInvoke(new Action(this.Close));
        }
    }
}

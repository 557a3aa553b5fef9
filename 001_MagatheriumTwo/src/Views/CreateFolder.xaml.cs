/*
 * Code-behind of the new-folder dialog: creates a folder with the entered name inside the parent
 * folder.
 */
using System;
using System.IO;
using System.Windows;

using NLog;

namespace MagatheriumTwo.Views
{
    /// <summary>
    /// CreateFolder.xaml の相互作用ロジック
    /// </summary>
    public partial class CreateFolder : MahApps.Metro.Controls.MetroWindow
    {
        static private Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 親フォルダ
        /// </summary>
        string _parentFolder;

        /// <summary>
        /// 区切り
        /// </summary>
        public CreateFolder(string parentFolder, string initialName)
        {
            InitializeComponent();

            this.Owner = Application.Current.MainWindow;

            _parentFolder = parentFolder;
            this.ParentFolderText.Text = parentFolder;
            this.FolderNameText.Text = initialName;
            this.FolderNameText.SelectAll();
        }

        /// <summary>
        /// フォルダを作って閉じる
        /// </summary>
        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // 禁止文字を置換する。

            string name = MyTools.ToFileNameString(this.FolderNameText.Text.Trim());
            if (name.Length == 0)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.Combine(_parentFolder, name));

                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }
}

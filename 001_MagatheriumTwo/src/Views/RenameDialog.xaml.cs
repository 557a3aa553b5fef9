/*
 * Renames one file or folder through a modal dialog window, with a nested view model as its
 * DataContext. The constructor splits the given full path into a directory part (FullPath) and a
 * name part (FileName), and NewName starts as that name. The OK command cleans NewName of
 * disallowed characters, renames the original path and closes the window only when the rename
 * reports success. The Title command prepends the folder's name, fetched asynchronously, to
 * NewName. Cancel just closes. Pressing Enter in the text box moves focus to the OK button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

using MagatheriumTwo.Models;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;

using System.IO;

namespace MagatheriumTwo.Views
{
    /// <summary>
    /// RenameDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class RenameDialog : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// 区切り
        /// </summary>
        public RenameDialog(string fullName)
        {
            InitializeComponent();

            // Owning the dialog by the main window keeps it above that window and ties it to the
            // window's minimizing and closing.
            this.Owner = Application.Current.MainWindow;

            // The view model gets the window itself so its commands can close the dialog.
            this.DataContext = this._model = new ViewModel(
                fullName,
                this
            );
        }

        /// <summary>
        /// 区切り
        /// </summary>
        ViewModel _model;

        /// <summary>
        /// 区切り
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // If the TextBox Text binding keeps the default LostFocus update trigger, moving focus
            // pushes the typed text into NewName before OK is pressed. The key is not marked
            // handled, so the event keeps routing.
            if (e.Key == Key.Return)
            {
                this.ButtonOk.Focus();
            }
        }

        /// <summary>
        /// 区切り
        /// </summary>
        class ViewModel : BindableBase
        {
            static private Logger _logger = LogManager.GetCurrentClassLogger();

            /// <summary>
            /// 区切り
            /// </summary>
            DelegateCommand _title_command;

            /// <summary>
            /// 区切り
            /// </summary>
            async private void TitleCommandExecute()
            {
                // タイトル名を取得する。

                var property = await FolderPropertyManager.Get(
                    this.FullPath
                );
                // The fetched folder name and a space go in front of the current text; with
                // FolderName "Title" and NewName "a.jpg" the result is "Title a.jpg", and running
                // it again prepends a second copy.
                this.NewName = property.FolderName + " " + this.NewName;
            }

            /// <summary>
            /// 区切り
            /// </summary>
            public DelegateCommand TitleCommand
            {
                get
                {
                    // The command is created on first access, and the same instance is returned on
                    // every later access.
                    return _title_command =
                        _title_command ?? new DelegateCommand(
                            TitleCommandExecute
                        );
                }
            }

            /// <summary>
            /// 区切り
            /// </summary>
            string _fullname;

            /// <summary>
            /// 区切り
            /// </summary>
            public string FileName { get; set; }

            /// <summary>
            /// 区切り
            /// </summary>
            public string FullPath { get; set; }

            /// <summary>
            /// 区切り
            /// </summary>
            public ViewModel(string fullName,
                Window parent
                )
            {
                _parent = parent;
                _fullname = fullName;
                // For "dir\a.jpg", FullPath becomes "dir" and FileName and NewName both become
                // "a.jpg"; FullPath is the directory that is passed to FolderPropertyManager.Get.
                this.FullPath = System.IO.Path.GetDirectoryName(fullName);
                this.NewName = this.FileName = System.IO.Path.GetFileName(fullName);
            }

            /// <summary>
            /// 区切り
            /// </summary>
            DelegateCommand _ok_command;
            
            /// <summary>
            /// 区切り
            /// </summary>
            Window _parent;

            /// <summary>
            /// 区切り
            /// </summary>
            public DelegateCommand OkCommand
            {
                get
                {
                    return this._ok_command =
                        this._ok_command ?? new DelegateCommand(
                            () =>
                            {
                                try
                                {
                                    // 禁止文字を置換する。

                                    string name = MyTools.ToFileNameString(this.NewName);

                                    // 名前を変更する。

                                    if (IoLib.FileOperation.Rename(
                                        this._fullname,
                                        name
                                    ))
                                    {
                                        // The window stays open when Rename returns false, so the
                                        // user can edit the name and try again.
                                        this._parent.Close();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception is logged and the dialog stays open, with
                                    // NewName unchanged.
                                    _logger.Error(ex);
                                }
                            }
                        );
                }
            }

            /// <summary>
            /// 区切り
            /// </summary>
            DelegateCommand _cancel_command;

            /// <summary>
            /// 区切り
            /// </summary>
            public DelegateCommand CancelCommand
            {
                get
                {
                    return _cancel_command =
                        _cancel_command ?? new DelegateCommand(
                            () =>
                            {
                                // Cancel closes the window without touching the file.
                                this._parent.Close();
                            }
                        );
                }
            }

            /// <summary>
            /// 区切り
            /// </summary>
            string _NewName = "";

            /// <summary>
            /// 区切り
            /// </summary>
            public string NewName
            {
                set
                {
                    // Prism's SetProperty stores the value and raises PropertyChanged only when it
                    // differs, so changes made by TitleCommand appear in the bound text box.
                    SetProperty(
                      ref this._NewName,
                      value
                    );
                }
                get
                {
                    return this._NewName;
                }
            }

        }

    }
}

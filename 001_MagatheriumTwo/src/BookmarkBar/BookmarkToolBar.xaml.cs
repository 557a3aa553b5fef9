/*
 * A toolbar user control for a file browser: it lists bookmark buttons from a BookmarkBarModel,
 * tracks the folder currently shown, and offers add-bookmark, open-in-Explorer, go-up and a
 * shortcut menu. Navigation leaves the control only through Command, executed with a folder path,
 * and UpToCommand, executed with null; both are bound from outside. The folder arrives through
 * CurrentShellContainor, whose change callback enables the Explorer button only for real
 * directories. The model is created in the constructor and its Items become the ItemsSource once
 * the control loads; in design mode neither happens.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace MagatheriumTwo.BookmarkBar
{
    /// <summary>
    /// BookmarkToolBar.xaml の相互作用ロジック
    /// </summary>
    public partial class BookmarkToolBar : UserControl
    {
        #region DPS

        /// <summary>
        /// Executed with the full path of a clicked bookmark or shortcut entry.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(BookmarkToolBar));
        public static readonly DependencyProperty CurrentShellContainorProperty =
                   DependencyProperty.Register("CurrentShellContainor", typeof(ShellContainer), typeof(BookmarkToolBar),
                   new PropertyMetadata(null, new PropertyChangedCallback(CurrentShellContainorChanged)));
        public static readonly DependencyProperty UpToCommandProperty = DependencyProperty.Register("UpToCommand", typeof(ICommand), typeof(BookmarkToolBar));

        #endregion DPS

        #region Rep

        private BookmarkBarModel _bookmark;
        private object lcMenu = new object();

        #endregion Rep

        #region Constructors

        public BookmarkToolBar()
        {
            InitializeComponent();

            if (MyTools.IsInDesignMode(this) == false)
            {
                SetExplorerIcon();
                // Creating the model loads the saved bookmarks and starts its save timer.
                _bookmark = new BookmarkBarModel();
                // Bookmark clicks go to whatever Command is bound at click time; with none bound
                // they are ignored.
                _bookmark.ShortcutExecute = (x) =>
                {
                    if (Command != null)
                    {
                        Command.Execute(x);
                    }
                };
            }
        }

        #endregion Constructors

        #region Properties

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        /// <summary>
        /// 現在表示しているフォルダ
        /// </summary>
        public ShellContainer CurrentShellContainor
        {
            get { return (ShellContainer)GetValue(CurrentShellContainorProperty); }
            set
            {
                SetValue(CurrentShellContainorProperty, value);
            }
        }

        public ICommand UpToCommand
        {
            get { return (ICommand)GetValue(UpToCommandProperty); }
            set { SetValue(UpToCommandProperty, value); }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Static change callback required by the dependency property; it forwards to the instance
        /// method of the same name.
        /// </summary>
        private static void CurrentShellContainorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as BookmarkToolBar).CurrentShellContainorChanged(e);
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Requires a current folder; its parsing name becomes the bookmark's full path in the
            // dialog.
            string parsingName = CurrentShellContainor.ParsingName;
            _bookmark.EditData(parsingName);
        }

        private void CurrentShellContainorChanged(DependencyPropertyChangedEventArgs e)
        {
            var newValue = e.NewValue as ShellContainer;
            // A null value, or a parsing name that is not an existing directory such as a virtual
            // shell location, disables the button.
            if (newValue != null && Directory.Exists(newValue.ParsingName))
            {
                ExplorerButton.IsEnabled = true;
            }
            else
            {
                ExplorerButton.IsEnabled = false;
            }
        }

        private void ExplorerButton_Click(object sender, RoutedEventArgs e)
        {
            string folder = CurrentShellContainor.ParsingName;
            // Checked again because the folder may have gone since the button was enabled.
            if (Directory.Exists(folder))
            {
                // The path is quoted so that folders containing spaces reach Explorer as one
                // argument.
                System.Diagnostics.Process.Start("EXPLORER.EXE", "/e,\"" + folder + "\"");
            }
        }

        private void MenuShortcut_MouseEnter(object sender, MouseEventArgs e)
        {
            // The menu is rebuilt each time the pointer enters it; existing shell items are
            // disposed before clearing, so none is left undisposed.
            lock (lcMenu)
            {
                MenuShortcut.Items.OfType<Models.ShellMenuItem>().ForEach(x => x.Dispose());
                MenuShortcut.Items.Clear();

                // ホーム
                {
                    var homeFolder = CommonSetting.HomeFolder;
                    // The home entry is added only when the configured folder exists.
                    if (Directory.Exists(homeFolder))
                    {
                        MenuShortcut.Items.Add(new Models.ShellMenuItem
                        {
                            Shell = ShellObject.FromParsingName(homeFolder),
                            ClickCommand = shell =>
                            {
                                // Navigates only when the clicked shell object is a file-system
                                // directory, closing the submenu first; in either case every entry
                                // is collapsed.
                                if (Directory.Exists(shell.ParsingName))
                                {
                                    MenuShortcut.IsSubmenuOpen = false;
                                    Command.Execute(shell.ParsingName);
                                }
                                MenuShortcut.Items.OfType<Models.ShellMenuItem>().ForEach(x => x.IsExpand = false);
                            },
                            header = "ホーム"
                        });
                    }
                }
                // ビデオ
                {
                    MenuShortcut.Items.Add(new Models.ShellMenuItem
                        {
                            Shell = KnownFolders.VideosLibrary as ShellObject,
                            ClickCommand = shell =>
                            {
                                if (Directory.Exists(shell.ParsingName))
                                {
                                    MenuShortcut.IsSubmenuOpen = false;
                                    Command.Execute(shell.ParsingName);
                                }
                                MenuShortcut.Items.OfType<Models.ShellMenuItem>().ForEach(x => x.IsExpand = false);
                            }
                        });
                }
            }
        }

        private void SetExplorerIcon()
        {
            if (!MyTools.IsInDesignMode(this))
            {
                string fname = Path.Combine(Environment.GetEnvironmentVariable("windir"), "explorer.exe");
                if (File.Exists(fname))
                {
                    var sf = ShellFile.FromFilePath(fname);
                    if (sf != null)
                    {
                        // The small thumbnail bitmap is taken before the ShellFile is disposed.
                        ExplorerButton.Content = new Image { Height = 16, Width = 16, Source = sf.Thumbnail.SmallBitmapSource };
                        sf.Dispose();
                    }
                }
                // Starts disabled until a current folder that is a directory is set.
                ExplorerButton.IsEnabled = false;
            }
        }

        private void UpToParentButton_Click(object sender, RoutedEventArgs e)
        {
            if (UpToCommand != null)
            {
                // Executed with no parameter; what going up means is left to the bound command.
                UpToCommand.Execute(null);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!MyTools.IsInDesignMode(this))
            {
                // Bound in code at load rather than in XAML because the model exists only outside
                // design mode.
                MyToolBar.SetBinding(ItemsControl.ItemsSourceProperty, new Binding { Source = _bookmark.Items });
            }
        }

        #endregion Methods
    }
}

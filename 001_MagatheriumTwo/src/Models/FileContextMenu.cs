/*
 * Builds and drives a WPF right-click menu for a file list, pulling the current folder, the file
 * items and the other window's folder through delegates the host assigns. The host calls one of
 * the three Create*Menu builders once, which appends fixed items and hooks ContextMenu_Opened.
 * Each opening reloads the folder's FolderProperty into _fp, rebuilds the Transfer submenu, syncs
 * the grouping radios from _fp, and shows or hides the other-window item. Item handlers read the
 * selection via GetFiles at click time, so the menu always acts on the current selection rather
 * than a snapshot. Moves run on a background task, and TransferFiles uses a flag to ignore repeat
 * clicks.
 */
using MSAPI = Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.IO;
using MagatheriumTwo.Views;
using IoLib;
using System.Diagnostics;

namespace MagatheriumTwo.Models
{
    class FileContextMenu
    {
		ContextMenu _ContextMenu = new ContextMenu();
		/// <summary>
		/// Re-entry guard for TransferFiles: true from the first accepted click until about 100 ms
		/// after the move is started, so overlapping clicks are dropped.
		/// </summary>
		bool chtransfer;
        MenuItem AnotherWindowMenu;
        MenuItem CopyFilenameToClipBoardMenu;
		MenuItem CopyFullnameToClipBoardMenu;
		MenuItem CopyMenu;
		MenuItem CreateFolderMenu;
		MenuItem CutMenu;
		MenuItem DeleteMenu;
		MenuItem ExplorerMenu;
		/// <summary>
		/// Set from GetFolder on each opening; handlers call GetFolder again at click time instead
		/// of reading this.
		/// </summary>
		string folder;
		MenuItem PasteMenu;
		RadioButton RadioGroup_Date;
		RadioButton RadioGroup_ItemType;
		RadioButton RadioGroup_No;
		RadioButton RadioGroup_Size;
		MenuItem RenameMenu;
		/// <summary>
		/// Property object for the current folder, reloaded on every opening; the grouping handlers
		/// write GroupMode into it and do nothing while it is null.
		/// </summary>
		FolderProperty _fp;
		MenuItem ThumnbnailReloadMenu;
		public event EventHandler GroupModeChanged;
		public event EventHandler ItemTransfared;
		public Action AnalizeRequest { get; set; }
        public ContextMenu ContextMenu
        {
            get { return _ContextMenu; }
            set
            {
                if (_ContextMenu != value)
                {
                    _ContextMenu = value;
                }
            }
        }

		/// <summary>
		/// Must be assigned before the menu opens or is clicked; the Opened handler and most item
		/// handlers call GetFolder and GetFiles without null checks.
		/// </summary>
		public Func<string> GetAnotherWindowFolder { get; set; } = null;
        public Func<FileItemBase[]> GetFiles { get; set; } = null;
		public Func<string> GetFolder { get; set; } = null;
		static object lctransfer = new object();
		/// <summary>
		/// Created once and kept, so its child list can be cleared and rebuilt on every opening by
		/// CreateTransferFileMenu.
		/// </summary>
		MenuItem TransferItem = new MenuItem() { Header = "Transfer" };
		/// <summary>
		/// Adds a submenu of four radio items, one per FOLDER_GROUP_MODE value; clicking one stores
		/// the mode in _fp and raises GroupModeChanged only when the mode actually changes.
		/// </summary>
		public void CreateGroupMenu()
		{
			var childitem = new MenuItem() { Header = "グループ" };
			// The radio is only an icon: IsHitTestVisible=false sends clicks to the MenuItem, and
			// the shared GroupName makes checking one uncheck the other three.
			MenuItem RadioNoItem = new MenuItem() { Icon = RadioGroup_No = new RadioButton() { HorizontalAlignment = HorizontalAlignment.Center, GroupName = "OptionGroup1", IsHitTestVisible = false, Margin = new Thickness(2) }, Header = "なし"};
			childitem.Items.Add(RadioNoItem);
			RadioNoItem.Click += (sender, e) =>
			{
				if (_fp != null && _fp.GroupMode != FOLDER_GROUP_MODE.No)
				{
					_fp.GroupMode = FOLDER_GROUP_MODE.No;
					GroupModeChanged(this, EventArgs.Empty);
				}
			};
			MenuItem RadioItemItem = new MenuItem() { Icon = RadioGroup_ItemType = new RadioButton() { HorizontalAlignment = HorizontalAlignment.Center, GroupName = "OptionGroup1", IsHitTestVisible = false, Margin = new Thickness(2) }, Header = "種類" };
			childitem.Items.Add(RadioItemItem);
			RadioItemItem.Click += (sender, e) =>
			{
				if (_fp != null && _fp.GroupMode != FOLDER_GROUP_MODE.ItemType)
				{
					_fp.GroupMode = FOLDER_GROUP_MODE.ItemType;
					GroupModeChanged(this, EventArgs.Empty);
				}
			};
			MenuItem RadioSizeItem = new MenuItem() { Icon = RadioGroup_Size = new RadioButton() { HorizontalAlignment = HorizontalAlignment.Center, GroupName = "OptionGroup1", IsHitTestVisible = false, Margin = new Thickness(2) }, Header = "サイズ" };
			childitem.Items.Add(RadioSizeItem);
			RadioSizeItem.Click += (sender, e) =>
			{
				if (_fp != null && _fp.GroupMode != FOLDER_GROUP_MODE.Size)
				{
					_fp.GroupMode = FOLDER_GROUP_MODE.Size;
					GroupModeChanged(this, EventArgs.Empty);
				}
			};
			MenuItem RadioDateItem = new MenuItem() { Icon = RadioGroup_Date = new RadioButton() { HorizontalAlignment = HorizontalAlignment.Center, GroupName = "OptionGroup1", IsHitTestVisible = false, Margin = new Thickness(2) }, Header = "日付" };
			childitem.Items.Add(RadioDateItem);
			RadioDateItem.Click += (sender, e) =>
			{
				if (_fp != null && _fp.GroupMode != FOLDER_GROUP_MODE.Date)
				{
					_fp.GroupMode = FOLDER_GROUP_MODE.Date;
					GroupModeChanged(this, EventArgs.Empty);
				}
			};
			ContextMenu.Items.Add(childitem);
			// Default display until the first opening, when ContextMenu_Opened checks the radio
			// that matches the stored mode.
			RadioGroup_No.IsChecked = true;
		}

		public void CreateMetroMenu()
		{
			// The empty subscription keeps GroupModeChanged non-null, so the radio handlers can
			// invoke it directly without a null check.
			GroupModeChanged += (sender, e) =>
			{

			};
			// Call one builder once per instance; a second call would append duplicate items and
			// attach ContextMenu_Opened a second time.
			CreateExplorerMenu();
			CreateCreateFolderMenu();
			CreateTrimingMenu();
			CreateCopyFilenameToClipBoard();
			CreateCopyFullnameToClipBoard();
			ContextMenu.Items.Add(new Separator());
			CreateRenameMenu();
			CreateThumnbnailReloadMenu();
			ContextMenu.Items.Add(new Separator());
			CreateAnotherWindowMenu();
			ContextMenu.Items.Add(TransferItem);
			ContextMenu.Items.Add(new Separator());
			CreateCopyMenu();
			CreateCutMenu();
			CreateDeleteMenu();
			CreatePasteMenu();
			ContextMenu.Opened += ContextMenu_Opened;
		}

		/// <summary>
		/// Same layout as the other builders plus the grouping submenu, and without the thumbnail
		/// reload item.
		/// </summary>
		public void CreateNormalMenu()
		{
			GroupModeChanged += (sender, e) =>
			{

			};
			CreateExplorerMenu();
			CreateCreateFolderMenu();
			CreateTrimingMenu();
			CreateGroupMenu();
			CreateCopyFilenameToClipBoard();
			CreateCopyFullnameToClipBoard();
			ContextMenu.Items.Add(new Separator());
			CreateRenameMenu();
			ContextMenu.Items.Add(new Separator());
			CreateAnotherWindowMenu();
			ContextMenu.Items.Add(TransferItem);
			ContextMenu.Items.Add(new Separator());
			CreateCopyMenu();
			CreateCutMenu();
			CreateDeleteMenu();
			CreatePasteMenu();
			ContextMenu.Opened += ContextMenu_Opened;
		}

		public void CreateTransferMenu()
		{
			GroupModeChanged += (sender, e) =>
			{

			};
			CreateExplorerMenu();
			CreateCreateFolderMenu();
			CreateTrimingMenu();
			CreateCopyFilenameToClipBoard();
			CreateCopyFullnameToClipBoard();
			ContextMenu.Items.Add(new Separator());
			CreateRenameMenu();
			ContextMenu.Items.Add(new Separator());
			CreateAnotherWindowMenu();
			ContextMenu.Items.Add(TransferItem);
			ContextMenu.Items.Add(new Separator());
			CreateCopyMenu();
			CreateCutMenu();
			CreateDeleteMenu();
			CreatePasteMenu();
			ContextMenu.Opened += ContextMenu_Opened;
		}

		public void CreateTrimingMenu()
		{
			MenuItem trimmingMenu = new MenuItem() { Header = "サブタイトルをトリミング" };
			trimmingMenu.Click += (sender, e) =>
			{
				// Only selected FileItem entries whose Kind is VIDEO are renamed; folders and
				// other kinds are skipped.
				foreach (var item in GetFiles().OfType<FileItem>().Where(x=>x.Kind == KIND.VIDEO && x.IsSelected))
				{
					item.CreateTrimingName();
				}
				// Runs after all renames so the host re-analyses once, not once per file.
				if(AnalizeRequest != null)
				{ AnalizeRequest(); }
			};
			ContextMenu.Items.Add(trimmingMenu);
		}

        private async void AnotherWindowMenu_Click(object sender, RoutedEventArgs e)
        {
            // Closes the menu before work starts so the menu does not stay open while the move
            // runs.
            ContextMenu.IsOpen = false;
            if(GetAnotherWindowFolder != null && GetAnotherWindowFolder()!="")
            {
                var files = GetFiles().Where(x => x.IsSelected).Select(x => x.FullName).ToArray();
                if (files != null && files.Length != 0)
                {
                    // The move is started but not awaited, so the LastTransferTime stamp below can
                    // be set before the move finishes.
                    Task.Factory.StartNew(() =>
                    {
                        FileOperation.Move(files, GetAnotherWindowFolder());
                    });

                    var destProperty = await FolderPropertyManager.Get(GetAnotherWindowFolder());
                    if (destProperty != null)
                    {
                        destProperty.LastTransferTime = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on every opening: reloads _fp, rebuilds the Transfer submenu for the current
        /// folder, then syncs the radios. RadioGroup_No is null when no grouping submenu was built,
        /// and that step is skipped.
        /// </summary>
        async void ContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			folder = GetFolder();
			_fp = await FolderPropertyManager.Get(folder);
			CreateTransferFileMenu();
			if (RadioGroup_No != null && _fp != null)
			{
				switch (_fp.GroupMode)
				{
					case FOLDER_GROUP_MODE.No:
						RadioGroup_No.IsChecked = true;
						break;
					case FOLDER_GROUP_MODE.ItemType:
						RadioGroup_ItemType.IsChecked = true;
						break;
					case FOLDER_GROUP_MODE.Size:
						RadioGroup_Size.IsChecked = true;
						break;
					case FOLDER_GROUP_MODE.Date:
						RadioGroup_Date.IsChecked = true;
						break;
					default:
						break;
				}
			}
            // The item shows only when another window supplies a non-empty folder different from
            // this one; moving into the same folder is never offered.
            AnotherWindowMenu.Visibility = (AnotherWindowMenu != null && GetAnotherWindowFolder != null && GetAnotherWindowFolder() != "" && GetFolder() != GetAnotherWindowFolder()) ? Visibility.Visible : Visibility.Collapsed;
		}

        void CreateAnotherWindowMenu()
        {
            AnotherWindowMenu = new MenuItem()
            {
                Icon = new Image()
                {
                    Height = 16,
                    Width = 16,
                    Source = new BitmapImage(new Uri("/Images/Small/next.png", UriKind.RelativeOrAbsolute))
                },
                Header = "他のWindowへ移動",
            };
            AnotherWindowMenu.Click += AnotherWindowMenu_Click;
            ContextMenu.Items.Add(AnotherWindowMenu);
        }

        void CreateCopyFilenameToClipBoard()
		{
			CopyFilenameToClipBoardMenu = new MenuItem()
			{
				Header = "クリップボードにファイル名をコピー",
			};
			CopyFilenameToClipBoardMenu.Click += (sender, e) =>
			{
				// Only the first selected item is used, and its name goes to the clipboard without
				// the extension; for example "clip.mp4" copies as "clip".
				var selected = GetFiles().FirstOrDefault(x => x.IsSelected);
				if (selected != null)
				{
					Clipboard.SetText(selected.FilenameWithoutExtension);
				}
			};
			ContextMenu.Items.Add(CopyFilenameToClipBoardMenu);
		}
		void CreateCopyFullnameToClipBoard()
		{
			CopyFullnameToClipBoardMenu = new MenuItem()
			{
				Header = "クリップボードにフルパスをコピー",
			};
			CopyFullnameToClipBoardMenu.Click += (sender, e) =>
			{
				// Copies the path of the current folder, not of any selected item.
				Clipboard.SetText(GetFolder());
			};
			ContextMenu.Items.Add(CopyFullnameToClipBoardMenu);
		}
		void CreateCopyMenu()
		{
			CopyMenu = new MenuItem()
			{
				Icon = new Image()
				{
					Height = 16,
					Width = 16,
					Source = new BitmapImage(new Uri("/Images/Small/Copy.png", UriKind.RelativeOrAbsolute))
				},
				Header = "Copy"
			};
			CopyMenu.Click += (sender, e) =>
			{
				// Paths that no longer exist on disk are dropped first; if none remain, the
				// clipboard is left untouched.
				var files = GetFiles().Where(x=>x.IsSelected).Where(x => Directory.Exists(x.FullName) || File.Exists(x.FullName)).Select(x => x.FullName).ToArray();
				if (files.Length > 0)
				{
					ClipboardOperation.Copy(files);
				}
			};
			ContextMenu.Items.Add(CopyMenu);
		}
		void CreateCreateFolderMenu()
		{
			CreateFolderMenu = new MenuItem()
			{
				Icon = new Image()
				{
					Height = 16,
					Width = 16,
					Source = new BitmapImage(new Uri("/Images/Small/NewFolder.png", UriKind.RelativeOrAbsolute))
				},
				Header = "新規フォルダ"
			};
			CreateFolderMenu.Click += (sender, e) =>
			{
				// A selected item's Filename seeds the new-folder dialog; with no selection the
				// dialog starts empty. Nothing opens if the current folder is missing.
				var selected = GetFiles().FirstOrDefault(x => x.IsSelected);
				var thisfolder = GetFolder();
				if (Directory.Exists(thisfolder))
				{
					if (selected != null)
					{
						var cf = new CreateFolder(thisfolder,selected.Filename);
						cf.ShowDialog();
					}
					else
					{
						var cf = new CreateFolder(thisfolder,"");
						cf.ShowDialog();
					}
				}
			};
			ContextMenu.Items.Add(CreateFolderMenu);
		}
		void CreateCutMenu()
		{
			CutMenu = new MenuItem()
			{
				Icon = new Image()
				{
					Height = 16,
					Width = 16,
					Source = new BitmapImage(new Uri("/Images/Small/Cut.png", UriKind.RelativeOrAbsolute))
				},
				Header = "Cut"
			};
			CutMenu.Click += (sender, e) =>
			{
				var files = GetFiles().Where(x => x.IsSelected).Where(x => Directory.Exists(x.FullName) || File.Exists(x.FullName)).Select(x => x.FullName).ToArray();
				if (files.Length > 0)
				{
					ClipboardOperation.Move(files);
				}
			};
			ContextMenu.Items.Add(CutMenu);
		}
		void CreateDeleteMenu()
		{
			DeleteMenu = new MenuItem()
			{
				Icon = new Image()
				{
					Height = 16,
					Width = 16,
					Source = new BitmapImage(new Uri("/Images/Small/DeleteRed.png", UriKind.RelativeOrAbsolute))
				},
				Header = "Delete"
			};
			DeleteMenu.Click += (sender, e) =>
			{
				var files = GetFiles().Where(x => x.IsSelected).Where(x => Directory.Exists(x.FullName) || File.Exists(x.FullName)).Select(x => x.FullName).ToArray();
				if (files.Length > 0)
				{
					FileOperation.Delete(files);
				}
			};
			ContextMenu.Items.Add(DeleteMenu);
		}
		void CreateExplorerMenu()
		{
			ExplorerMenu = new MenuItem();
			ExplorerMenu.Header = "Explorerで開く";
			// The icon is taken from the Windows explorer.exe shell thumbnail; if that file is
			// absent the item simply has no icon.
			string explorer = System.IO.Path.Combine(Environment.GetEnvironmentVariable("windir"), "explorer.exe");
			if (File.Exists(explorer))
			{
				using (MSAPI.ShellFile sf = MSAPI.ShellFile.FromFilePath(explorer))
				{
					if (sf != null)
					{
						ExplorerMenu.Icon = new Image()
						{
							Height = 16,
							Width = 16,
							Source = sf.Thumbnail.SmallBitmapSource
						};
					}
				}
			}
			ExplorerMenu.Click += (sender, e) =>
			{
				var thisfolder = GetFolder();
				if (Directory.Exists(thisfolder))
				{
					// The folder is wrapped in quotes so paths containing spaces reach "/e," as
					// one argument.
					Process.Start("EXPLORER.EXE", "/e,\"" + thisfolder + "\"");
				}
			};
			ContextMenu.Items.Add(ExplorerMenu);
		}
		void CreatePasteMenu()
		{
			PasteMenu = new MenuItem()
			{
				Icon = new Image()
				{
					Height = 16,
					Width = 16,
					Source = new BitmapImage(new Uri("/Images/Small/Paste.png", UriKind.RelativeOrAbsolute))
				},
				Header = "Paste"
			};
			PasteMenu.Click += (sender, e) =>
			{
				// Pastes into the current folder only if it exists; ClipboardOperation decides
				// whether the clipboard content is copied or moved.
				if (Directory.Exists(GetFolder()))
				{
					ClipboardOperation.Paste(GetFolder());
				}
			};
			ContextMenu.Items.Add(PasteMenu);
		}
		void CreateRenameMenu()
		{
			RenameMenu = new MenuItem()
			{
				Icon = new Image()
				{
					Height = 16,
					Width = 16,
					Source = new BitmapImage(new Uri("/Images/Small/textfield_rename.png", UriKind.RelativeOrAbsolute))
				},
				Header = "名前の変更"
			};
			RenameMenu.Click += (sender, e) =>
			{
				// ToArray snapshots the selection first, so renames made by one dialog cannot
				// disturb the loop; dialogs open modally one after another.
				foreach (var item in GetFiles().Where(x => x.IsSelected).ToArray())
				{
					RenameDialog renameDialog = new RenameDialog(item.FullName);
					renameDialog.ShowDialog();
				}
			};
			ContextMenu.Items.Add(RenameMenu);
		}
		void CreateThumnbnailReloadMenu()
		{
			ThumnbnailReloadMenu = new MenuItem()
			{
				Header = "画像をリロード",
			};
			ThumnbnailReloadMenu.Click += (sender, e) =>
			{
				GetFiles().Where(x => x.IsSelected).ForEach(x => x.ReloadThumbnail());
			};
			ContextMenu.Items.Add(ThumnbnailReloadMenu);
		}
		void CreateTransferFileMenu()
		{
			// The old ShellMenuItem children are disposed before Clear, because the submenu is
			// rebuilt on each opening and would otherwise leave them undisposed.
			TransferItem.Items.OfType<ShellMenuItem>().ForEach(x => x.Dispose());
			TransferItem.Items.Clear();
			// With a missing current folder the submenu is left empty and disabled.
			if (Directory.Exists(GetFolder()))
			{
				TransferItem.IsEnabled = true;
				// Entry order is parent folder, the subfolders in the current listing, the home
				// folder if it exists, then the Videos library, with separators between groups.
				TransferItem.Items.Add(new ShellMenuItem()
				{
					Shell = MSAPI.ShellObject.FromParsingName(GetFolder()).Parent,
					ClickCommand = (so) =>
					{
						if (Directory.Exists(so.ParsingName))
						{
							TransferItem.IsSubmenuOpen = false;
							TransferFiles(so);
						}
						// After any click, expanded entries are collapsed so the next opening
						// starts folded.
						TransferItem.Items.OfType<ShellMenuItem>().ForEach(x => x.IsExpand = false);
					},
					header = "親フォルダ"
				});
				TransferItem.Items.Add(new Separator());
				// Subfolder entries come from FolderItem objects in the current listing; a folder
				// whose Shell is null gets no entry.
				if (GetFiles().OfType<FolderItem>().Any())
				{
					foreach (var item in GetFiles().OfType<FolderItem>().Select(x => x.Shell))
					{
						if (item != null)
						{
							TransferItem.Items.Add(new ShellMenuItem()
							{
                                Shell = MSAPI.ShellObject.FromParsingName(item.ParsingName),
                                ClickCommand = (so) =>
                                {
                                    if (Directory.Exists(so.ParsingName))
                                    {
                                        TransferItem.IsSubmenuOpen = false;
                                        TransferFiles(so);
                                    }
                                    TransferItem.Items.OfType<ShellMenuItem>().ForEach(x => x.IsExpand = false);
                                },
								header = item.Name
							});
						}
					}
					TransferItem.Items.Add(new Separator());
				}
				string home = CommonSetting.HomeFolder;
				if (Directory.Exists(home))
				{
					TransferItem.Items.Add(new ShellMenuItem()
					{
						Shell = MSAPI.ShellObject.FromParsingName(home),
						ClickCommand = (so) =>
						{
							if (Directory.Exists(so.ParsingName))
							{
								TransferItem.IsSubmenuOpen = false;
								TransferFiles(so);
							}
							TransferItem.Items.OfType<ShellMenuItem>().ForEach(x => x.IsExpand = false);
						},
						header = "ホーム"
					});
				}
				TransferItem.Items.Add(new ShellMenuItem()
				{
					Shell = MSAPI.KnownFolders.VideosLibrary as MSAPI.ShellObject,
					ClickCommand = (so) =>
					{
						if (Directory.Exists(so.ParsingName))
						{
							TransferItem.IsSubmenuOpen = false;
							TransferFiles(so);
						}
						TransferItem.Items.OfType<ShellMenuItem>().ForEach(x => x.IsExpand = false);
					},
				});
			}
			else
			{
				TransferItem.IsEnabled = false;
			}
		}

		/// <summary>
		/// Moves the selected items to the chosen folder. It skips a missing or empty destination,
		/// the current folder itself, and selected items whose Mode is サイズ変化.
		/// </summary>
		async void TransferFiles(MSAPI.ShellObject so)
		{
			if (!chtransfer)
			{
				chtransfer = true;
				ContextMenu.IsOpen = false;
				// The short delay lets the menu finish closing before playback is stopped and the
				// move begins.
				await Task.Delay(10);
				string dest = so.ParsingName;
				if (dest.Length > 0 && Directory.Exists(dest) && dest != GetFolder())
				{
					var files = GetFiles().Where(x => x.IsSelected).Where(x => x.Mode != MODE.サイズ変化).Select(x => x.FullName).ToArray();
					if (files.Length > 0)
					{
						// Playback of the files being moved is stopped first, since a file that is
						// still playing could block the move.
						await MainModel.Instance.MediaControlModel.StopIfPlaying(files);
						Task.Factory.StartNew(() =>
						{
							FileOperation.Move(files, dest);
						});
						// The event and the timestamp apply only when neither path is a prefix of
						// the other. For example, current "C:\a" and destination "C:\a\b" match at
						// index 0, so nothing is raised.
						if (GetFolder().IndexOf(dest) != 0 && dest.IndexOf(GetFolder()) != 0)
						{
							string transferred = dest;
							// For a single moved directory, the reported target is its new
							// location. For example, moving "C:\x\Movies" to "D:\y" reports
							// "D:\y\Movies"; otherwise the destination folder is reported.
							if (files.Length == 1 && Directory.Exists(files[0]))
							{
								var dirname = Path.GetFileName(files[0]);
								transferred = Path.Combine(dest,dirname);
							}
							if (ItemTransfared != null)
							{
								// The destination path string is passed as the sender, not this
								// menu.
								ItemTransfared(transferred, EventArgs.Empty);
							}
							var destProperty = await FolderPropertyManager.Get(dest);
							if(destProperty != null)
							{
								destProperty.LastTransferTime = DateTime.Now;
							}
						}
					}
				}
				// The flag stays set for another 100 ms so that extra clicks landing just after
				// the move started are still ignored.
				await Task.Delay(100);
				chtransfer = false;
			}
		}
	}
}

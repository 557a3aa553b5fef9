/*
 * Backs the settings screen. Most properties read and write CommonSetting directly, while the
 * theme color, dark mode and closing-with-video values live in the application's
 * Properties.Settings and are saved as soon as they change. The constructor builds the screen,
 * accent color and video module lists, selects the stored choice in each, and then applies the
 * stored theme. Theme changes go through ChangeAccent, which restyles the application and then
 * raises ThemeChanged and notifies FileManager. Toggling the secondary-display flag raises
 * VideoScreenChanged.
 */
using System;
using System.Collections.Generic;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.Commands;

using System.IO;

using System.Windows.Forms;

using MahApps.Metro;
using MahApps.Metro.Controls;

using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Shell;

using MagatheriumTwo.Models;
using MagatheriumTwo.Constant;

namespace MagatheriumTwo.ViewModels
{
	internal class SettingViewModel : BindableBase
	{
		public class ScreenItem
		{
			public string Header { get; set; }
			public string DeviceName { get; set; }
			public BitmapSource Icon
			{
				get
				{
					return _icon;
				}
			}
			/// <summary>
			/// Each ScreenItem loads its own copy of the monitor image from a relative URI.
			/// </summary>
			BitmapImage _icon = new BitmapImage(new Uri("/Images/Small/monitor.png", UriKind.RelativeOrAbsolute));
		}

		public class VideoModuleItem
		{
			public string Name
			{
				get;
				set;
			}
			public VIDEO_MODULE id
			{
				get;
				set;
			}
		}

		public event EventHandler ThemeChanged;

		public event EventHandler VideoScreenChanged;

		public bool ClosingWithVideo
		{
			get
			{
				return Properties.Settings.Default.ClosingWithVideo;
			}
			set
			{
				// The value is written and saved only on an actual change.
				if (Properties.Settings.Default.ClosingWithVideo != value)
				{
					Properties.Settings.Default.ClosingWithVideo = value;
					Properties.Settings.Default.Save();
				}
			}
		}

		public ObservableCollection<HeaderItem> Colors
		{
			get;
			set;
		}

		public bool DB最適化
		{
			get
			{
				return CommonSetting.DB最適化;
			}
			set
			{
				if (CommonSetting.DB最適化 != value)
				{
					CommonSetting.DB最適化 = value;
				}
			}
		}

		public string FFMpeg
		{
			get
			{
				return CommonSetting.FFMpeg;
			}
			set
			{
				if (CommonSetting.FFMpeg != value)
				{
					CommonSetting.FFMpeg = value;
					OnPropertyChanged(() => FFMpeg);
				}
			}
		}

		public DelegateCommand FFMpegCommand
		{
			get
			{
				return _ffmpeg_command ?? (_ffmpeg_command = new DelegateCommand(FFMpegCommandExecute));
			}
		}

		public bool FilenameEditable
		{
			get
			{
				return CommonSetting.FilenameEditable;
			}
			set
			{
				if (CommonSetting.FilenameEditable != value)
				{
					CommonSetting.FilenameEditable = value;
					OnPropertyChanged(() => FilenameEditable);
				}
			}
		}

		public bool FlvDelete
		{
			get
			{
				return CommonSetting.FlvDelete;
			}
			set
			{
				if (CommonSetting.FlvDelete != value)
				{
					CommonSetting.FlvDelete = value;
					OnPropertyChanged(() => FlvDelete);
				}
			}
		}

		public string HomeFolder
		{
			get
			{
				// A blank stored home folder is replaced by the user's Videos known folder, which
				// is saved on the first read.
				if (string.IsNullOrWhiteSpace(CommonSetting.HomeFolder))
				{
					CommonSetting.HomeFolder = KnownFolders.Videos.ParsingName;
					CommonSetting.Save();
				}

				return CommonSetting.HomeFolder;
			}
			set
			{
				// An empty string is ignored, so the home folder can't be cleared through this
				// setter.
				if (CommonSetting.HomeFolder != value && value.Length != 0)
				{
					CommonSetting.HomeFolder = value;
					OnPropertyChanged("HomeFolder");
				}
			}
		}

		public DelegateCommand HomeFolderCommand
		{
			get
			{
				return _home_folder_command ?? (_home_folder_command = new DelegateCommand(HomeFolderCommandExecute));
			}
		}

		public bool IsFlvCommandReady
		{
			get
			{
				// Derived from FFMpeg, this is true once a non-blank path is set.
				return !string.IsNullOrWhiteSpace(this.FFMpeg);
			}
		}

		public bool IsTagWrite
		{
			get
			{
				return CommonSetting.IsTagWrite;
			}
			set
			{
				if (CommonSetting.IsTagWrite != value)
				{
					CommonSetting.IsTagWrite = value;
					OnPropertyChanged(() => IsTagWrite);
				}
			}
		}

		public List<ScreenItem> ScreenItems
		{
			get
			{
				return _items;
			}
		}

		public int ScreenSelectedIndex
		{
			get
			{
				return _selectedIndex;
			}
			set
			{
				// -1 means nothing is selected. Only a real index writes that screen's device name
				// into CommonSetting.
				if (_selectedIndex == value)
					return;

				_selectedIndex = value;
				if (_selectedIndex != -1)
					CommonSetting.ビデオを表示するディスプレイ = _items[_selectedIndex].DeviceName;

				OnPropertyChanged("ScreenSelectedIndex");
			}
		}

		public HeaderItem SelectedColorItem
		{
			get
			{
				return _selectedColorItem;
			}
			set
			{
				if (_selectedColorItem != value)
				{
					// The first assignment, made while nothing is selected, only stores the item.
					// It raises no notification and leaves the theme alone, so the selection made
					// by InitColor doesn't rewrite the stored theme. Later changes pass the accent
					// name to ThemeColor, whose setter saves and applies it, and then call
					// ChangeAccent.
					if (_selectedColorItem == null)
					{
						_selectedColorItem = value;

						return;
					}

					_selectedColorItem = value;
					OnPropertyChanged("SelectedColorItem");

					ThemeColor = value.Header;

					ChangeAccent();
				}
			}
		}

		public VideoModuleItem SelectedVideoModule
		{
			get
			{
				return _selected_video_module;
			}
			set
			{
				if (_selected_video_module != value)
				{
					_selected_video_module = value;
					OnPropertyChanged(() => SelectedVideoModule);

					// The stored module is written only when it differs from the chosen item's id.
					if (CommonSetting.VideoModule != value.id)
						CommonSetting.VideoModule = value.id;
				}
			}
		}

		public bool ShowMyComputer
		{
			get
			{
				return CommonSetting.ShowMyComputer;
			}
			set
			{
				if (CommonSetting.ShowMyComputer != value)
				{
					CommonSetting.ShowMyComputer = value;
					OnPropertyChanged("ShowMyComputer");
				}
			}
		}

		public string ThemeColor
		{
			get
			{
				return Properties.Settings.Default.ThemeColor;
			}
			set
			{
				// On a change the name is saved to the application settings and applied right away
				// through ChangeAccent.
				if (Properties.Settings.Default.ThemeColor != value)
				{
					Properties.Settings.Default.ThemeColor = value;
					OnPropertyChanged(() => ThemeColor);

					Properties.Settings.Default.Save();

					ChangeAccent();
				}
			}
		}

		public bool ThemeIsDark
		{
			get
			{
				return Properties.Settings.Default.ThemeIsDark;
			}
			set
			{
				if (Properties.Settings.Default.ThemeIsDark != value)
				{
					Properties.Settings.Default.ThemeIsDark = value;
					OnPropertyChanged(() => ThemeIsDark);

					Properties.Settings.Default.Save();

					ChangeAccent();
				}
			}
		}

		public string ThrowKeyword
		{
			get
			{
				return CommonSetting.ThrowWords;
			}
			set
			{
				if (CommonSetting.ThrowWords != value)
				{
					// An empty value is ignored, so the words can't be cleared through this
					// setter.
					if (value.Length != 0)
					{
						CommonSetting.ThrowWords = value;
						OnPropertyChanged("ThrowKeyword");
					}
				}
			}
		}

		public ObservableCollection<VideoModuleItem> VideoModuleItems
		{
			get;
			set;
		}

		public bool ドライブが異なってもムーブする
		{
			get
			{
				return CommonSetting.ドライブが異なってもムーブする;
			}
			set
			{
				if (CommonSetting.ドライブが異なってもムーブする != value)
				{
					CommonSetting.ドライブが異なってもムーブする = value;
					OnPropertyChanged("ドライブが異なってもムーブする");
				}
			}
		}

		public bool ビデオウインドウをセカンダリに表示
		{
			get
			{
				return CommonSetting.Flagビデオウインドウをセカンダリに表示;
			}
			set
			{
				if (CommonSetting.Flagビデオウインドウをセカンダリに表示 != value)
				{
					CommonSetting.Flagビデオウインドウをセカンダリに表示 = value;
					OnPropertyChanged("ビデオウインドウをセカンダリに表示");

					// The event is raised after the flag is stored, so handlers read the new
					// value.
					VideoScreenChanged?.Invoke(this, new EventArgs());
				}
			}
		}

		public string 実行可能ファイル
		{
			get
			{
				return CommonSetting.実行可能ファイル;
			}
			set
			{
				if (CommonSetting.実行可能ファイル != value)
				{
					// Normalizes the space-separated list into lowercase extensions, each with one
					// leading dot and followed by a space. Example: "MP4 .avi  wmv" splits into
					// "MP4", ".avi", "", "wmv". Every dot is stripped and one is added back, and
					// the empty part gives "." and is skipped. The stored value is ".mp4 .avi .wmv
					// " with its trailing space. A part such as "a.b" becomes ".ab".
					if (value.Length != 0)
					{
						var wValues = value.Split(' ');
						var wResult = "";
						foreach (var wValue in wValues)
						{
							var wExt = ("." + wValue.Replace(".", ""));
							if (wExt != ".")
								wResult = wResult + wExt + " ";
						}
						CommonSetting.実行可能ファイル = wResult.ToLower();
						OnPropertyChanged("実行可能ファイル");
					}
				}
			}
		}

		public bool 道連れ転送
		{
			get
			{
				return CommonSetting.道連れ転送;
			}
			set
			{
				if (CommonSetting.道連れ転送 != value)
				{
					CommonSetting.道連れ転送 = value;
					OnPropertyChanged(() => 道連れ転送);
				}
			}
		}

		public bool 二重起動禁止
		{
			get
			{
				return CommonSetting.二重起動禁止;
			}
			set
			{
				if (CommonSetting.二重起動禁止 != value)
				{
					CommonSetting.二重起動禁止 = value;
					OnPropertyChanged("二重起動禁止");
				}
			}
		}

		/// <summary>
		/// Picks the BaseDark or BaseLight app theme from ThemeIsDark and the accent named by
		/// ThemeColor, and applies both to the whole application. It then raises ThemeChanged and
		/// tells FileManager, in that order.
		/// </summary>
		public void ChangeAccent()
		{
			var wTheme = ThemeManager.GetAppTheme(ThemeIsDark ? "BaseDark" : "BaseLight");
			var wAccent = ThemeManager.GetAccent(ThemeColor);
			ThemeManager.ChangeAppStyle(System.Windows.Application.Current, wAccent, wTheme);

			ThemeChanged?.Invoke(this, EventArgs.Empty);

			FileManager.ThemeChangedRecieve();
		}

		/// <summary>
		/// Applies the light base with the current accent. It doesn't change ThemeIsDark, raise
		/// ThemeChanged or notify FileManager.
		/// </summary>
		public void ChangeAccentLight()
		{
			var wTheme = ThemeManager.GetAppTheme("BaseLight");
			var wAccent = ThemeManager.GetAccent(ThemeColor);
			ThemeManager.ChangeAppStyle(System.Windows.Application.Current, wAccent, wTheme);
		}

		public void InitScreenSelect()
		{
			foreach (var wScreen in System.Windows.Forms.Screen.AllScreens)
			{
				// The header is the device name after its last backslash, so "\\.\DISPLAY1" gives
				// "DISPLAY1". When there is no backslash, LastIndexOf returns -1 and the whole
				// name is kept.
				_items.Add(new ScreenItem()
				{
					Header = wScreen.DeviceName.Substring(wScreen.DeviceName.LastIndexOf("\\") + 1),
					DeviceName = wScreen.DeviceName,
				});

				// Selects the screen whose device name matches the stored display.
				if (CommonSetting.ビデオを表示するディスプレイ == wScreen.DeviceName)
					ScreenSelectedIndex = _items.Count - 1;
			}
			// If no screen matched, the first screen is selected, and the setter writes its device
			// name back as the stored display.
			if (this.ScreenSelectedIndex == -1)
				ScreenSelectedIndex = 0;
		}

		private DelegateCommand _ffmpeg_command;
		private DelegateCommand _home_folder_command;
		private VideoModuleItem _selected_video_module = null;
		private HeaderItem _selectedColorItem;
		private List<ScreenItem> _items = new List<ScreenItem>();
		private int _selectedIndex = -1;

		/// <summary>
		/// The lists are built and their stored choices selected before ChangeAccent applies the
		/// stored theme. No handler can be attached to ThemeChanged before the constructor returns,
		/// so this first call only restyles the application and notifies FileManager.
		/// </summary>
		public SettingViewModel()
		{
			this.InitScreenSelect();
			this.InitColor();
			this.InitVideoModule();
			this.ChangeAccent();
		}

		private void FFMpegCommandExecute()
		{
			var wDialog = new CommonOpenFileDialog();
			wDialog.Title = "FFMpeg.exeのPathを設定します";
			wDialog.EnsureReadOnly = false;
			wDialog.AllowNonFileSystemItems = false;
			wDialog.Filters.Add(new CommonFileDialogFilter("実行ファイル", ".exe"));
			// The dialog opens at the current FFMpeg file only when that path exists. Otherwise it
			// uses its own defaults.
			if (!string.IsNullOrEmpty(FFMpeg) && File.Exists(FFMpeg))
			{
				wDialog.DefaultFileName = Path.GetFileName(FFMpeg);
				wDialog.InitialDirectory = System.IO.Path.GetDirectoryName(FFMpeg);
			}
			wDialog.Multiselect = false;
			wDialog.DefaultExtension = ".exe";

			// Assigning through the FFMpeg property stores the path and raises its change
			// notification.
			if (wDialog.ShowDialog() == CommonFileDialogResult.Ok)
				FFMpeg = wDialog.FileName;
		}

		private void HomeFolderCommandExecute()
		{
			var wDialog = new CommonOpenFileDialog();
			wDialog.Title = "ホームフォルダを設定します";
			wDialog.EnsureReadOnly = true;
			wDialog.IsFolderPicker = true;
			wDialog.AllowNonFileSystemItems = true;
			wDialog.InitialDirectory = HomeFolder;
			wDialog.DefaultDirectory = HomeFolder;
			var wTmp = HomeFolder;
			var wResult = wDialog.ShowDialog();
			// The home folder is replaced only when the user clicks OK on a folder different from
			// the current one.
			if (wResult == CommonFileDialogResult.Ok && wTmp != wDialog.FileName)
				HomeFolder = wDialog.FileName;
		}

		private void InitColor()
		{
			Colors = new ObservableCollection<HeaderItem>();
			foreach (var wAC in ThemeManager.Accents)
			{
				Colors.Add(new HeaderItem()
				{
					Header = wAC.Name,
					Color = (Color)wAC.Resources["AccentColor"],
				});
			}
			// Selects the accent whose name equals the stored ThemeColor. If none matches,
			// SelectedColorItem stays null.
			foreach (var wColor in Colors)
			{
				if (wColor.Header == ThemeColor)
					SelectedColorItem = wColor;
			}
		}

		private void InitVideoModule()
		{
			VideoModuleItems = new ObservableCollection<VideoModuleItem>();

			// If the stored module matches neither entry, wValue stays null. The setter then sees
			// no change, and nothing is selected.
			VideoModuleItem wValue = null;
			var wModule = new VideoModuleItem() { Name = "DirectShow", id = VIDEO_MODULE.DirectShow, };
			VideoModuleItems.Add(wModule);
			if (CommonSetting.VideoModule == VIDEO_MODULE.DirectShow)
				wValue = wModule;

			wModule = new VideoModuleItem() { Name = "MediaElement", id = VIDEO_MODULE.MediaElement, };
			VideoModuleItems.Add(wModule);
			if (CommonSetting.VideoModule == VIDEO_MODULE.MediaElement)
				wValue = wModule;

			SelectedVideoModule = wValue;
		}

		public class HeaderItem
		{
			public string Header { get; set; }
			public Color Color { get; set; }
			/// <summary>
			/// A new brush is built from Color on every read.
			/// </summary>
			public Brush Brush { get { return new SolidColorBrush(Color); } }
		}
	}
}

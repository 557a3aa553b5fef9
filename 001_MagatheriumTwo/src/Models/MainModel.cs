/*
 * A single shared model that wires two browser panes, a media player and a filer together. The
 * constructor gives each pane a callback that reads the other pane's current folder. Resume and
 * play requests go to the media control. A saved resume point refreshes resume data in both panes
 * and the filer. When one pane transfers files, the other pane keeps retrying until it can open
 * the destination folder. Closing and Dispose shut the parts down.
 */
using MagatheriumTwo.Models;
using MagatheriumTwo.Properties;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MagatheriumTwo.Models
{
	/// <summary>
	/// MainWindowに紐づくモデルデータ
	/// </summary>
	internal class MainModel : IDisposable
	{
		/// <summary>
		/// The instance is created eagerly, and the private constructor keeps it the only one.
		/// </summary>
		private static MainModel _instance = new MainModel();
		public static MainModel Instance
		{
			get { return _instance; }
		}

		private bool disposedValue;
		private BrowserModel _MainBrowserModel = new BrowserModel();
		private MediaControlModel _MediaControlModel = new MediaControlModel();
		private MetroFilerModel _MetroFilerModel = new MetroFilerModel();
		private BrowserModel _SubBrowserModel = new BrowserModel();

		private MainModel()
		{
			MetroFilerModel.PlayFileRequest = (x) =>
			{
				MediaControlModel.PlayFile(x);
			};

			MainBrowserModel.FileContextMenu.ItemTransfared += MainFileContextMenu_ItemTransfared;
			SubBrowserModel.FileContextMenu.ItemTransfared += SubFileContextMenu_ItemTransfared;
			MainBrowserModel.GetAnotherWindowFolder = () =>
			{
				return SubBrowserModel.CurrentFolder;
			};
			SubBrowserModel.GetAnotherWindowFolder = () =>
			{
				return MainBrowserModel.CurrentFolder;
			};

			MainBrowserModel.ResumeStartCallBack = (x) =>
			{
				MediaControlModel.ResumeStart(x);
			};
			SubBrowserModel.ResumeStartCallBack = (x) =>
			{
				MediaControlModel.ResumeStart(x);
			};
			MediaControlModel.ResumePointSaved += MediaControlModel_ResumePointSaved;
		}

		private async void MainFileContextMenu_ItemTransfared(object sender, EventArgs e)
		{
			// 移動
			string folder = sender as string;
			if (folder != null)
			{
				// The destination arrives as sender, and a non-string sender does nothing. The
				// loop tries up to 10 times, one second apart, until the folder exists and GoTo on
				// the sub pane returns non-null. Exceptions just move on to the next try, so
				// giving up after about ten seconds is silent.
				for (int i = 0; i < 10; i++)
				{
					try
					{
						await Task.Delay(1000);
						if (Directory.Exists(folder) && SubBrowserModel.GoTo(folder) != null)
							break;
					}
					catch
					{
						continue;
					}
				}
			}
		}

		public BrowserModel MainBrowserModel
		{
			get { return _MainBrowserModel; }
			set { if (_MainBrowserModel != value) _MainBrowserModel = value; }
		}

		public MediaControlModel MediaControlModel
		{
			get { return _MediaControlModel; }
			set { if (_MediaControlModel != value) _MediaControlModel = value; }
		}

		public MetroFilerModel MetroFilerModel
		{
			get { return _MetroFilerModel; }
			set { if (_MetroFilerModel != value) _MetroFilerModel = value; }
		}

		private void MediaControlModel_ResumePointSaved(object sender, EventArgs e)
		{
			MainBrowserModel.SetResume();
			SubBrowserModel.SetResume();
			MetroFilerModel.SetResume();
		}

		public BrowserModel SubBrowserModel
		{
			get { return _SubBrowserModel; }
		}

		private async void SubFileContextMenu_ItemTransfared(object sender, EventArgs e)
		{
			// 移動
			string folder = sender as string;
			if (folder != null)
			{
				for (int i = 0; i < 10; i++)
				{
					try
					{
						await Task.Delay(1000);
						// This mirrors the main-pane handler: here the main pane opens the folder
						// transferred from the sub pane.
						if (Directory.Exists(folder) && MainBrowserModel.GoTo(folder) != null)
							break;
					}
					catch
					{
						continue;
					}
				}
			}
		}

		public void Closing()
		{
			// Video is stopped only when the user setting asks for it, while the folder watcher
			// and file manager are shut down in every case.
			if (Settings.Default.ClosingWithVideo)
			{
				MediaControlModel.Close();
			}
			FolderWatcher.Instance.Dispose();
			FileManager.Closing();
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// disposedValue turns repeated calls into no-ops, and child models are disposed only when
		/// disposing is true.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					_MainBrowserModel.Dispose();
					_SubBrowserModel.Dispose();
					_MetroFilerModel.Dispose();
					_MediaControlModel.Dispose();
				}

				disposedValue = true;
			}
		}
	}
}

/*
 * Drives one file-browser pane: setting CurrentShell (directly or through SelectedFolderNode)
 * schedules LoadFolder, which fills Files from FileManager's stored items, adds shell objects not
 * yet listed, drops stale entries and then requests an analysis. Analysis is debounced through
 * AnalizeTimer; its tick renumbers episodes, flags duplicate and missing numbers, fills
 * FolderInformation and FolderStatus, rebuilds the resume text and raises AnalizeComplete. Files
 * is shared with WPF bindings through collection synchronization, and the code here takes LcFiles
 * before touching it. Only one load runs at a time: a new one cancels the old and waits until the
 * old one's finally block sets cancelSrc to null. Every constructed instance is kept in a static
 * list so a pane can reach another pane.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using MagatheriumTwo.Constant;
using MagatheriumTwo.Converters;
using MagatheriumTwo.ViewModels;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using Microsoft.WindowsAPICodePack.Shell;

namespace MagatheriumTwo.Models
{
	/// <summary>
	/// Browser pane model; FilesCollectionView wraps the base class's Files collection and supplies
	/// sorting, grouping and live sorting for the grid.
	/// </summary>
	class BrowserModel : BrowserModelBase
	{
		#region メンバー

		/// <summary>
		/// When true, LoadFolder shuffles stored lists shorter than 20 items and pauses more often
		/// while adding them.
		/// </summary>
		public bool IsShuffle = false;
		//メインプログラム用インスタンス配列
		private static List<BrowserModel> _models = new List<BrowserModel>();

		//ファイルリストの並び替え
		protected FileItemSorter _sorter;
		//検索キャンセル用
		protected CancellationTokenSource cancelSrc;
		//ファイルリストのソート用
		protected ListCollectionView FilesCollectionView;

		#endregion

		#region  プロパティ

		//カレントフォルダのShellオブジェクト
		private ShellContainer _CurrentShell;
		//リサイズ要求用
		private InteractionRequest<Notification> _ColumnAdjustRequest = new InteractionRequest<Notification>();
		//フォルダ情報
		private string _FolderInformation;
		//フォルダ情報
		private FolderProperty _FolderProperty;
		//フォルダステータス
		private FOLDER_STATUS _FolderStatus;
		//ファイルコンテキストメニュー
		private FileContextMenu _FileContextMenu = new FileContextMenu();
		//グループモード
		private FOLDER_GROUP_MODE _group_mode;
		//再生中データ情報
		private string _ResumeInformation = "";
		//最後に読み込んだファイル
		private FileItem _ResumeItem;
		//最後の読み込みアイテム時間
		private TimeSpan _ResumeTime = TimeSpan.Zero;
		//再生中カレントフォルダのFolderNode
		private FolderNode _SelectedFolderNode;
		//フォルダツリー
		private FolderTreeModel _treeModel = new FolderTreeModel();
		//話数分析用タイマー
		private DispatcherTimer AnalizeTimer;

		/// <summary>
		/// Raised at the end of every analysis tick, including ticks whose analysis threw and was
		/// logged.
		/// </summary>
		public event EventHandler AnalizeComplete;

		/// <summary>
		/// Raised by LoadFolder after a load that was not cancelled, and on demand through
		/// FolderLoadedRequest.
		/// </summary>
		public event EventHandler FolderLoaded;

		//ファイル名の一括変更が可能か
		public bool CanRename
		{
			// True as soon as any FileItem in Files reports CanRename; folders and other item
			// kinds are ignored.
			get
			{
				// The scan runs under LcFiles so a load adding or clearing items cannot change the
				// collection mid-enumeration.
				lock (LcFiles)
				{
					if (Files == null)
					{
						return false;
					}
					foreach (FileItem item in Files.OfType<FileItem>())
					{
						if (item.CanRename)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		public InteractionRequest<Notification> ColumnAdjustRequest
		{
			get { return _ColumnAdjustRequest; }
			set { SetProperty(ref _ColumnAdjustRequest, value); }
		}

		/// <summary>
		/// Empty string when no shell is set; LoadFolder treats an empty value as nothing to load.
		/// </summary>
		public string CurrentFolder
		{
			get
			{
				if (CurrentShell != null)
				{
					return CurrentShell.ParsingName;
				}
				return "";
			}
		}

		public ShellContainer CurrentShell
		{
			get { return _CurrentShell; }
			set
			{
				// Only a real change of shell has an effect; setting the same container again does
				// not reload.
				if (SetProperty(ref _CurrentShell, value))
				{
					// The size check of the previous folder is stopped so it does not keep running
					// against the folder being replaced.
					sizechechTimer.Stop();
					if (value != null)
					{
						// The load is queued on the UI dispatcher instead of being called inline,
						// so the setter returns before loading begins.
						Application.Current.Dispatcher.BeginInvoke(new Action(() =>
						{ LoadFolder(); }));
					}
				}
			}
		}

		public FileContextMenu FileContextMenu
		{
			get { return _FileContextMenu; }
			set { SetProperty(ref _FileContextMenu, value); }
		}

		public string FolderInformation
		{
			get { return _FolderInformation; }
			set { SetProperty(ref _FolderInformation, value); }
		}

		public ObservableCollection<FolderNode> FolderNodes
		{
			get { return _treeModel.Nodes; }
		}

		public FolderProperty FolderProperty
		{
			get { return _FolderProperty; }
			set { SetProperty(ref _FolderProperty, value); }
		}

		public FOLDER_STATUS FolderStatus
		{
			get { return _FolderStatus; }
			set { SetProperty(ref _FolderStatus, value); }
		}

		public FolderTreeModel FolderTreeModel
		{
			get { return _treeModel; }
		}


		/// <summary>
		/// Changing the mode rebuilds the view's group description: one PropertyGroupDescription
		/// for Size, Date or ItemType, none for No.
		/// </summary>
		public FOLDER_GROUP_MODE GroupMode
		{
			get { return _group_mode; }
			set
			{
				if (_group_mode != value)
				{
					// Live sorting is switched off while the groups are rebuilt and switched back
					// on afterwards, followed by a full Refresh.
					FilesCollectionView.IsLiveSorting = false;
					_group_mode = value;
					// Without a shell or folder property the mode is stored but the existing
					// groups are left as they are.
					if (CurrentShell != null && FolderProperty != null)
					{
						switch (_group_mode)
						{
							case FOLDER_GROUP_MODE.No:
								FilesCollectionView.GroupDescriptions.Clear();
								break;

							case FOLDER_GROUP_MODE.Size:
								FilesCollectionView.GroupDescriptions.Clear();
								FilesCollectionView.GroupDescriptions.Add(new PropertyGroupDescription("FileSizeGroup"));
								break;

							case FOLDER_GROUP_MODE.Date:
								FilesCollectionView.GroupDescriptions.Clear();
								FilesCollectionView.GroupDescriptions.Add(new PropertyGroupDescription("FileDateGroup"));
								break;

							case FOLDER_GROUP_MODE.ItemType:
								FilesCollectionView.GroupDescriptions.Clear();
								FilesCollectionView.GroupDescriptions.Add(new PropertyGroupDescription("Description"));
								break;
						}
					}
					FilesCollectionView.IsLiveSorting = true;
					FilesCollectionView.Refresh();
				}
			}
		}

		public string ResumeInformation
		{
			get { return _ResumeInformation; }
			set { SetProperty(ref _ResumeInformation, value); }
		}

		public FileItem ResumeItem
		{
			get { return _ResumeItem; }
			set { SetProperty(ref _ResumeItem, value); }
		}

		public Action<string> ResumeStartCallBack { get; set; }

		public TimeSpan ResumeTime
		{
			get { return _ResumeTime; }
			set { SetProperty(ref _ResumeTime, value); }
		}

		public FolderNode SelectedFolderNode
		{
			get { return _SelectedFolderNode; }
			set
			{
				if (SetProperty(ref _SelectedFolderNode, value))
				{
					// Selecting a tree node moves the pane to that node's shell, which in turn
					// schedules LoadFolder through the CurrentShell setter.
					CurrentShell = value.Shell;
				}
			}
		}

		#endregion

		public BrowserModel()
		{
			try
			{
				//話数分析用
				AnalizeTimer = new DispatcherTimer();
				// Each call to Analize restarts this 50 ms countdown, so a burst of requests
				// produces a single tick.
				AnalizeTimer.Interval = TimeSpan.FromMilliseconds(50);
				AnalizeTimer.Tick += AnalizeTimer_Tick;
				// Lets Files be changed off the UI thread; WPF takes LcFiles itself whenever it
				// reads the collection for binding.
				BindingOperations.EnableCollectionSynchronization(Files, LcFiles);

				//ファイル情報リストのソート用
				FilesCollectionView = CollectionViewSource.GetDefaultView(Files) as ListCollectionView;
				// Sorting goes through FileItemSorter, whose SortMode LoadFolder resets to 通常
				// after every load.
				FilesCollectionView.CustomSort = _sorter = new FileItemSorter();
				FilesCollectionView.IsLiveSorting = true;

				//コンテキストメニュー
				FileContextMenu.CreateNormalMenu();
				FileContextMenu.GetFiles = () => GetFiles();
				FileContextMenu.GetFolder = () => (CurrentShell != null) ? CurrentShell.ParsingName : "";
				FileContextMenu.GroupModeChanged += FileContextMenu_GroupModeChanged;
				FileContextMenu.AnalizeRequest = () => { Analize(); };
			}
			catch (Exception ex)
			{
				// A failure here is only logged, so the instance may be used with a partly built
				// view or menu.
				_logger.Error(ex);
			}

			// The registration happens outside the try, so the instance is listed even if the
			// setup above failed.
			_models.Add(this);

			// Gives the context menu the other window's folder only when that delegate is set and
			// the folder exists on disk; otherwise an empty string.
			FileContextMenu.GetAnotherWindowFolder = () => GetAnotherWindowFolder != null && Directory.Exists(GetAnotherWindowFolder()) ? GetAnotherWindowFolder() : "";
		}


		/// <summary>
		/// Returns the first registered instance other than the one passed in, or null when no
		/// other instance has been constructed.
		/// </summary>
		public static BrowserModel AnotherInstance(BrowserModel model)
		{
			return _models.FirstOrDefault(x => x != model);
		}

		/// <summary>
		/// 話数分析開始
		/// 短時間で連続して発生させても、最後の要求から50ms後に一度だけ実行される
		/// </summary>
		public override void Analize()
		{
			AnalizeTimer.Stop();
			AnalizeTimer.Start();
		}

		//親ノードを開く
		public void GoBack()
		{
			if (SelectedFolderNode != null && SelectedFolderNode.Parent != null)
			{
				SelectedFolderNode.Parent.IsSelected = true;
			}
		}

		//たどれるかぎりディレクトリをたどり選択状態にする
		public FolderNode GoTo(string folder)
		{
			return _treeModel.Goto(folder);
		}

		//フォルダを表示
		public async void LoadFolder(bool isReload = false)
		{
			// The progress ring is cleared in the finally block, so it is turned off on every exit
			// path, including the early return.
			MainViewModel.Instance.ProgressRing = true;
			WatcherStop();
			try
			{
				// A load already running is cancelled, and this call polls every 10 ms until that
				// load's finally block sets cancelSrc to null.
				if (cancelSrc != null)
				{
					cancelSrc.Cancel();
					while (cancelSrc != null)
					{
						await Task.Delay(10);
					}
				}

				cancelSrc = new CancellationTokenSource();
				ClearResumeData();
				//データグリッドをクリア
				FilesCollectionView.IsLiveSorting = false;
				lock (LcFiles)
				{
					Files.Clear();
				}
				FolderProperty = null;
				// With no folder the method returns with an empty list; the finally block still
				// updates the title and clears the progress ring.
				if (CurrentFolder.Length == 0)
				{
					return;
				}
				string folder = CurrentFolder;
				FolderProperty = await FolderPropertyManager.Get(folder);
				if (FolderProperty != null)
				{
					GroupMode = FolderProperty.GroupMode;
				}
				// n starts at 1 and is tested before it is incremented, so without shuffle the 10
				// ms pause that lets the UI catch up comes after the 15th, 30th and later items.
				int n = 1;
				var list = await FileManager.GetFromDB(folder);
				if (IsShuffle && list.Count < 20)
				{
					list = MyTools.Shuffle(list);
				}
				foreach (FileItemBase item in list)
				{
					item.Folder = folder;
					lock (LcFiles)
					{
						Files.Add(item);
					}
					if (IsShuffle)
					{
						if (n++ % 3 == 0)
						{
							await Task.Delay(10);
							continue;
						}
					}
					if (n++ % 15 == 0)
					{
						await Task.Delay(10);
					}
				}


				await Task.Delay(10);
				//もう一度、ShellObject列挙(高速スキップ後)
				//グリッドと比較、無いファイルだけノードに登録
				List<ShellObject> shellobjects = new List<ShellObject>();
				// Shell objects that no stored item accepts through CheckTimeStamp are collected
				// as new entries to be added below.
				foreach (ShellObject so in CurrentShell.ToArray())
				{
					lock (LcFiles)
					{
						if (!Files.Any((x) => x.CheckTimeStamp(so)))
						{
							shellobjects.Add(so);
						}
					}
				}
				//グリッドにあって列挙されていないファイルは削除
				FileItemBase[] removeitems = null;
				lock (LcFiles)
				{
					// Items still in LOADED status are removed both from FileManager and from
					// Files.
					removeitems = Files.Where((x) => x.Status == FILESTATUS.LOADED).ToArray();
				}
				if (removeitems != null && removeitems.Count() > 0)
				{
					FileManager.Remove(removeitems);
					lock (LcFiles)
					{
						removeitems.ForEach(x => Files.Remove(x));
					}
				}

				//上書き再生成
				if (isReload)
				{
					// A reload rebuilds each FileItem from a fresh ShellObject for its path.
					lock (LcFiles)
					{
						Files.OfType<FileItem>().ToArray().ForEach(x =>
						{
							x.Update(ShellObject.FromParsingName(x.FullName));
						});
					}
				}

				// Cancellation surfaces as OperationCanceledException, which is caught silently;
				// the finally block still runs.
				cancelSrc.Token.ThrowIfCancellationRequested();
				bool cancel = false;
				foreach (ShellObject so in shellobjects)
				{
					// New entries are created one at a time with a 10 ms pause, and cancellation
					// is checked after each one.
					var item = await FileManager.Add(so);
					lock (LcFiles)
					{
						Files.Add(item);
					}
					cancelSrc.Token.ThrowIfCancellationRequested();
					await Task.Delay(10);
				}
				if (cancel == false)
				{
					// The analysis is only scheduled here; it runs 50 ms later on the timer tick.
					Analize();
					lock (LcFiles)
					{
						Files.OfType<FileItem>()
							.ForEach(x => x.IsSizeCheck = true);
					}
					sizechechTimer.Start();

					if (FolderLoaded != null)
					{
						FolderLoaded(this, EventArgs.Empty);
					}
					// Watching restarts on the folder captured when the load began, not on
					// whatever CurrentFolder holds now.
					WatcherStart(folder);
				}

			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				// Any other failure leaves the grid empty rather than partly filled.
				_logger.Error(ex);
				lock (LcFiles)
				{
					Files.Clear();
				}
			}
			finally
			{
				SetTitle();
				if (cancelSrc != null)
				{
					cancelSrc.Dispose();
				}
				// Clearing the field is what releases a later LoadFolder or LoadCancel waiting in
				// its polling loop.
				cancelSrc = null;
				_sorter.SortMode = SORT_MODE.通常;
				if (FolderProperty != null)
				{
					// The GroupMode setter acts only when the mode differs, so an unchanged mode
					// does not refresh the view here.
					GroupMode = FolderProperty.GroupMode;
				}

				MainViewModel.Instance.ProgressRing = false;
			}
		}

		/// <summary>
		/// Stops watching, cancels and waits for any running load the same way LoadFolder does,
		/// then empties Files; exceptions are swallowed.
		/// </summary>
		public async Task LoadCancel()
		{
			try
			{
				WatcherStop();
				if (cancelSrc != null)
				{
					cancelSrc.Cancel();
					while (cancelSrc != null)
					{
						//待つ
						await Task.Delay(10);
					}
				}
				lock (LcFiles)
				{
					Files.Clear();
				}
			}
			catch
			{ }
		}

		public void ParentSelect()
		{
			if (SelectedFolderNode != null && SelectedFolderNode.Parent != null)
			{
				SelectedFolderNode.Parent.IsSelected = true;
			}
		}

		/// <summary>
		/// Stored entries for the folder are removed first, so the following LoadFolder rebuilds
		/// every item from the shell.
		/// </summary>
		public async override void ReLoad()
		{
			if (!string.IsNullOrWhiteSpace(CurrentFolder))
			{
				await FileManager.RemoveFolderItems(CurrentFolder);
			}

			base.ReLoad();

			//フォルダ読み込み
			await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{ LoadFolder(); }));
		}

		//長いファイル名用
		public void Rename()
		{
			// Works on a snapshot array so renames that change Files do not break the enumeration.
			lock (LcFiles)
			{
				Files.OfType<FileItem>().ToArray().ForEach((i) => i.Rename());
			}
		}

		public void ResumeStart()
		{
			// The callback receives the folder only when it is set and exists on disk; otherwise
			// nothing happens.
			if (!string.IsNullOrWhiteSpace(CurrentFolder) && Directory.Exists(CurrentFolder))
			{
				if (ResumeStartCallBack != null)
				{
					ResumeStartCallBack(CurrentFolder);
				}
			}
		}

		//続きから再生するアイテムを設定
		public async void SetResume()
		{
			// The previous resume item is cleared first, so every early return below leaves
			// ResumeItem null unless a new one is found.
			ResumeItem = null;
			if (FolderProperty == null || FolderProperty.ResumeFile == null)
			{
				ClearResumeData();
				return;
			}
			else if (FolderProperty.Exclusion == true)
			{
				// For an excluded folder the stored resume path is used directly and looked up
				// through FileManager instead of in Files.
				string path = FolderProperty.ResumeFile;
				if (File.Exists(path))
				{
					ResumeInformation = string.Format("{0} {1}", Path.GetFileName(path), Converters.TimeSpanConverter.Get(FolderProperty.ResumeSpan));
				}
				//単一ファイルの場合、呼んでいない
				FileItemBase fileitem = await FileManager.GetItem(FolderProperty.ResumeFile);
				ResumeItem = fileitem as FileItem;
				return;
			}

			FileItem[] fileItems = null;
			lock (LcFiles)
			{
				fileItems = Files.OfType<FileItem>().ToArray();
			}

			// The item is matched by full path first, then by episode number; a number match also
			// rewrites the stored ResumeFile to that item's path.
			FileItem resItem = fileItems.FirstOrDefault(x => x.FullName == FolderProperty.ResumeFile);
			if (resItem == null)
			{
				resItem = fileItems.FirstOrDefault(x => x.Number == FolderProperty.ResumeEpsodeNo);
				if (resItem != null)
				{
					FolderProperty.ResumeFile = resItem.FullName;
				}
			}

			if (resItem != null)
			{
				string name = "";
				// For Number 12 and SecondNumber 13 the label is "第12-13話 "; for Number 5 with
				// subtitle "OP" it is "第5話 OP".
				if (resItem.SecondNumber > 0)
				{
					name = string.Format("第{0}-{1}話 ", resItem.Number, resItem.SecondNumber);
				}
				else if (resItem.Number >= 0)
				{
					name = string.Format("第{0}話 ", resItem.Number);
				}
				if (resItem.Subtitle.Length > 0)
				{
					name += resItem.Subtitle;
				}
				// With no episode number and no subtitle the plain file name is used as the label.
				if (name.Length == 0)
				{
					name = resItem.FilenameWithoutExtension;
				}
				// The label is followed by the saved resume position formatted by
				// TimeSpanConverter.
				ResumeInformation = string.Format("{0} {1}", name, Converters.TimeSpanConverter.Get(FolderProperty.ResumeSpan));
				ResumeItem = resItem;
			}
			else
			{
				ClearResumeData();
			}
		}

		/// <summary>
		/// Lets derived classes raise FolderLoaded.
		/// </summary>
		protected void FolderLoadedRequest()
		{
			if (FolderLoaded != null)
			{
				FolderLoaded(this, EventArgs.Empty);
			}
		}


		//フォルダのタイトルの重複をチェック
		private void CheckFolders()
		{
			// Every FolderItem is reset first and then flagged again when another FolderItem has
			// the same FolderTitle, so stale flags do not survive.
			lock (LcFiles)
			{
				IEnumerable<FolderItem> fis = Files.OfType<FolderItem>();
				fis.ForEach(x => x.FolderTitleOverlap = false);
				fis.GroupBy(x => x.FolderTitle)
					.Where(x => x.Count() > 1)
					.SelectMany(x => x)
					.ForEach(x => x.FolderTitleOverlap = true);

			}
		}

		private void AnalizeTimer_Tick(object sender, EventArgs e)
		{
			// Stopping first makes the tick run once per Analize burst.
			AnalizeTimer.Stop();
			try
			{
				CheckFolders();
				FolderInformation = "";
				lock (LcFiles)
				{
					// Numbers are recomputed for all items before the hundred-episode, duplicate
					// and missing-number checks that read them.
					Files.ForEach(x => x.UpdateNumber());
				}
				CheckHundredEpisode();
				FileItemBase[] fileitems;
				lock (LcFiles)
				{
					fileitems = Files.Where((x) => x.Kind == KIND.VIDEO).ToArray();
				}

				fileitems.ForEach((x) => x.ResetMode());
				if (FolderProperty != null)
				{
					// Folders whose name starts with "::" skip the duplicate and missing-episode
					// checks, as do excluded folders.
					if (FolderProperty.Folder.IndexOf("::") != 0)
					{
						if (FolderProperty.Exclusion == false)
						{
							話数重複Check(fileitems);
							CreateLostEpisodeNo(fileitems);
						}
					}

					// Creation and update times become the latest values among the video items;
					// with no video items they keep their previous values.
					FolderProperty.HasVideoFile = fileitems.Count() > 0;

					if (fileitems.Count() > 0)
					{
						FolderProperty.CreateDate = fileitems.Max((x) => x.CreationTime);
						FolderProperty.UpdateTime = fileitems.Max((x) => x.LastWriteTime);
					}
				}

				lock (LcFiles)
				{
					// Every item not yet COMPLETE is marked WRITE_READY.
					Files
						.Where((x) => x.Status != FILESTATUS.COMPLETE)
						.ForEach((x) => x.Status = FILESTATUS.WRITE_READY);
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
			}
			// The resume data and the view refresh run even when the analysis above threw.
			SetResume();
			FilesCollectionView.IsLiveSorting = true;
			FilesCollectionView.Refresh();

			if (AnalizeComplete != null)
			{
				AnalizeComplete(this, EventArgs.Empty);
			}


		}

		private void CheckHundredEpisode()
		{
			// Runs only until the folder is marked 百話; once any file reports HasHundred, the flag
			// is set, bindings are notified and all files are renumbered.
			if (_FolderProperty != null && (_FolderProperty.百話 == null || _FolderProperty.百話 == false))
			{
				lock (LcFiles)
				{
					FileItem[] files = Files.OfType<FileItem>().ToArray();
					if (files.Any((x) => x.HasHundred))
					{
						_FolderProperty.百話 = true;
						OnPropertyChanged(() => FolderProperty);
						files.ForEach((x) => x.UpdateNumber());
					}
				}
			}
		}

		private void ClearResumeData()
		{
			ResumeInformation = "";
			ResumeItem = null;
			ResumeTime = TimeSpan.Zero;
		}

		//話数分析
		private void CreateLostEpisodeNo(FileItemBase[] items)
		{
			try
			{
				// The status is reset to 通常 before the check, so a folder with no gaps ends in 通常.
				FolderStatus = FOLDER_STATUS.通常;
				if (FolderProperty == null)
				{
					return;
				}

				// Only items with a non-negative Number set the range; the highest of Number and
				// SecondNumber gives the last episode.
				var videoitems = items.Where((x) => x.Number >= 0);
				if (videoitems.Count() > 0)
				{
					double first = videoitems.Min((x) => x.Number);
					double last = videoitems.Max((x) => x.Number);
					double lastSecond = videoitems.Max((x) => x.SecondNumber);
					last = (lastSecond > last) ? lastSecond : last;
					// When the folder property knows a title number range, that range widens the
					// checked range but never narrows it.
					if (FolderProperty.MaxTitleNumber() > 0)
					{
						if (FolderProperty.MinTitleNumber() < first)
						{
							first = FolderProperty.MinTitleNumber();
						}
						if (last < FolderProperty.MaxTitleNumber())
						{
							last = FolderProperty.MaxTitleNumber();
						}
					}

					var missing = Enumerable.Range((int)first, (int)(last - first + 1)).ToList();
					foreach (FileItemBase item in items)
					{
						// A combined item such as 3-5 covers every episode from Number to
						// SecondNumber.
						if (item.SecondNumber > item.Number)
						{
							foreach (int n in Enumerable.Range((int)item.Number, (int)(item.SecondNumber - item.Number + 1)))
							{
								if (missing.Contains(n))
								{
									missing.Remove(n);
								}
							}
							continue;
						}

						if (missing.Contains((int)item.Number))
						{
							missing.Remove((int)item.Number);
						}

					}
					string info = "最終話" + last + " ";
					if (missing.Count > 0)
					{
						int n;
						string missingList = "";
						// Runs of consecutive numbers are collapsed: missing [3,4,5,8] becomes
						// "3-5,8", with i jumping to the end of each run.
						for (int i = 0; i < missing.Count; i++)
						{
							n = missing[i];
							string range = n.ToString();
							for (int j = i + 1; j < missing.Count; j++)
							{
								if (missing[j - 1] + 1 < missing[j])
								{
									break;
								}
								range = n.ToString() + "-" + missing[j].ToString();
								i = j;
							}

							missingList += range + ",";
						}

						// Drops the trailing comma left by the loop.
						missingList = missingList.Substring(0, missingList.Length - 1);

						if (FolderProperty.Exclusion == false)
						{
							// A single gap that reaches the last episode counts as 不足: with
							// episodes 1 to 10 of 12 the list is "11-12". Any gap before the end,
							// such as "4,12", counts as 欠番.
							if (missing.Max() == last && missingList.Contains(",") == false)
							{
								FolderStatus = FOLDER_STATUS.不足;
							}
							else
							{
								FolderStatus = FOLDER_STATUS.欠番;
							}
						}

						info += ("欠損:" + missingList);
					}

					FolderInformation = info;
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
			}
		}

		/// <summary>
		/// Loads the folder property if it is missing and applies its group mode to the view.
		/// </summary>
		private async void FileContextMenu_GroupModeChanged(object sender, EventArgs e)
		{
			if (FolderProperty == null)
			{
				FolderProperty = await FolderPropertyManager.Get(CurrentFolder);
			}
			if (FolderProperty != null)
			{
				GroupMode = FolderProperty.GroupMode;
			}
		}

		private void SetTitle()
		{
			if (CurrentShell != null)
			{
				// The folder property's FolderName overrides the shell file name when it is not
				// empty.
				string title = MyTools.GetFileName(CurrentShell);
				if (FolderProperty != null)
				{
					string name = FolderProperty.FolderName;
					if (string.IsNullOrEmpty(name) == false)
					{
						title = name;
					}
				}
				Title = title;
			}
		}

		//同一ファイル番号に対してPartの値でナンバーを修正
		private void 話数重複Check(FileItemBase[] fileitems)
		{
			IEnumerable<FileItem> items = fileitems.OfType<FileItem>();
			// Only numbers shared by two or more FileItems are examined.
			foreach (var group in items.Where((x) => x.Number >= 0)
					.GroupBy((x) => x.Number)
					.ToArray()
					.Where((x) => x.Count() > 1))
			{
				if (group.Count() > 1)
				{
					group.ForEach((x) =>
					{
						// Each group is first treated as a split episode and renumbered by part.
						x.Is分割 = true;
						x.UpdateNumber();
					});

					// The split is kept only when every item has a positive Part and no two items
					// share one; otherwise all items in the group are marked 重複 and renumbered
					// again.
					if (group.Where((x) => x.Part <= 0).Count() <= 0
						&& group.GroupBy((x) => x.Part)
							.ToArray()
							.Where(x => x.Count() > 1)
							.Count() <= 0)
					{
						continue;
					}
					group.ForEach((x) =>
					{
						x.Is分割 = false;
						x.Mode = MODE.重複;
						x.UpdateNumber();
					});
				}

			}
		}


		#region IComparer

		/// <summary>
		/// Date modes compare only folders, newest first, by swapping the operands; any pair with a
		/// non-folder falls back to the items' own CompareTo.
		/// </summary>
		public class FileItemSorter : IComparer
		{
			public SORT_MODE SortMode;

			int IComparer.Compare(object x, object y)
			{
				var fx = (FileItemBase)x;
				var fy = (FileItemBase)y;
				var fox = x as FolderItem;
				var foy = y as FolderItem;
				switch (SortMode)
				{
					case SORT_MODE.通常:
					default:
						return fx.CompareTo(fy);

					case SORT_MODE.作成日付:
						if (fox == null || foy == null) return fx.CompareTo(fy);
						return foy.FolderCreationDate.CompareTo(fox.FolderCreationDate);

					case SORT_MODE.更新日付:
						if (fox == null || foy == null) return fx.CompareTo(fy);
						return foy.FolderUpdateDate.CompareTo(fox.FolderUpdateDate);

					case SORT_MODE.再生日付:
						if (fox == null || foy == null) return fx.CompareTo(fy);
						return foy.FolderLastPlayDate.CompareTo(fox.FolderLastPlayDate);

					case SORT_MODE.転送日付:
						if (fox == null || foy == null) return fx.CompareTo(fy);
						return foy.FolderLastTransferDate.CompareTo(fox.FolderLastTransferDate);
				}
			}
		}

		#endregion
	}
}

/*
 * A view model for a window that shows a wiki page in a browser, lets the user choose one of the
 * page's tables, and maps its columns to episode number and subtitles for a folder. Setting
 * CurrentFolderProperty sets UriString and reloads Episodes. The browser's load completion then
 * builds a WikipediaTableManager and picks a table. The TableIndex setter fills Headers and
 * guesses or restores column indexes, and each index setter rebuilds SubtitleCollection. A
 * 3-second timer pushes snapshots of that collection to Episodes; Update stores the mapping on the
 * folder record, and both Update and Cancel end by clearing the page and folder.
 */
using MagatheriumTwo.Models;
using MagatheriumTwo.Views;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;

namespace MagatheriumTwo.ViewModels
{
	/// <summary>
	/// Holds the page's table state and the episode list built from it; it owns a timer that must
	/// be released through Dispose.
	/// </summary>
	class WikipediaViewModel : BindableBase, IDisposable
	{
		//----------------------------------------------------
		static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

		public WikipediaViewModel() : base()
		{
			// The timer is created and started here, so it runs from construction until it is
			// stopped or disposed.
			this.InitEpisodeModel();
		}

		//----------------------------------------------------

		public EpisodeModel Episodes { get; set; }

		//----------------------------------------------------

		public event EventHandler Canceled;
		public event EventHandler Updated;

		/// <summary>
		/// Stops and releases the timer once; disposedValue makes repeated calls do nothing.
		/// Members that start or stop the timer need it to be non-null, and this sets it to null.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposedValue)
			{
				if (disposing)
				{
					if (_episode_update_timer != null)
					{
						this._episode_update_timer.Stop();
						this._episode_update_timer.Dispose();
						this._episode_update_timer = null;
					}
				}
				this.disposedValue = true;
			}
		}
		public void Dispose()
		{
			this.Dispose(true);
		}

		private DelegateCommand _Cancel_command;
		private int _CheckStart;
		private FolderProperty _CurrentFolderProperty;
		private DelegateCommand _EditTable_command;
		/// <summary>
		/// Created in InitEpisodeModel with a 3000 ms interval; it is started and stopped by the
		/// commands and by IsEpisodeTagSelected.
		/// </summary>
		private System.Timers.Timer _episode_update_timer;
		private string _GoogleKeyword = "google";
		private DelegateCommand _GoogleSearch_command;
		private ObservableCollection<string> _Headers = new ObservableCollection<string>();
		private DelegateCommand _IndexDown_command;
		private DelegateCommand _IndexUp_command;
		private bool _IsBrowserSelected = true;
		private bool _IsEpisodeTagSelected;
		private bool _IsSubtitle2Checked;
		private bool _IsSubtitle3Checked;
		private DelegateCommand<mshtml.IHTMLDocument2> _LoadCompleted_command;
		private DelegateCommand _NextSeason_command;
		/// <summary>
		/// Column indexes use -1 to mean that no column is chosen.
		/// </summary>
		private int _NumberIndex = -1;
		private int _Subtitle_1_Index;
		private int _Subtitle_2_Index;
		private int _Subtitle_3_Index;
		private ObservableCollection<SubtitleItem> _SubtitleCollection = new ObservableCollection<SubtitleItem>();
		private int _TableIndex;
		private WikipediaTableManager _tableManager;
		private DelegateCommand _Update_command;
		private string _UriString;
		private DataView _WebPageTableView;
		private bool disposedValue;
		/// <summary>
		/// Lock object that serialises SetSubtitleDataGrid.
		/// </summary>
		private object lcSetSubtitle = new object();

		public DelegateCommand CancelCommand
		{
			get
			{
				// Order matters: the timer is stopped and Canceled is raised while
				// CurrentFolderProperty is still set. Setting it to null afterwards only changes
				// the property, because the setter skips all work for null.
				return _Cancel_command ?? (_Cancel_command = new DelegateCommand((() =>
				{
					this._episode_update_timer.Stop();
					this.Canceled?.Invoke(this, EventArgs.Empty);
					this.UriString = "about:blank";
					this.CurrentFolderProperty = null;
				})));
			}
		}

		public int CheckStart
		{
			get
			{
				return _CheckStart;
			}

			set
			{
				this.SetProperty(ref _CheckStart, value);
			}
		}

		public FolderProperty CurrentFolderProperty
		{
			get
			{
				return _CurrentFolderProperty;
			}

			set
			{
				// Work is done only when the value actually changes, so assigning the same
				// instance again does not reload episodes.
				if (this.SetProperty(ref _CurrentFolderProperty, value))
				{
					if (value != null)
					{
						this.GoogleKeyword = value.FolderName;
						this.CheckStart = value.CheckStart;

						//----------------------------
						// WikiAddressが見つからなければフォルダ名から推測する。
						if (!string.IsNullOrWhiteSpace(value.WikiAddress))
						{
							this.UriString = value.WikiAddress;
						}
						else
						{
							// Fallback URL: the folder name is appended without escaping, so
							// folder "Foo" gives ".../wiki/Foo".
							this.UriString = "http://ja.wikipedia.org/wiki/" + value.FolderName;
						}
						//----------------------------

						//----------------------------
						// 話数リストを更新。
						this.Episodes.FullName = value.Folder;
						// FullName is assigned before LoadItems, so loading uses the new folder.
						this.Episodes.LoadItems();
						//----------------------------
					}
				}
			}
		}

		public DelegateCommand EditTableCommand
		{
			get
			{
				return _EditTable_command ?? (_EditTable_command = new DelegateCommand((() =>
				{
					// TableIndex is -1 when no table is selected, and Tables cannot be indexed
					// with it.
					if (this._tableManager == null || this.TableIndex < 0)
					{
						return;
					}
					var dialog = new WikiReplaceWindow()
					{
						Data = this._tableManager.Tables[this.TableIndex].Table
					};
					// The selected DataTable is passed to the modal dialog. After it closes, the
					// column choices are recomputed from the current Headers and the stored folder
					// data.
					dialog.ShowDialog();
					this.InitColumnComboBoxs();
				})));
			}
		}

		public string GoogleKeyword
		{
			get
			{
				return _GoogleKeyword;
			}

			set
			{
				if (this.SetProperty(ref _GoogleKeyword, value))
				{
					// Lets the search command's enabled state follow the keyword, since its
					// can-execute test reads GoogleKeyword.
					GoogleSearchCommand.RaiseCanExecuteChanged();
				}
			}
		}

		public DelegateCommand GoogleSearchCommand
		{
			get
			{
				return _GoogleSearch_command ?? (_GoogleSearch_command = new DelegateCommand((() =>
				{
					// The keyword is percent-escaped and searched with a "wiki+" prefix. The
					// command is disabled while the keyword is blank.
					this.UriString = "http://www.google.co.jp/search?hl=ja&biw=1278&bih=797&q=wiki+" + Uri.EscapeDataString(this.GoogleKeyword) + "&aq=1&aqi=g-e1g9&aql=&oq=wiki+&gs_rfai=";
				}), (() => !string.IsNullOrWhiteSpace(this.GoogleKeyword))));
			}
		}

		public ObservableCollection<string> Headers
		{
			get
			{
				return _Headers;
			}

			set
			{
				this.SetProperty(ref _Headers, value);
			}
		}

		public DelegateCommand IndexDownCommand
		{
			get
			{
				return _IndexDown_command ?? (_IndexDown_command = new DelegateCommand((() =>
				{
					// The TableIndex setter ignores values outside -1..Count-1, so stepping past
					// either end leaves the index unchanged.
					this.TableIndex--;
				})));
			}
		}

		public DelegateCommand IndexUpCommand
		{
			get
			{
				return _IndexUp_command ?? (_IndexUp_command = new DelegateCommand((() =>
				{
					this.TableIndex++;
				})));
			}
		}

		public bool IsBrowserSelected
		{
			get
			{
				return _IsBrowserSelected;
			}

			set
			{
				this.SetProperty(ref _IsBrowserSelected, value);
			}
		}

		public bool IsEpisodeTagSelected
		{
			get
			{
				return _IsEpisodeTagSelected;
			}

			set
			{
				// Selecting the episode tab starts the periodic push to Episodes, and leaving it
				// stops the push.
				if (this.SetProperty(ref _IsEpisodeTagSelected, value))
				{
					if (value)
					{
						this._episode_update_timer.Start();
					}
					else
					{
						this._episode_update_timer.Stop();
					}
				}
			}
		}

		public bool IsSubtitle2Checked
		{
			get
			{
				return _IsSubtitle2Checked;
			}

			set
			{
				// Unchecking a subtitle column resets its index to -1, and that setter rebuilds
				// the subtitle grid without that column.
				if (this.SetProperty(ref _IsSubtitle2Checked, value) && !value)
					this.Subtitle_2_Index = -1;
			}
		}

		public bool IsSubtitle3Checked
		{
			get
			{
				return _IsSubtitle3Checked;
			}

			set
			{
				if (this.SetProperty(ref _IsSubtitle3Checked, value) && !value)
					this.Subtitle_3_Index = -1;
			}
		}

		public DelegateCommand<mshtml.IHTMLDocument2> LoadCompletedCommand
		{
			get
			{
				// Receives the loaded HTML document and does all table work on the UI thread
				// through BeginInvoke. Any exception in that work is logged and swallowed.
				return _LoadCompleted_command ?? (_LoadCompleted_command = new DelegateCommand<mshtml.IHTMLDocument2>((doc =>
				{
					//Dispatcher, Controlのプロパティやメソッドはメインスレッドから操作する。
					Application.Current.Dispatcher.BeginInvoke(new Action(() =>
					{
						try
						{
							this.IsBrowserSelected = true;
							// Resetting to -1 before replacing the manager makes the later
							// assignment a change whenever a table is found, so the view and
							// headers are refreshed.
							this.TableIndex = -1;
							this._tableManager = new WikipediaTableManager(doc);

							//----------------------------
							// データベースにウィキの話数用テーブルのインデックスが保存されている場合はそれを採用
							var tableIndex = this.CurrentFolderProperty.TableIndex;
							// -1 means no stored table index, so the first table flagged Is話数 is
							// used. If none is flagged, the index stays -1.
							if (tableIndex == -1)
							{
								// 話数検索
								for (int i = 0; i < _tableManager.Tables.Count(); i++)
								{
									if (this._tableManager.Tables[i].Is話数)
									{
										tableIndex = i;
										break;
									}
								}
							}
							// A stored index outside the new page's table range is rejected by the
							// setter, which leaves TableIndex at -1.
							this.TableIndex = tableIndex;
							//----------------------------

							this._episode_update_timer.Start();
						}
						catch (Exception ex)
						{
							_logger.Error(ex);
						}
					}));
				})));
			}
		}

		public DelegateCommand NextSeasonCommand
		{
			get
			{
				return _NextSeason_command ?? (_NextSeason_command = new DelegateCommand(this.NextSeasonCommandExecute));
			}
		}

		public int NumberIndex
		{
			get
			{
				return _NumberIndex;
			}

			set
			{
				if (this.SetProperty(ref _NumberIndex, value))
				{
					this.SetSubtitleDataGrid();
				}
			}
		}

		public int Subtitle_1_Index
		{
			get
			{
				return _Subtitle_1_Index;
			}

			set
			{
				if (this.SetProperty(ref _Subtitle_1_Index, value))
				{
					this.SetSubtitleDataGrid();
				}
			}
		}

		public int Subtitle_2_Index
		{
			get
			{
				return _Subtitle_2_Index;
			}

			set
			{
				if (this.SetProperty(ref _Subtitle_2_Index, value))
				{
					this.SetSubtitleDataGrid();
				}
			}
		}

		public int Subtitle_3_Index
		{
			get
			{
				return _Subtitle_3_Index;
			}

			set
			{
				if (this.SetProperty(ref _Subtitle_3_Index, value))
				{
					this.SetSubtitleDataGrid();
				}
			}
		}

		public ObservableCollection<SubtitleItem> SubtitleCollection
		{
			get
			{
				return _SubtitleCollection;
			}

			set
			{
				this.SetProperty(ref _SubtitleCollection, value);
			}
		}

		/// <summary>
		/// Webページ上の格tableにインデックスを振っていく
		/// </summary>
		public int TableIndex
		{
			get
			{
				return _TableIndex;
			}

			set
			{
				// Accepted values run from -1 to Count-1, and without a manager the index is
				// forced to -1. PropertyChanged is raised even for rejected values, so bound
				// controls snap back to the real index.
				if (_TableIndex != value)
				{
					if (this._tableManager == null)
					{
						this._TableIndex = -1;
						this.WebPageTableView = null;
						return;
					}
					else if (value < -1 || value >= this._tableManager.Tables.Count())
					{
						return;
					}

					this._TableIndex = value;
					if (value == -1)
					{
						this.WebPageTableView = null;
						this.Headers.Clear();
					}
					else
					{
						//内容更新 -> DataGridのItemSource
						this.WebPageTableView = this._tableManager.Tables[value].Table.DefaultView;
						this.Headers.Clear();
						// Headers is refilled in place rather than replaced, so bindings keep the
						// same collection instance.
						this._tableManager.Tables[value].HeaderName.ForEach(x => this.Headers.Add(x));

						// Must run after Headers is filled, because the automatic column guess
						// scans Headers.
						this.InitColumnComboBoxs();
					}
				}
				OnPropertyChanged(() => TableIndex);
			}
		}
		
		public DelegateCommand UpdateCommand
		{
			get
			{
				// The data is saved before Updated is raised; the page and folder are cleared only
				// afterwards.
				return _Update_command ?? (_Update_command = new DelegateCommand((() =>
				{
					this.UpdateCommandExecute();
					this.Updated?.Invoke(this, EventArgs.Empty);
					this.UriString = "about:blank";
					this.CurrentFolderProperty = null;
				})));
			}
		}

		public string UriString
		{
			get
			{
				return _UriString;
			}

			set
			{
				this.SetProperty(ref _UriString, value);
			}
		}

		public DataView WebPageTableView
		{
			get
			{
				return _WebPageTableView;
			}

			set
			{
				this.SetProperty(ref _WebPageTableView, value);
			}
		}

		/// <summary>
		/// ウィキのデータをもとに、ダウンロードオプションのデータを初期化する。
		/// </summary>
		private void InitColumnComboBoxs()
		{
			// With no table, everything is reset to -1 and unchecked. Execution then falls through
			// to the branches below, where Headers is empty.
			if (this.TableIndex == -1)
			{
				this.NumberIndex = -1;
				this.Subtitle_1_Index = -1;
				this.Subtitle_2_Index = -1;
				this.Subtitle_3_Index = -1;
				this.IsSubtitle2Checked = false;
				this.IsSubtitle3Checked = false;
			}

			// データベースにウィキデータがある場合はそれを呼び出す。
			if (this.CurrentFolderProperty != null && this.TableIndex == this.CurrentFolderProperty.TableIndex)
			{
				// Stored column indexes are restored only when the current table is the one saved
				// for the folder. Each assignment triggers its own grid rebuild.
				this.NumberIndex = this.CurrentFolderProperty.話数;
				this.Subtitle_1_Index = this.CurrentFolderProperty.サブタイトル;
				this.Subtitle_2_Index = this.CurrentFolderProperty.サブタイトル２;
				this.Subtitle_3_Index = this.CurrentFolderProperty.サブタイトル３;
				// The extra subtitle boxes are checked exactly when a stored column exists (index
				// not -1).
				IsSubtitle2Checked = this.Subtitle_2_Index != -1;
				IsSubtitle3Checked = this.Subtitle_3_Index != -1;
				this.CheckStart = CurrentFolderProperty.CheckStart;
			}
			else // コンボボックスの選択
			{
				this.NumberIndex = -1;
				this.Subtitle_1_Index = -1;
				this.Subtitle_2_Index = -1;
				this.Subtitle_3_Index = -1;
				this.IsSubtitle2Checked = false;
				this.IsSubtitle3Checked = false;

				// 自動推定
				// 何行目に話数と書いてあるか調べる。
				for (int i = 0; i < this.Headers.Count(); ++i)
				{
					if (this.Headers[i].IndexOf("話数") != -1)
						this.NumberIndex = i;
					if (this.Headers[i].IndexOf("サブタイトル") != -1)
						this.Subtitle_1_Index = i;
				}
			}
		}

		private void InitEpisodeModel()
		{
			try
			{
				this.Episodes = new EpisodeModel();

				// Unchecks every item whose number equals x, duplicates included.
				this.Episodes.UncheckCallback = new Action<double>((x) =>
				{
					foreach (var item in this._SubtitleCollection)
					{
						if (item.Number == x)
						{
							item.Checked = false;
						}
					}
				});

				this.Episodes.AddSubtitleItemCallback = new Action<double, string>((number, subtitle) =>
				{
					// Ignores an item whose number is already listed, so each number is added at
					// most once. The snapshot avoids iterating the live collection.
					if (this._SubtitleCollection.ToArray().Any(x => x.Number == number))
					{
						return;
					}

					this._SubtitleCollection.Add(new SubtitleItem()
					{
						Number = number,
						Subtitle = subtitle,
						Checked = true,
					});
				});

				this._episode_update_timer = new System.Timers.Timer();
				this._episode_update_timer.Interval = 3000;
				// Elapsed runs off the UI thread, so the collection snapshot is taken through
				// Dispatcher.Invoke. SetNewData itself runs on the timer thread.
				this._episode_update_timer.Elapsed += (s, e) =>
				{
					/***********************************/
					// データベースを参照して無駄な報告を防ぐ
					this.Episodes.SetNewData(Application.Current.Dispatcher.Invoke(() => this._SubtitleCollection.ToArray()));
					/***********************************/
				};
				this._episode_update_timer.Start();
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
			}
		}

		/// <summary>
		/// すべての次数を追加する。
		/// </summary>
		private void NextSeasonCommandExecute()
		{
			// Moves the checked run to the next run of rising numbers, wrapping around the list.
			// It does nothing when the list is empty or every item is checked.
			if (this.SubtitleCollection == null)
			{
				return;
			}

			if (this.SubtitleCollection.Any(x => (x.Checked == false)) == false)
			{
				return;
			}

			//----------------------------------
			// 先頭の項目にあたる(Checked=true)場所をさがす。
			var first_checked_index = -1;
			var count = this.SubtitleCollection.Count;
			for (int i = 0; i < count; ++i)
			{
				if (this.SubtitleCollection[i].Checked)
				{
					this.SubtitleCollection[i].Checked = false;
					first_checked_index = i;
					break;
				}
			}

			// なかったら終わり。
			if (first_checked_index == -1)
			{
				return;
			}
			//----------------------------------

			// チェックされている先頭の項目の次の項目からCheck
			var state = 0;
			for (int i = 0; i < count; ++i)
			{
				var collection_index = (first_checked_index + i) % count;
				var next_index = (collection_index + 1) % count;

				switch (state)
				{
					case 0:
						if (next_index == 0 || this.SubtitleCollection[next_index].Number < this.SubtitleCollection[collection_index].Number)
						{
							state = 1;
							this.SubtitleCollection[next_index].Checked = true;
						}
						else
						{
							this.SubtitleCollection[next_index].Checked = false;
						}
						break;
					case 1:
						if (collection_index > next_index)
						{
							state = 2;
							this.SubtitleCollection[next_index].Checked = false;
						}
						else if (this.SubtitleCollection[next_index].Number < _SubtitleCollection[collection_index].Number)
						{
							state = 2;
							this.SubtitleCollection[next_index].Checked = false;
						}
						else
						{
							this.SubtitleCollection[next_index].Checked = true;
						}
						break;
					default:
						this.SubtitleCollection[next_index].Checked = false;
						break;
				}
			}
		}

		/// <summary>
		/// Replaces inner -1 numbers using their neighbours: before 3 and next 5 gives 4; next 4
		/// gives 3.5; next 1 gives 4; next 3 gives 3. A run of -1s counts up, because a following
		/// -1 is less than the filled value.
		/// </summary>
		private void RegurateNumber()
		{
			// 最初も最後の要素は-1じゃないと信じたい
			for (int i = 1; i < _SubtitleCollection.Count - 1; ++i)
			{
				// -1だったら
				if (_SubtitleCollection[i].Number == -1)
				{
					var before_number = _SubtitleCollection[i - 1].Number;
					var next_number = _SubtitleCollection[i + 1].Number;

					if (before_number == -1)
					{
						// Stops the whole pass, for example when the first item is -1, which is
						// never filled.
						break;
					}

					if (next_number < before_number)
					{
						//順番的に巻き戻る場合は+1
						_SubtitleCollection[i].Number = before_number + 1;
					}
					else if (next_number == before_number)
					{
						//順番的に巻き戻るか分からないので同じ番号
						_SubtitleCollection[i].Number = before_number;
					}
					else if (next_number - before_number == 1)
					{
						//番号の他に+1が見つかればメインストーリー以外の可能性があるので0.5増やす。なんとかss2とかそういう感じ
						_SubtitleCollection[i].Number = before_number + 0.5;
					}
					else if (next_number - before_number > 1)
					{
						// とりあえず+1
						_SubtitleCollection[i].Number = before_number + 1;
					}
				}
			}

			// 最後の要素
			if (_SubtitleCollection.Count >= 2 &&
				_SubtitleCollection[_SubtitleCollection.Count - 1].Number == -1)
			{
				// Only done when there are at least two items: [...,7,-1] becomes [...,7,8].
				_SubtitleCollection[_SubtitleCollection.Count - 1].Number =
				_SubtitleCollection[_SubtitleCollection.Count - 2].Number + 1;
			}
		}

		/// <summary>
		/// 初回ですべてにチェックをつけたり、番号の大小関係をもとにCheckをつけたりする。
		/// </summary>
		private void SetCheckBox()
		{
			// Checks items from CheckStart while the numbers do not decrease. With CheckStart 0,
			// numbers [1,2,3,1,2] check the first three. A CheckStart of Count or more checks
			// nothing.
			var n = -1d;
			for (int i = CheckStart; i < SubtitleCollection.Count; ++i)
			{
				// カウントダウンになったら終わり。
				if (n > SubtitleCollection[i].Number)
				{
					break;
				}

				n = SubtitleCollection[i].Number;
				this.SubtitleCollection[i].Checked = true;
			}
		}

		/// <summary>
		/// データから話数入力のデータグリッド部分を作成する。
		/// </summary>
		private void SetSubtitleDataGrid()
		{
			// Serialises rebuilds. The timer's snapshot is taken through the Dispatcher, not
			// through this lock.
			lock (this.lcSetSubtitle)
			{
				// Cleared first, so without a table or without both required columns the grid ends
				// up empty.
				this.SubtitleCollection.Clear();

				if (this.TableIndex >= 0)
				{
					var src = this._tableManager.Tables[this.TableIndex];

					if (this.NumberIndex >= 0 && this.Subtitle_1_Index >= 0)
					{
						for (int i = 0; i < src.RowCount; i++)
						{
							var item = new SubtitleItem();
							item.Number = src.GetNumber(i, NumberIndex);
							item.Checked = false;
							item.Subtitle = src.GetSubtitle(i, this.Subtitle_1_Index, this.Subtitle_2_Index, this.Subtitle_3_Index);
							this.SubtitleCollection.Add(item);
						}
					}

					// Numbers are filled in before checking, because SetCheckBox compares
					// neighbouring numbers.
					RegurateNumber();
					SetCheckBox();
				}
			}
		}

		/// <summary>
		/// ダウンロードオプションのデータをデータベースに保存し、ダウンロードの準備する。
		/// </summary>
		private void UpdateCommandExecute()
		{
			// Stops the timer so no further snapshot push follows this final one. Nothing is saved
			// unless some item is checked and a folder is set.
			this._episode_update_timer.Stop();

			if (this.SubtitleCollection.Any(x => x.Checked))
			{
				if (this.CurrentFolderProperty != null)
				{
					/***********************************/
					// データベースを参照して無駄な報告を防ぐ
					this.Episodes.SetNewData(this._SubtitleCollection.ToArray());
					this.Episodes.Update(this.CurrentFolderProperty);
					/***********************************/

					this.CurrentFolderProperty.WikiAddress = this.UriString;
					this.CurrentFolderProperty.TableIndex = this.TableIndex;

					this.CurrentFolderProperty.サブタイトル = this.Subtitle_1_Index;
					this.CurrentFolderProperty.話数 = this.NumberIndex;
					this.CurrentFolderProperty.サブタイトル２ = this.Subtitle_2_Index;
					this.CurrentFolderProperty.サブタイトル３ = this.Subtitle_3_Index;

					// Stores the position of the first checked item, so SetCheckBox starts there
					// next time.
					for (int i = 0; i < this._SubtitleCollection.Count; ++i)
					{
						if (this._SubtitleCollection[i].Checked)
						{
							this.CurrentFolderProperty.CheckStart = i;
							break;
						}
					}

					// 一応確認する。なんか100以上だったら100話以上あるやろ。
					if (this.CurrentFolderProperty.MaxTitleNumber() > 99)
					{
						this.CurrentFolderProperty.百話 = true;
					}
				}
			}
		}
	}
}

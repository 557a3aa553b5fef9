/*
 * Keeps an in-memory cache of FolderProperty objects keyed by folder path and writes edited
 * entries to a SQLite database in batches. Get returns or creates cached entries, and each new
 * entry gets a callback that stops and restarts a one-second DispatcherTimer whose tick runs
 * Update. The list queries call Flush first so pending edits are in folder_property before they
 * read it. The date queries also fill dictionaries that GetCreateTime, GetPlayTime and
 * GetTransferTime read back. When the crawler setting is on, a low-priority background task walks
 * the Videos library and refreshes HasVideoFile; Close stops the timer, writes the last edits and
 * drops the cache.
 */
using Microsoft.WindowsAPICodePack.Shell;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MagatheriumTwo.Models
{
	/// <summary>
	/// フォルダメタデータを管理するマネージャーです。<br />
	/// データベースとの同期は別のタイミングで行われます。
	/// </summary>
	public static class FolderPropertyManager
	{
		#region Methods

		/// <summary>
		/// Initializes static members of the
		/// <see cref="FolderPropertyManager"/> class.
		/// </summary>
		static FolderPropertyManager()
		{
			_createDic = new Dictionary<string, DateTime>();
			_logger = LogManager.GetCurrentClassLogger();
			_playDic = new Dictionary<string, DateTime>();
			_transferDic = new Dictionary<string, DateTime>();
			cancelSrc = new CancellationTokenSource();
			Items = new Dictionary<string, FolderProperty>();
			lcdb = new object();
			lcget = new object();
			lcItems = new object();

			// Runs after every field is set and before the timer and crawler start, since both go
			// on to open connections with FolderProperty.connection_string.
			FolderProperty.CreateDatabase();

			// A DispatcherTimer ticks on the dispatcher of the thread that runs this static
			// constructor, so UpdateTimer_Tick starts there and hands the database work to the
			// thread pool through Update.
			UpdateTimer = new DispatcherTimer();
			UpdateTimer.Interval = TimeSpan.FromSeconds(1.0D);
			UpdateTimer.Tick += new EventHandler(UpdateTimer_Tick);
			UpdateTimer.Start();

			// LongRunning gives the crawler a dedicated thread, which is why Crawler may lower its
			// own thread priority without affecting pool threads.
			if (CommonSetting.Crawler)
				Task.Factory.StartNew(() => Crawler(cancelSrc.Token), cancelSrc.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		/// <summary>
		/// 終了処理を実行します。
		/// </summary>
		public static async Task Close()
		{
			if (CommonSetting.Crawler)
				cancelSrc.Cancel();

			// The timer is stopped before the final Update so no further tick starts a write while
			// Close is flushing the remaining edits.
			UpdateTimer.Stop();
			await Update();
			if (Items != null)
			{
				Items.Clear();
				Items = null;
			}

			cancelSrc.Dispose();
		}

		/// <summary>
		/// 指定した文字列をフォルダ名に含むフォルダの一覧を取得します。
		/// </summary>
		public static async Task<List<string>> Find(string findtext)
		{
			// Flushing first makes edits that are still only in the cache visible to the query.
			await Flush();
			return await Task.Run(() =>
			{
				lock (lcdb)
				{
					var SQL = "select full_name from folder_property where folder_name like @find escape '#' and has_videofile=1";
					var list = new List<string>();

					using (var cnn = new SQLiteConnection(FolderProperty.connection_string))
					using (var cmd = cnn.CreateCommand())
					{
						cnn.Open();

						cmd.CommandText = SQL;
						// escapeString wraps the text in % wildcards and escapes LIKE
						// metacharacters with '#', matching the escape clause in the SQL.
						var p_find = new SQLiteParameter() { ParameterName = "find", DbType = System.Data.DbType.String, Value = escapeString(findtext) };
						cmd.Parameters.Add(p_find);

						using (var rd = cmd.ExecuteReader())
						{
							while (rd.Read())
							{
								var fullname = rd.GetStringEX(0);
								if (!string.IsNullOrWhiteSpace(fullname) && Directory.Exists(fullname))
									list.Add(fullname);
							}
						}
					}
					return list;
				}
			});
		}

		/// <summary>
		/// このクラスで管理している全てのデータをDBに反映します。
		/// </summary>
		public static async Task Flush()
		{
			// Stopping the timer keeps a tick from queuing another Update during this one; Start
			// afterwards also restarts the full one-second interval.
			UpdateTimer.Stop();
			await Update();
			UpdateTimer.Start();
		}

		/// <summary>
		/// フォルダメタデータを取得します。
		/// </summary>
		/// <param name="folder">対象のフォルダ。</param>
		/// <returns>フォルダメタデータ。</returns>
		public static async Task<FolderProperty> Get(string folder)
		{
			// Empty paths and paths starting with "::" return null and are never cached.
			if (string.IsNullOrEmpty(folder) || (folder.IndexOf("::") == 0))
				return null;

			return await Task.Run(() =>
			{
				lock (lcdb)
				{
					// Lookup and insert happen together under lcdb so two callers for the same
					// folder cannot both create an entry; the Add also takes lcItems because
					// Update's first scan of Items holds only lcItems.
					if (Items.ContainsKey(folder))
						return Items[folder];

					// The callback, whenever it is invoked, stops and restarts the timer, pushing
					// the next write a full second past the latest call.
					var property = new FolderProperty(folder, () => { UpdateTimer.Stop(); UpdateTimer.Start(); });

					lock (lcItems)
						Items.Add(folder, property);

					return property;
				}
			});
		}

		/// <summary>
		/// 作成日順に並び替えた上でフォルダの一覧を取得します。
		/// </summary>
		public static async Task<List<string>> GetAsCreationDate()
		{
			await Flush();
			return await Task.Run(() =>
			{
				lock (lcdb)
				{
					// Returns at most the 100 newest rows, skipping excluded folders, those
					// without video files and the '予備' category.
					var SQL = "select full_name,create_date from folder_property where  create_date is not null and has_videofile=1 and is_exclusion=0 AND Category<> '予備' order by create_date desc limit 100";
					var list = new List<string>();

					using (var cnn = new SQLiteConnection(FolderProperty.connection_string))
					using (var cmd = cnn.CreateCommand())
					{
						cnn.Open();
						cmd.CommandText = SQL;

						using (var rd = cmd.ExecuteReader())
						{
							while (rd.Read())
							{
								var fullname = rd.GetStringEX(0);
								if (!string.IsNullOrWhiteSpace(fullname) && Directory.Exists(fullname))
									list.Add(fullname);
								var createdt = rd.GetDateTimeEX(1);
								// The date is cached even when the directory no longer exists, so
								// _createDic can hold paths that were left out of the returned
								// list.
								if (_createDic.ContainsKey(fullname))
									_createDic[fullname] = createdt;
								else
									_createDic.Add(fullname, createdt);
							}
						}
					}
					return list;
				}
			});
		}

		/// <summary>
		/// 最終実行日時の新しい順に並び替えた上でフォルダの一覧を取得します。
		/// </summary>
		public static async Task<List<string>> GetAsLastPlayDate()
		{
			await Flush();
			return await Task.Run(() =>
			{
				lock (lcdb)
				{
					var SQL = "select full_name,lastplay_date from folder_property where  lastplay_date is not null and has_videofile=1 and is_exclusion=0 AND Category<> '予備'  order by lastplay_date desc limit 100";
					var list = new List<string>();

					using (var cnn = new SQLiteConnection(FolderProperty.connection_string))
					using (var cmd = cnn.CreateCommand())
					{
						cnn.Open();
						cmd.CommandText = SQL;

						using (var rd = cmd.ExecuteReader())
						{
							while (rd.Read())
							{
								var fullname = rd.GetStringEX(0);
								var lastplaydt = rd.GetDateTimeEX(1);
								// A row is listed only when its date reads back later than
								// DateTime.MinValue and its directory exists, but its date is
								// cached in either case.
								if ((lastplaydt > DateTime.MinValue) && !string.IsNullOrWhiteSpace(fullname) && Directory.Exists(fullname))
									list.Add(fullname);
								if (_playDic.ContainsKey(fullname))
									_playDic[fullname] = lastplaydt;
								else
									_playDic.Add(fullname, lastplaydt);
							}
						}
					}
					return list;
				}
			});
		}

		/// <summary>
		/// 最終転送日時の新しい順に並び替えた上でフォルダの一覧を取得します。
		/// </summary>
		public static async Task<List<string>> GetAsLastTransferDate()
		{
			await Flush();
			return await Task.Run(() =>
			{
				lock (lcdb)
				{
					var SQL = "select full_name,last_transfer_date from folder_property where  last_transfer_date is not null and has_videofile=1 and is_exclusion=0 AND Category<> '予備'  order by last_transfer_date desc limit 100";
					var list = new List<string>();

					using (var cnn = new SQLiteConnection(FolderProperty.connection_string))
					using (var cmd = cnn.CreateCommand())
					{
						cnn.Open();
						cmd.CommandText = SQL;

						using (var rd = cmd.ExecuteReader())
						{
							while (rd.Read())
							{
								var fullname = rd.GetStringEX(0);
								var lasttransferdt = rd.GetDateTimeEX(1);
								if ((lasttransferdt > DateTime.MinValue) && !string.IsNullOrWhiteSpace(fullname) && Directory.Exists(fullname))
									list.Add(fullname);
								if (_transferDic.ContainsKey(fullname))
									_transferDic[fullname] = lasttransferdt;
								else
									_transferDic.Add(fullname, lasttransferdt);
							}
						}
					}
					return list;
				}
			});
		}

		/// <summary>
		/// 指定したフォルダの作成時刻を返す
		/// </summary>
		public static DateTime GetCreateTime(string fullname)
		{
			// Returns DateTime.MinValue until the folder has appeared in a GetAsCreationDate
			// result.
			if (_createDic.ContainsKey(fullname))
				return _createDic[fullname];
			return DateTime.MinValue;
		}

		/// <summary>
		/// お気に入りの一覧を取得します。
		/// </summary>
		public static async Task<List<string>> GetFavolites()
		{
			await Flush();
			return await Task.Run(() =>
			{
				lock (lcdb)
				{
					var SQL = "select full_name from folder_property where is_favolite=1 and has_videofile=1";
					var list = new List<string>();

					using (var cnn = new SQLiteConnection(FolderProperty.connection_string))
					using (var cmd = cnn.CreateCommand())
					{
						cnn.Open();
						cmd.CommandText = SQL;

						using (var rd = cmd.ExecuteReader())
						{
							while (rd.Read())
							{
								var fullname = rd.GetStringEX(0);
								if (!string.IsNullOrWhiteSpace(fullname) && Directory.Exists(fullname))
									list.Add(fullname);
							}
						}
					}
					return list;
				}
			});
		}

		/// <summary>
		/// 指定したフォルダの再生時刻を返す
		/// </summary>
		public static DateTime GetPlayTime(string fullname)
		{
			if (_playDic.ContainsKey(fullname))
				return _playDic[fullname];
			return DateTime.MinValue;
		}

		/// <summary>
		/// 指定したフォルダの転送時刻を返す
		/// </summary>
		public static DateTime GetTransferTime(string fullname)
		{
			if (_transferDic.ContainsKey(fullname))
				return _transferDic[fullname];
			return DateTime.MinValue;
		}

		/// <summary>
		/// 不在フォルダキャッシュの掃除を行う
		/// </summary>
		public static void Vacuum()
		{
			// Deletes rows for folders that no longer exist from folder_property and subtitles in
			// one transaction, then compacts the file. It does not take lcdb and does not touch
			// the Items cache.
			try
			{
				var list = new List<string>();

				using (var cnn = new SQLiteConnection(FolderProperty.connection_string))
				{
					cnn.Open();
					using (var tran = cnn.BeginTransaction())
					{
						try
						{
							// folder_property
							using (var cmd = cnn.CreateCommand())
							{
								cmd.CommandText = "select full_name from folder_property";
								using (var rd = cmd.ExecuteReader())
								{
									while (rd.Read())
									{
										// A NULL column converts to an empty string, which
										// Directory.Exists reports as missing.
										var fullname = Convert.ToString(rd[0] ?? "");
										if (!Directory.Exists(fullname))
											list.Add(fullname);
									}
								}
							}
							// Paths are collected first and deleted afterwards, so the reader is
							// closed before the delete commands run on the same connection.
							if (list.Count != 0)
							{
								using (var cmd = cnn.CreateCommand())
								{
									cmd.CommandText = "delete from folder_property where full_name= @full_name";
									var p_fullname = new SQLiteParameter() { ParameterName = "full_name", DbType = System.Data.DbType.String };
									cmd.Parameters.Add(p_fullname);
									foreach (var fullname in list)
									{
										p_fullname.Value = fullname;
										cmd.ExecuteNonQuery();
									}
								}
							}

							list.Clear();
							// subtitles
							using (var cmd = cnn.CreateCommand())
							{
								cmd.CommandText = "select distinct full_name from subtitles";
								using (var rd = cmd.ExecuteReader())
								{
									while (rd.Read())
									{
										var fullname = Convert.ToString(rd[0] ?? "");
										if (!Directory.Exists(fullname))
											list.Add(fullname);
									}
								}
							}
							if (list.Count != 0)
							{
								using (var cmd = cnn.CreateCommand())
								{
									cmd.CommandText = "delete from subtitles where full_name= @full_name";
									var p_fullname = new SQLiteParameter() { ParameterName = "full_name", DbType = System.Data.DbType.String };
									cmd.Parameters.Add(p_fullname);
									foreach (var fullname in list)
									{
										p_fullname.Value = fullname;
										cmd.ExecuteNonQuery();
									}
								}
							}
							tran.Commit();
						}
						catch
						{
							// Any failure rolls back both tables' deletes together.
							tran.Rollback();
						}
					}
					// SQLite cannot run VACUUM inside a transaction, so it runs after the
					// transaction block.
					using (var cmd = cnn.CreateCommand())
					{
						cmd.CommandText = "VACUUM";
						cmd.ExecuteNonQuery();
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Does not Flush first, so unsaved edits are not reflected. Returns title and path pairs
		/// ordered by folder_name without checking that the directories exist.
		/// </summary>
		internal static async Task<List<FolderSearchItem>> GetSearchItems()
		{
			return await Task.Run(() =>
			{
				lock (lcdb)
				{
					var SQL = "select folder_name,full_name from folder_property where  has_videofile=1 and is_exclusion=0 order by folder_name";
					var list = new List<FolderSearchItem>();

					using (var cnn = new SQLiteConnection(FolderProperty.connection_string))
					using (var cmd = cnn.CreateCommand())
					{
						cnn.Open();
						cmd.CommandText = SQL;

						using (var rd = cmd.ExecuteReader())
						{
							while (rd.Read())
							{
								var item = new FolderSearchItem { Title = rd.GetStringEX(0), Fullname = rd.GetStringEX(1) };
								list.Add(item);
							}
						}
					}
					return list;
				}
			});
		}

		/// <summary>
		/// Walks the shell tree of the Videos library depth-first, blocking on Get for each folder.
		/// Only a completed walk clears CommonSetting.Crawler; a cancellation or any other
		/// exception ends in the empty catch and leaves the setting as it was.
		/// </summary>
		private static void Crawler(CancellationToken token)
		{
			try
			{
				// 専用スレッドを低優先で実行
				Thread.CurrentThread.Priority = ThreadPriority.Lowest;

				var videos = (ShellObject)KnownFolders.VideosLibrary;
				foreach (var folder in GetFolders(videos))
				{
					var item = Get(folder).Result;
					if (item != null)
					{
						try
						{
							// Refreshes HasVideoFile only for entries whose IsEdit is set, looking
							// only at files directly in the folder, not in subfolders; a folder
							// that denies access keeps its previous value.
							if (item.IsEdit && Directory.Exists(folder))
								item.HasVideoFile = Directory.GetFiles(folder).Any(x => (MyTools.IsVideoFile(x)));
						}
						catch (UnauthorizedAccessException)
						{
						}

						// Cancellation is checked once per cached entry, so Close can stop the
						// walk between folders.
						token.ThrowIfCancellationRequested();

						// 速度がおちてしまう…
						Thread.Sleep(10);
					}
				}
				CommonSetting.Crawler = false;
			}
			catch
			{
			}
		}

		private static string escapeString(string name)
		{
			// For example "50%_off" becomes "%50#%#_off%", and a '#' in the text becomes "##" so
			// it matches literally.
			var s = Regex.Replace(name, @"[_%\[#]", "#$0");
			return $"%{s}%";
		}

		/// <summary>
		/// Lazy and recursive: a container yields its own parsing name before its children's, and
		/// non-container items yield nothing.
		/// </summary>
		private static IEnumerable<string> GetFolders(ShellObject so)
		{
			if (so is ShellContainer sc)
			{
				yield return sc.ParsingName;
				foreach (var s in sc)
				{
					foreach (var v in GetFolders(s))
						yield return v;
				}
			}
		}

		/// <summary>
		/// キャッシュの内容を更新します。
		/// </summary>
		private static async Task Update()
		{
			await Task.Run(() =>
			{
				bool hasEdit;
				// A cheap check under lcItems only, so ticks with no edits never take lcdb or open
				// a connection.
				lock (lcItems)
					hasEdit = Items.Any(x => x.Value.IsEdit);

				if (hasEdit)
				{
					lock (lcdb)
					{
						try
						{
							using (var cnn = new SQLiteConnection(FolderProperty.connection_string))
							{
								cnn.Open();
								using (var tran = cnn.BeginTransaction())
								{
									// The ToArray snapshot is the exact set written in this
									// transaction, and the same set is re-marked as edited if it
									// fails.
									var list = Items.Values.Where(x => x.IsEdit).ToArray();
									try
									{
										// Each item's Update writes through the shared connection,
										// so all writes commit or roll back together.
										foreach (var item in list)
											item.Update(cnn);
										tran.Commit();
									}
									catch (Exception ex)
									{
										_logger.Error(ex);
										tran.Rollback();
										// ロールバックで書き込みが戻るので次回に再度書き込む
										foreach (var item in list)
											item.IsEdit = true;
									}
								}
							}
						}
						catch (SQLiteException ex)
						{
							// Catches SQLite errors raised while opening the connection or the
							// transaction; errors during the item writes are handled by the inner
							// catch.
							_logger.Error("SQL Exception", ex);
						}
					}
				}
			});
		}

		/// <summary>
		/// async void because event handlers return void; an exception that escapes Update is
		/// raised on the dispatcher instead of being returned to a caller.
		/// </summary>
		private static async void UpdateTimer_Tick(object sender, EventArgs e)
		{
			await Update();
		}

		#endregion Methods

		#region Fields

		/// <summary>
		/// Creation dates from the last GetAsCreationDate call, keyed by full path; _playDic and
		/// _transferDic do the same for the other two date queries.
		/// </summary>
		private static Dictionary<string, DateTime> _createDic;
		private static Logger _logger;
		private static Dictionary<string, DateTime> _playDic;
		private static Dictionary<string, DateTime> _transferDic;
		private static CancellationTokenSource cancelSrc;
		/// <summary>
		/// Keyed by the exact folder string with the default case-sensitive comparer, so paths that
		/// differ only in case get separate entries.
		/// </summary>
		private static Dictionary<string, FolderProperty> Items;
		/// <summary>
		/// Serializes database access among the queries, Get and Update.
		/// </summary>
		private static object lcdb;
		private static volatile object lcget;
		/// <summary>
		/// Guards Items between Get's Add and Update's first scan.
		/// </summary>
		private static object lcItems;
		private static DispatcherTimer UpdateTimer;

		#endregion Fields
	}
}

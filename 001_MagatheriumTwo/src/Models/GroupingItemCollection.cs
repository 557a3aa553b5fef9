/*
 * Mirrors an in-memory ObservableCollection of GroupingItem objects into the Transfer table of a
 * SQLite file in the data folder. The first read of Instance runs Init once, which creates the
 * table, waits five seconds, loads rows whose folders exist, and then starts a three-second
 * DispatcherTimer. Callers mark items with IsEdit or call Remove, which queues the item's ID. Each
 * tick runs Update on a worker thread, which deletes queued IDs and rewrites edited rows in one
 * transaction under lcUpdate and MyTools.DatabaseLock. Vacuum is static and independent of the
 * instance.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace MagatheriumTwo.Models
{
    public class GroupingItemCollection
    {
        /// <summary>
        /// 保存先
        /// </summary>
        static string connection_string = $"Data Source='{Path.Combine(MyTools.GetDataFolder(), "transfer.sqlite")}'";
        #region シングルトン

        /// <summary>
        /// Stays null until the first read of Instance creates the only object.
        /// </summary>
        private static GroupingItemCollection _instance = null;

        private GroupingItemCollection()
        {
            // The static lcinit lock and the IsInit check keep Init from running twice on this
            // object.
            lock (lcinit)
            {
                if (!IsInit)
                {
                    IsInit = true;
                    Init();
                }
            }
        }

        public static GroupingItemCollection Instance
        {
            get
            {
                // Building the object runs Init, which creates a DispatcherTimer on
                // Application.Current.Dispatcher, so a WPF Application must already exist at first
                // access.
                if (_instance == null)
                {
                    _instance = new GroupingItemCollection();
                }

                return _instance;
            }
        }
        #endregion

        #region プロパティ
        /// <summary>
        /// Init enables collection synchronization on this list, so LoadItems and AddRange can add
        /// to it from worker threads while it is bound to the UI.
        /// </summary>
        ObservableCollection<GroupingItem> _Items = new ObservableCollection<GroupingItem>();
        public ObservableCollection<GroupingItem> Items
        {
            get { return _Items; }
        }
        #endregion

        /// <summary>
        /// The add runs under lcUpdate, the same lock Update holds, so a tick already writing
        /// finishes first. Added items are written only if they carry IsEdit when a later tick
        /// runs; those with ID 0 get an ID then.
        /// </summary>
        public async Task AddRange(List<GroupingItem> aitems)
        {
            _updateTimer.Stop();
            await Task.Run(() =>
            {
                lock (lcUpdate)  // ロックを取得する
                {
                    aitems.ForEach(x => Items.Add(x));
                }
            });
            // If Init is still in its five-second wait, this starts the timer before LoadItems has
            // run.
            _updateTimer.Start();
        }
        /// <summary>
        /// Matching is exact, case-sensitive string equality on FullName. The result is lazy and is
        /// evaluated when the caller iterates it.
        /// </summary>
        public IEnumerable<GroupingItem> GetItemsFromFolder(string folder)
        {
            foreach (var item in _Items.Where(x => x.FullName == folder))
            {
                yield return item;
            }
        }
        /// <summary>
        /// Yields one SearchText per matching item, so a folder with three groupings yields three
        /// strings, and an unknown folder yields none.
        /// </summary>
        public IEnumerable<string> GetKeywords(string folder)
        {
            foreach (var item in _Items.Where(x => x.FullName == folder).Select(x => x.SearchText))
            {
                yield return item;
            }
        }
        /// <summary>
        /// Shared by AddRange, LoadItems, Remove and Update, and given to the binding as the list's
        /// synchronization lock, so that changing the list and writing it to the database never
        /// interleave.
        /// </summary>
        private object lcUpdate = new object();
        static object lcinit = new object();
        static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The ID is queued, and the next Update deletes that row. An ID of 0 means the item was
        /// never stored, and RemoveItem ignores it. Always returns true, even if the item was not
        /// in the list.
        /// </summary>
        public bool Remove(GroupingItem item)
        {
            lock (lcUpdate)
            {
                _removeID.Push(item.ID);
                _Items.Remove(item);
            }
            return true;
        }
            /// <summary>
            /// Pending row deletions. Update deletes them inside its transaction and clears this
            /// after the commit.
            /// </summary>
            private Stack<int> _removeID;
        private DispatcherTimer _updateTimer;
        private bool IsInit;

        // 一覧帳簿のゴミ削除
        public static void Vacuum()
        {
            try
            {
                // Collects every stored folder path that no longer exists. For example, rows for
                // folders A and B where only A exists leave just B here.
                List<string> remove = new List<string>();
                using (SQLiteConnection connection = new SQLiteConnection(connection_string))
                {
                    connection.Open();
                    using (SQLiteTransaction trans = connection.BeginTransaction())
                    {
                        try
                        {
                            using (SQLiteCommand command = connection.CreateCommand())
                            {
                                command.CommandText = "select full_name from Transfer";

                                using (SQLiteDataReader reader = command.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        var full_name = Convert.ToString(reader[0] ?? "");
                                        if (!Directory.Exists(full_name))
                                        {
                                            remove.Add(full_name);
                                        }
                                    }
                                }
                            }

                            // Deleting starts only after the reader is disposed, so no rows are
                            // deleted while a reader is still open on the connection.
                            if (remove.Count != 0)
                            {
                                using (SQLiteCommand remove_command = connection.CreateCommand())
                                {
                                    remove_command.CommandText = "delete from Transfer where full_name= @full_name";
                                    // One command and one parameter are reused, and only the value
                                    // changes per path. A path listed twice deletes nothing the
                                    // second time.
                                    var remove_param = new SQLiteParameter() { ParameterName = "full_name", DbType = System.Data.DbType.String };
                                    remove_command.Parameters.Add(remove_param);
                                    foreach (var r in remove)
                                    {
                                        remove_param.Value = r;
                                        remove_command.ExecuteNonQuery();
                                    }
                                }
                            }
                            trans.Commit();
                        }
                        catch
                        {
                            trans.Rollback();
                        }
                    }
                    // Runs outside the transaction, because SQLite rejects VACUUM inside one. It
                    // also runs after a rollback, rewriting the file to reclaim space freed by
                    // deletes.
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "VACUUM";
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// タイマーに支配された更新処理
        /// </summary>
        private async void _updateTimer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer first means a slow Update never overlaps the next tick. The next
            // three-second wait starts only after Update returns.
            _updateTimer.Stop();
            try
            {
                await Task.Run(() =>
                {
                    Update();
                });
            }
            catch (SQLiteException ex)
            {
                _logger.Error(ex);
            }
            _updateTimer.Start();
        }

        /// <summary>
        /// Returns max(id)+1, so ids 1, 2 and 7 give 8, and an empty table, where max is NULL,
        /// gives 1. Inside Update's transaction, rows inserted earlier in the same loop are already
        /// counted, so two new items get consecutive ids.
        /// </summary>
        private int GetNextID(SQLiteConnection conn)
        {
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = "select max(id) from Transfer";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        if (reader.GetValue(0) is DBNull)
                        {
                            return 1;
                        }
                        else
                        {
                            return reader.GetInt32(0) + 1;
                        }
                    }
                }
            }
            return 1;
        }

        /// <summary>
        /// Everything before the first await runs inside the constructor, so the table, the stack
        /// and the timer exist once Instance returns. Loading and the timer start follow after the
        /// delay.
        /// </summary>
        private async void Init()
        {
            // GCと一覧へのバインディング更新（UIスレッドで行わないとダメ）
            BindingOperations.EnableCollectionSynchronization(_Items, lcUpdate);

            // テーブルを作成
            string create_sql = "create table if not exists [Transfer] ([id] INTEGER NOT NULL UNIQUE,[full_name] TEXT NOT NULL,[search_text] TEXT NOT NULL,[title] TEXT NOT NULL,PRIMARY KEY(id));";
            // "create table if not exists" leaves an existing table and its rows untouched on
            // later runs.
            using (SQLiteConnection connection = new SQLiteConnection(connection_string))
            using (SQLiteCommand command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = create_sql;
                command.ExecuteNonQuery();
            }

            _removeID = new Stack<int>();

            // タイマー生成
            _updateTimer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher);
            _updateTimer.Interval = TimeSpan.FromSeconds(3);
            _updateTimer.Tick += _updateTimer_Tick;

            // 起動が終わってから復元しないと帳簿一覧がおかしくなる
            await Task.Delay(5000);

            // DBから登録帳簿を読み込む
            await Task.Run(() =>
            {
                LoadItems();
            });

            // The timer starts only after loading, so no Update runs against a half-loaded list.
            _updateTimer.Start();
        }

        /// <summary>
        /// Rows whose folder is missing are skipped but stay in the table until Vacuum deletes
        /// them. Loaded items have IsEdit false, so the first Update does not rewrite them.
        /// </summary>
        private void LoadItems()
        {
            string select = "select id,full_name,title,search_text from Transfer";

            lock (lcUpdate)
            lock (MyTools.DatabaseLock)
            {
                using (SQLiteConnection connection = new SQLiteConnection(connection_string))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = select;
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (Directory.Exists(reader.GetString(1)))
                            {
                                GroupingItem item = new GroupingItem();
                                item.ID = reader.GetInt32(0);
                                item.FullName = reader.GetString(1);
                                item.Title = reader.GetString(2);
                                item.SearchText = reader.GetString(3);
                                item.IsEdit = false;
                                item.IsUnlink = !Directory.Exists(item.FullName);
                                _Items.Add(item);

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deleting an edited item's old row first lets the following INSERT reuse its id, which
        /// the UNIQUE primary key would otherwise reject. Items with ID 0 have no row, so nothing
        /// is deleted.
        /// </summary>
        private void RemoveItem(SQLiteConnection conn,GroupingItem item)
        {
            if (item.ID > 0)
            {
                using (SQLiteCommand command = conn.CreateCommand())
                {
                    command.CommandText = "delete from Transfer where id =@id";
                    command.Parameters.Add(new SQLiteParameter("id", item.ID));
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Used for IDs queued by Remove. Non-positive IDs never touch the database.
        /// </summary>
        private void RemoveItem(SQLiteConnection conn, int id)
        {
            if (id > 0)
            {
                using (SQLiteCommand command = conn.CreateCommand())
                {
                    command.CommandText = "delete from Transfer where id =@id";
                    command.Parameters.Add(new SQLiteParameter("id", id));
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 更新されていれば一覧の内容をDBに反映する
        /// </summary>
        private void Update()
        {
            lock (lcUpdate)  // ロックを取得する
            {
                // Skips opening the database when nothing is edited and nothing is queued for
                // removal.
                if (Items.Where(x => x.IsEdit).Count() > 0 || _removeID.Count() > 0)
                {
                    lock (MyTools.DatabaseLock)  // DBアクセスはロックするので離れた場所でやる
                    {
                        using (SQLiteConnection conn = new SQLiteConnection(connection_string))
                        {
                            conn.Open();
                            using (SQLiteTransaction trans = conn.BeginTransaction())
                            {
                                var edited = Items.Where(x => x.IsEdit).ToArray();
                                try
                                {
                                    // Queued deletions run before edited items are rewritten.
                                    foreach (var id in _removeID)
                                    {
                                        RemoveItem(conn, id);
                                    }
                                    // Each edited item becomes delete-then-insert in the same
                                    // transaction. An item with ID 4 loses its old row and gets a
                                    // new one with id 4, while an item with ID 0 first gets
                                    // max(id)+1.
                                    foreach (var item in edited)
                                    {
                                        // 変更されてい正常なアイテムのみ更新
                                        RemoveItem(conn, item);
                                        if (item.ID == 0)
                                        {
                                            item.ID = GetNextID(conn);
                                        }

                                        using (SQLiteCommand command = conn.CreateCommand())
                                        {
                                            command.CommandText = "INSERT INTO  Transfer (ID, full_name, title, search_text) values(@ID, @full_name, @title, @search_text) ";

                                            command.Parameters.Add(new SQLiteParameter("ID", item.ID));
                                            command.Parameters.Add(new SQLiteParameter("full_name", item.FullName));
                                            command.Parameters.Add(new SQLiteParameter("title", item.Title));
                                            command.Parameters.Add(new SQLiteParameter("search_text", item.SearchText));

                                            command.ExecuteNonQuery();
                                            // Cleared per item right after its insert, so later
                                            // ticks skip it.
                                            item.IsEdit = false;
                                        }
                                    }
                                    trans.Commit();
                                    _removeID.Clear();
                                }
                                catch(Exception ex)
                                {
                                    // The exception is logged and Commit is never reached.
                                    // Disposing the transaction without a commit undoes its
                                    // deletes and inserts, so the queued IDs stay and the edited
                                    // items are marked again for the next tick.
                                    _logger.Error(ex);
                                    foreach (var item in edited)
                                    {
                                        item.IsEdit = true;
                                    }
                                }
                            }
                        }
                       
                    }
                }

            }
        }
    }
}

/*
 * Keeps the per-folder viewing settings of a video folder (category, wiki lookup indices, resume
 * point, flags and dates) together with a list of numbered episode subtitles, and persists them in
 * a local SQLite file that holds a folder_property table and a subtitles table, both keyed by the
 * folder's full path. The constructor makes sure the schema exists. It then loads the row stored
 * for the exact path. Failing that, it uses a row whose folder_name matches the folder's name,
 * found after skipping up past any trailing path segments listed in CommonSetting.ThrowWords. All
 * loaded values live in one cached Profile object; each setter that stores into it raises IsEdit
 * on a real change, and IsEdit calls the callback given to the constructor. Nothing is written
 * until Update is called with an open connection; it replaces the profile row, and the subtitle
 * rows when they changed, by delete-then-insert, and then clears IsEdit.
 */
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Linq;
using System.IO;

namespace MagatheriumTwo.Models
{
    /// <summary>
    /// Each instance is bound to one folder path held in _folder. That path is the full_name key
    /// for both tables, so changing Folder after loading makes the next Update write under the new
    /// key.
    /// </summary>
    public class FolderProperty
    {
        #region Profile

        // 毎回しんどいのでキャッシュする
        public class Profile
        {
            // フォルダの分類
            public string category = "";
            // 見始めたチェックポイント%
            public int CheckStart;
            // 作成
            public DateTime CreateDate = DateTime.MinValue;
            // サブタイトル除外
            public bool exclusion;
            /// <summary>
            /// フォルダ名
            /// </summary>
            public string folder_name = "";
            /// <summary>
            /// Saved as its integer value in group_mode and turned back with Enum.ToObject, which
            /// also accepts numbers that no enum member names.
            /// </summary>
            public FOLDER_GROUP_MODE group_mode;
            // 映像ファイルがある
            public bool HasVideoFile;
            // 百話突入
            public bool? hyakuwa;
            /// <summary>
            /// 非表示語句
            /// </summary>
            public string IgnoreString = "";
            // お気に入り
            public bool IsFavolite;
            // ワイドフォーマットで見る
            public bool IsWide = true;
            // 転送禁止
            public bool IsTransferDisabled;
            /// <summary>
            /// あぼーん語句
            /// </summary>
            public string ng_word;
            // 見始めたエピソードナンバー
            public double resume_episode_no;
            // レジューム info
            public string resumeFile = "";
            // 見始め位置
            public long resumePosition;
            /// <summary>
            /// Resume elapsed time in seconds. The ResumeSpan property converts it to and from
            /// TimeSpan, so a stored 90.5 reads back as 00:01:30.5.
            /// </summary>
            public double resumeSpan;
            /// <summary>
            /// Held only in this cache, because neither the select nor the insert covers it. It
            /// starts at zero for every newly constructed FolderProperty.
            /// </summary>
            public float resumeVlcPosition;
            /// <summary>
            /// Written to lastplay_date. MinValue stands until a loaded row or a setter supplies a
            /// date.
            /// </summary>
            public DateTime LastPlayDate = DateTime.MinValue;
            // 最終転送
            public DateTime LastTransferTime = DateTime.MinValue;
            // サブタイトル
            public int subtitle = -1;

            /// <summary>
            /// Saved in wiki_subtitle2_index. The -1 default lasts only until a loaded row
            /// overwrites it.
            /// </summary>
            public int subtitle2 = -1;
            // サブタイトル
            public int subtitle3 = -1;
            /// <summary>
            /// Episode subtitles in memory. ReadSubtitleTable fills the list and
            /// UpdateSubtitleTable writes it back. Saving needs at most one item per No, because
            /// the subtitles table is unique on full_name and no.
            /// </summary>
            public ObservableCollection<SubtitleItem> SubtitleItems = new ObservableCollection<SubtitleItem>();
            // 検索テーブルの位置
            public int TableIndex = -1;
            public string title = "";
            // 更新
            public DateTime UpdateDate = DateTime.MinValue;
            // 話数
            public int wasu = -1;
            // wikiアドレス
            public string WikiAddress = "";
        }

        #endregion

        #region SubtitleItem
        /// <summary>
        /// Observable subtitle entry for binding; Prism's SetProperty raises PropertyChanged only
        /// when the new value differs. Changing these properties does not set the owner's IsEdit or
        /// IsSubtitleEdit, so edits made through items returned by GetSubtitles reach the database
        /// only if something else marks the subtitles as edited.
        /// </summary>
        public class SubtitleItem : BindableBase
        {
            private bool _IsUsing;
            private double _No;
            private string _Title;

            /// <summary>
            /// Not stored in the subtitles table; it lives only in memory for the current instance.
            /// </summary>
            public bool IsUsing
            {
                get => _IsUsing;
                set => SetProperty(ref _IsUsing, value);
            }

            /// <summary>
            /// Held as a double, and written to and read from the no column as a double, so
            /// GetSubtitle matches on exact double equality.
            /// </summary>
            public double No
            {
                get => _No;
                set => SetProperty(ref _No, value);
            }

            public string Title
            {
                get => _Title;
                set => SetProperty(ref _Title, value);
            }
        }
        #endregion

        //  キャッシュデーター
        private FolderProperty.Profile _profile;

        // テーブル行ロック
        private object initLc = new object();
        /// <summary>
        /// Set together with IsEdit when subtitle items change or when a row is borrowed through
        /// the folder-name fallback. UpdateSubtitleTable rewrites the subtitle rows only while it
        /// is true and clears it afterwards.
        /// </summary>
        private bool IsSubtitleEdit;
        private object semaphore = new object();

        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Process-wide flag that lets CreateDatabase do its schema work once; it is read and
        /// written only under lcCreate.
        /// </summary>
        private static bool _is_first = false;
        private static object lcCreate = new object();
        private static object lcDatabase = new object();

        /// <summary>
        /// Static, so Update calls from every instance run one at a time, not just repeated calls
        /// on one folder.
        /// </summary>
        private static object lcUpdate = new object();
        private bool _is_edit;
        private string _folder = "";
        /// <summary>
        /// Points at folderproperty.sqlite inside MyTools.GetDataFolder(), with the path wrapped in
        /// single quotes inside Data Source. As a static initializer it is built once, when the
        /// class is first used.
        /// </summary>
        public static string connection_string = "Data Source='"
                    + System.IO.Path.Combine(MyTools.GetDataFolder(), "folderproperty.sqlite") + "'";

        /// <summary>
        /// Creates both tables and the folder_property indexes when they are missing. It also
        /// upgrades an older folder_property that lacks has_videofile by adding the newer columns.
        /// Every constructor calls it, but it does the work only on the first call in the process.
        /// </summary>
        public static void CreateDatabase()
        {
            lock (lcCreate)
            {
                if (_is_first == false)
                {
                    // The flag is set before any SQL runs, so if this call throws, later calls
                    // return at once without trying again.
                    _is_first = true;
                    // full_name, the folder's full path, is the primary key of folder_property.
                    // subtitles is keyed by full_name plus no, so each folder holds one title per
                    // episode number.
                    string[] create_table_query = new string[]{
                         "create table if not exists [folder_property] ("
                        +"[full_name] TEXT NOT NULL UNIQUE,"
                        +"[folder_name] TEXT NOT NULL,"
                        +"[category] TEXT,"
                        +"[is_exclusion] INTEGER NOT NULL DEFAULT '0',"
                        +"[wiki_url] TEXT,"
                        +"[wiki_table_index] INTEGER NOT NULL DEFAULT '0',"
                        +"[wiki_wasu_index] INTEGER NOT NULL DEFAULT '0',"
                        +"[wiki_subtitle_index] INTEGER NOT NULL DEFAULT '0',"
                        +"[wiki_subtitle2_index] INTEGER NOT NULL DEFAULT '0',"
                        +"[wiki_subtitle3_index] INTEGER NOT NULL DEFAULT '0',"
                        +"[wiki_check_start] INTEGER NOT NULL DEFAULT '0',"
                        +"[resume_file] TEXT,"
                        +"[resume_span] REAL NOT NULL DEFAULT '0',"
                        +"[is_hundred_over] INTEGER NOT NULL DEFAULT '0',"
                        +"[ng_word] TEXT,"
                        +"[resume_episode_no] INTEGER NOT NULL DEFAULT '0',"
                        +"[group_mode] INTEGER NOT NULL DEFAULT '0',"
                        +"[is_wide] INTEGER,"

                        +"[has_videofile]  INTEGER NOT NULL DEFAULT '0',"
                        +"[create_date] DATETIME,"
                        +"[update_date] DATETIME,"
                        +"[lastplay_date] DATETIME,"
                        +"[is_favolite]  INTEGER NOT NULL DEFAULT '0',"
                        +"[last_transfer_date] DATETIME,"
                        +"[is_transfer_disabled] INTEGER DEFAULT '0',"

                        +"PRIMARY KEY(full_name));",
                         "create table if not exists [subtitles] ("
                        +"[full_name] TEXT NOT NULL,"
                        +"[no] INTEGER NOT NULL,"
                        +"[folder_name] TEXT,"
                        +"[subtitle] TEXT NOT NULL,"
                        +"UNIQUE([full_name],[no]) "
                        +"PRIMARY KEY(full_name,no));"
                    };
                    // A dedicated connection for the schema work, closed when the using block
                    // ends. HasColumn below opens its own second connection to the same file.
                    using (var conn = new SQLiteConnection(connection_string))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            // Runs each create statement on the same command. Because of "if not
                            // exists", they do nothing for tables that are already there.
                            foreach (var item in create_table_query)
                            {
                                // テーブル生成
                                cmd.CommandText = item;
                                cmd.ExecuteNonQuery();
                            }

                        }

                        // has_videofile serves as the marker for the older schema; when it is
                        // absent, all six columns below are added in one pass.
                        if (!HasColumn("folder_property", "has_videofile"))
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                // SQLite's ALTER TABLE adds one column per statement, so each
                                // column gets its own ExecuteNonQuery.
                                cmd.CommandText = "alter table folder_property add column [has_videofile]  INTEGER NOT NULL DEFAULT '0'";
                                cmd.ExecuteNonQuery();

                                cmd.CommandText = "alter table folder_property add column [create_date] DATETIME";
                                cmd.ExecuteNonQuery();

                                cmd.CommandText = "alter table folder_property add column [lastplay_date] DATETIME";
                                cmd.ExecuteNonQuery();

                                cmd.CommandText = "alter table folder_property add column [is_favolite]  INTEGER NOT NULL DEFAULT '0'";
                                cmd.ExecuteNonQuery();

                                cmd.CommandText = "alter table folder_property add column [last_transfer_date] DATETIME";
                                cmd.ExecuteNonQuery();

                                cmd.CommandText = "alter table folder_property add column [is_transfer_disabled] INTEGER DEFAULT '0'";
                                cmd.ExecuteNonQuery();
                            }
                        }

                        // index作成

                        var indexes = MyTools.GetDBIndexs(conn);
                        // MyTools.GetDBIndexs returns the existing index names, and each index is
                        // created only when its exact name is absent. Reruns on an existing file
                        // therefore add nothing.
                        using (var cmd = conn.CreateCommand())
                        {
                            if (!indexes.Any(x => x == "Index_folde_name"))
                            {
                                cmd.CommandText = "CREATE INDEX [Index_folde_name] ON [folder_property]([folder_name])";
                                cmd.ExecuteNonQuery();
                            }
                            if (!indexes.Any(x => x == "Index_create_date"))
                            {
                                cmd.CommandText = "CREATE INDEX [Index_create_date] ON [folder_property]([create_date])";
                                cmd.ExecuteNonQuery();
                            }
                            if (!indexes.Any(x => x == "Index_update_date"))
                            {
                                cmd.CommandText = "CREATE INDEX [Index_update_date] ON [folder_property]([update_date])";
                                cmd.ExecuteNonQuery();
                            }
                            if (!indexes.Any(x => x == "Index_lastplay_date"))
                            {
                                cmd.CommandText = "CREATE INDEX [Index_lastplay_date] ON [folder_property]([lastplay_date])";
                                cmd.ExecuteNonQuery();
                            }
                            if (!indexes.Any(x => x == "Index_is_favolite"))
                            {
                                cmd.CommandText = "CREATE INDEX [Index_is_favolite] ON [folder_property]([is_favolite])";
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the profile for folder. The callback is stored first because setters called during
        /// loading set IsEdit, which invokes it without a null check, so isEditChanged must not be
        /// null.
        /// </summary>
        public FolderProperty(string folder, Action isEditChanged)
        {
            lock (semaphore)
            {
                IsEditChanged = isEditChanged;
                // Ensures the tables exist before the first query; after the first instance in the
                // process this returns at once.
                CreateDatabase();

                IsNewFile = false;
                // _folder must be set before reading, because the folder-name fallback in
                // ReadtFolderProfileTable starts from this.Folder.
                _folder = folder;
                _profile = new Profile();

                // True when a row was found, either by exact path or, failing that, by
                // folder_name. In the second case IsEdit is already set, so the borrowed values
                // are saved under this path on the next Update.
                if (ReadtFolderProfileTable(folder))
                {
                    //	自身にサブタイトル設定がある場合には自分を使用
                    if (_profile.WikiAddress.Length > 0)
                    {
                        // Subtitles are loaded by this folder's full path only when a wiki address
                        // is set; otherwise the list stays empty.
                        ReadSubtitleTable(folder);
                    }
                }
                else
                {
                    // Reached only when no row was found. GetCategory climbs past ThrowWords
                    // segments and, as a side effect, sets FolderName to the first ancestor whose
                    // name is not in the list.
                    var category = GetCategory(folder);
                    if (category.Length > 0)
                    {
                        // A second read with the same path. Its result decides between loading
                        // subtitles and marking the profile as new.
                        if (ReadtFolderProfileTable(folder))
                        {
                            //	配下にサブタイトル設定がある場合には配下を使用
                            if (_profile.WikiAddress.Length > 0)
                            {
                                ReadSubtitleTable(folder);
                                IsEdit = true;
                                IsSubtitleEdit = true;
                            }
                        }
                        else
                        {
                            // Within this class IsNewFile becomes true only on this path: no row
                            // matched, and the folder sits under at least one ThrowWords segment,
                            // since the category is non-empty.
                            IsNewFile = true;
                            IsEdit = true;
                            IsSubtitleEdit = true;
                        }
                        // Assigned to the field directly rather than through Category, so this
                        // step alone does not raise IsEdit.
                        _profile.category = category;
                    }
                }
                // Falls back to the last path segment when nothing else set a name; for example,
                // D:\anime\Foo gives Foo.
                if (_profile.folder_name.Length == 0)
                {
                    var dir = new DirectoryInfo(folder);
                    _profile.folder_name = dir.Name;
                }
            }
        }

        /// <summary>
        /// This setter shows the pattern the profile properties below share. Under the instance
        /// lock, only a changed value is stored and then IsEdit is set, so assigning the same value
        /// neither dirties the profile nor fires the callback.
        /// </summary>
        public string Category
        {
            get => _profile.category;
            set
            {
                lock (semaphore)
                {
                    if (_profile.category != value)
                    {
                        _profile.category = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// チェックポイント
        /// </summary>
        public int CheckStart
        {
            get => _profile.CheckStart;
            set
            {
                lock (semaphore)
                {
                    if (_profile.CheckStart != value)
                    {
                        _profile.CheckStart = value;
                        IsEdit = true;
                    }
                }
            }
        }

        public DateTime CreateDate
        {
            get => _profile.CreateDate;
            set
            {
                lock (semaphore)
                {
                    if (_profile.CreateDate != value)
                    {
                        _profile.CreateDate = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// 除外リストに入っているか確認
        /// </summary>
        public bool Exclusion
        {
            // When true, AddSubtitle and SetSubtitle ignore their input and GetSubtitle returns
            // empty. The list already held is kept and is still saved.
            get => _profile.exclusion;

            set
            {
                lock (semaphore)
                {
                    if (_profile.exclusion != value)
                    {
                        _profile.exclusion = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// Changes both the key used by Update and the base directory used by ResumeFile, without
        /// setting IsEdit.
        /// </summary>
        public string Folder
        {
            get => _folder;
            set => _folder = value;
        }

        // フォルダの名前
        public string FolderName
        {
            get => _profile.folder_name;
            set
            {
                lock (semaphore)
                {
                    if (_profile.folder_name != value)
                    {
                        _profile.folder_name = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// フォルダ内をグループ化して管理するか
        /// </summary>
        public FOLDER_GROUP_MODE GroupMode
        {
            get => _profile.group_mode;

            set
            {
                lock (semaphore)
                {
                    if (_profile.group_mode != value)
                    {
                        _profile.group_mode = value;
                        IsEdit = true;
                    }
                }
            }
        }

        public bool HasVideoFile
        {
            get => _profile.HasVideoFile;
            set
            {
                lock (semaphore)
                {
                    if (_profile.HasVideoFile != value)
                    {
                        _profile.HasVideoFile = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// 非表示用の除外文字列
        /// </summary>
        public string IgnoreString
        {
            // Kept only in memory, because no column holds it. It starts empty for each new
            // instance.
            get => _profile.IgnoreString;
            set
            {
                lock (semaphore)
                {
                    if (_profile.IgnoreString != value)
                    {
                        _profile.IgnoreString = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// 編集中フラグ
        /// </summary>
        public bool IsEdit
        {
            get => _is_edit;

            // Only true notifies the callback. Clearing the flag after a save is silent, and
            // setting true again while already dirty notifies again.
            set
            {
                _is_edit = value;
                if (value) IsEditChanged();
            }
        }

        public bool IsFavolite
        {
            get => _profile.IsFavolite;
            set
            {
                if (_profile.IsFavolite != value)
                {
                    _profile.IsFavolite = value;
                    IsEdit = true;
                }
            }
        }

        public bool IsNewFile
        {
            get;
            set;
        }

        public bool IsTransferDisabled
        {
            get => _profile.IsTransferDisabled;
            set
            {
                lock (semaphore)
                {
                    if (_profile.IsTransferDisabled != value)
                    {
                        _profile.IsTransferDisabled = value;
                        IsEdit = true;
                    }
                }
            }
        }

        public bool IsWide
        {
            get => _profile.IsWide;
            set
            {
                lock (semaphore)
                {
                    if (_profile.IsWide != value)
                    {
                        _profile.IsWide = value;
                        IsEdit = true;
                    }
                }
            }
        }

        public DateTime LastPlayTime
        {
            get => _profile.LastPlayDate;
            set
            {
                if (_profile.LastPlayDate != value)
                {
                    _profile.LastPlayDate = value;
                    IsEdit = true;
                }
            }
        }

        public DateTime LastTransferTime
        {
            get => _profile.LastTransferTime;
            set
            {
                if (_profile.LastTransferTime != value)
                {
                    _profile.LastTransferTime = value;
                    IsEdit = true;
                }
            }
        }

        /// <summary>
        /// 非表示用の除外文字列
        /// </summary>
        public string NgWord
        {
            // Returns empty instead of null so that Ignor変換 can test Length. The setter compares
            // against the raw field, so assigning empty to a null field still counts as a change.
            get => _profile.ng_word ?? "";
            set
            {
                lock (semaphore)
                {
                    if (_profile.ng_word != value)
                    {
                        _profile.ng_word = value;
                        IsEdit = true;
                    }
                }
            }
        }

        public double ResumeEpsodeNo
        {
            get => _profile.resume_episode_no;
            set
            {
                lock (semaphore)
                {
                    if (_profile.resume_episode_no != value)
                    {
                        _profile.resume_episode_no = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// 見始めファイルinf
        /// </summary>
        public string ResumeFile
        {
            // Rebuilds the path from the current folder and only the stored file name. A stored
            // D:\old\ep01.mp4 with folder E:\anime\X returns E:\anime\X\ep01.mp4, and an empty or
            // null value gives empty.
            get
            {
                if (string.IsNullOrEmpty(_profile.resumeFile) == false)
                {
                    return System.IO.Path.Combine(_folder, System.IO.Path.GetFileName(_profile.resumeFile));
                }
                return "";
            }
            set
            {
                lock (semaphore)
                {
                    // The comparison is against the stored raw value, not against the rebuilt path
                    // that the getter returns.
                    if (_profile.resumeFile != value)
                    {
                        _profile.resumeFile = value;
                        IsEdit = true;
                    }
                }
            }
        }

        public long ResumePosition
        {
            get => _profile.resumePosition;
            set
            {
                lock (semaphore)
                {
                    if (_profile.resumePosition != value)
                    {
                        _profile.resumePosition = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// 見始め経過時間
        /// </summary>
        public TimeSpan ResumeSpan
        {
            get => TimeSpan.FromSeconds(_profile.resumeSpan);
            set
            {
                lock (semaphore)
                {
                    if (_profile.resumeSpan != value.TotalSeconds)
                    {
                        _profile.resumeSpan = value.TotalSeconds;
                        IsEdit = true;
                    }
                }
            }
        }

        public float ResumeVlcPosition
        {
            get => _profile.resumeVlcPosition;
            set
            {
                lock (semaphore)
                {
                    if (_profile.resumeVlcPosition != value)
                    {
                        _profile.resumeVlcPosition = value;
                        IsEdit = true;
                    }
                }
            }
        }

        public int TableIndex
        {
            get => _profile.TableIndex;
            set
            {
                lock (semaphore)
                {
                    if (_profile.TableIndex != value)
                    {
                        _profile.TableIndex = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// Appends the category in parentheses when it has non-blank text; FolderName Foo with
        /// category Season2 BD gives Foo(Season2 BD).
        /// </summary>
        public string Title
        {
            get
            {
                if (_profile.category.Trim().Length == 0) return FolderName;
                return FolderName + "(" + _profile.category + ")";
            }
        }

        public DateTime UpdateTime
        {
            get => _profile.UpdateDate;
            set
            {
                lock (semaphore)
                {
                    if (_profile.UpdateDate != value)
                    {
                        _profile.UpdateDate = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// WikiのURL
        /// </summary>
        public string WikiAddress
        {
            // A non-empty value is what makes the constructor load the stored subtitles.
            get => _profile.WikiAddress;
            set
            {
                lock (semaphore)
                {
                    if (_profile.WikiAddress != value)
                    {
                        _profile.WikiAddress = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// wikiにおけるアニメサブタイトル
        /// </summary>
        public int サブタイトル
        {
            get => _profile.subtitle;
            set
            {
                lock (semaphore)
                {
                    if (_profile.subtitle != value)
                    {
                        _profile.subtitle = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// wikiにおけるアニメサブタイトル２
        /// </summary>
        public int サブタイトル２
        {
            get => _profile.subtitle2;
            set
            {
                lock (semaphore)
                {
                    if (_profile.subtitle2 != value)
                    {
                        _profile.subtitle2 = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// wikiにおけるアニメサブタイトル３
        /// </summary>
        public int サブタイトル３
        {
            get => _profile.subtitle3;
            set
            {
                lock (semaphore)
                {
                    if (_profile.subtitle3 != value)
                    {
                        _profile.subtitle3 = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// 百話突入かどうか
        /// </summary>
        public bool? 百話
        {
            // Null is kept when is_hundred_over reads as DBNull. Saving, however, writes null as
            // 0, so after a save and reload the value reads as false.
            get => _profile.hyakuwa;
            set
            {
                lock (semaphore)
                {
                    if (_profile.hyakuwa != value)
                    {
                        _profile.hyakuwa = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// wikiにおけるアニメの話数
        /// </summary>
        public int 話数
        {
            get => _profile.wasu;
            set
            {
                lock (semaphore)
                {
                    if (_profile.wasu != value)
                    {
                        _profile.wasu = value;
                        IsEdit = true;
                    }
                }
            }
        }

        /// <summary>
        /// Callback supplied by the constructor and invoked each time IsEdit is set to true.
        /// </summary>
        private Action IsEditChanged { get; set; }

        /// <summary>
        /// Adds a subtitle for an episode number, merging with any existing one. With item 3 "A"
        /// present, AddSubtitle(3, "B") removes it and appends a single item 3 "A／B" at the end,
        /// which keeps numbers unique for the table key. The call is ignored when Exclusion is set
        /// or the number is negative.
        /// </summary>
        public void AddSubtitle(double number, string subtitle)
        {
            if (Exclusion) return;

            lock (semaphore)
            {
                if (number < 0) return;

                // Because of the break, only the first item with this number is merged and
                // removed.
                for (var i = 0; i < _profile.SubtitleItems.Count; i++)
                {
                    if (_profile.SubtitleItems[i].No == number)
                    {
                        subtitle = _profile.SubtitleItems[i].Title
                            + "／" + subtitle;
                        _profile.SubtitleItems.RemoveAt(i);
                        IsEdit = true;
                        IsSubtitleEdit = true;
                        break;
                    }
                }

                // The new or merged item goes to the end of the list. Sorted order comes back
                // through GetSubtitles, GetSubtitleNumbers and the order by used when reloading.
                _profile.SubtitleItems.Add(new FolderProperty.SubtitleItem
                {
                    No = number,
                    Title = subtitle
                });
                IsEdit = true;
                IsSubtitleEdit = true;
            }
        }

        /// <summary>
        /// Empties the list and marks it edited, so the next Update deletes every stored subtitle
        /// row of this folder and inserts none. It does not check Exclusion.
        /// </summary>
        public void ClearSubtitle()
        {
            lock (semaphore)
            {
                _profile.SubtitleItems.Clear();
                IsEdit = true;
                IsSubtitleEdit = true;
            }
        }

        /// <summary>
        /// Returns every title whose number equals this one exactly, joined by single spaces. It
        /// returns empty when Exclusion is set or nothing matches.
        /// </summary>
        public string GetSubtitle(double number)
        {
            var r = "";

            if (!Exclusion)
            {
                // 対象のアイテムを取得
                var items = _profile.SubtitleItems.Where(x => x.No == number);

                // 纏めて繋げる
                var ss = items.Select(x => x.Title).ToArray();
                foreach (var s in ss)
                {
                    if (r.Length == 0) r = s;
                    else r = r + " " + s;
                }
            }
            return r;
        }

        /// <summary>
        /// Takes each distinct number within min..max inclusive, in ascending order, and joins
        /// their subtitles with "/". Items 1 "A", 2 "B" and 3 "C" with min 1 and max 2 give "A/B";
        /// no number in range gives empty.
        /// </summary>
        public string GetSubtitle(double min, double max)
        {
            var ss = GetSubtitleNumbers().Where(x => x >= min && x <= max)
                .Select(x => GetSubtitle(x))
                .ToArray();

            if (ss.Length == 0) return "";
            return string.Join("/", ss);
        }

        /// <summary>
        /// Deferred: the list is read when the caller enumerates, and OrderBy buffers all distinct
        /// numbers before the first one is yielded.
        /// </summary>
        public IEnumerable<double> GetSubtitleNumbers()
        {
            foreach (var n in _profile.SubtitleItems.Select(x => x.No).Distinct().OrderBy(x => x))
            {
                yield return n;
            }
        }

        /// <summary>
        /// Returns a new list sorted by No. The list itself is new, but it holds the same
        /// SubtitleItem objects as the profile.
        /// </summary>
        public List<SubtitleItem> GetSubtitles()
        {
            return _profile.SubtitleItems.OrderBy(x => x.No).ToList();
        }

        /// <summary>
        /// Replaces every NgWord term in s with the same number of spaces, so the text keeps its
        /// length. Terms are separated by single spaces, "&amp;nbsp;" inside a term stands for a
        /// space, and empty terms caused by doubled spaces are skipped. For example, NgWord 予告
        /// turns 第1話予告編 into 第1話 followed by two spaces and 編.
        /// </summary>
        public string Ignor変換(string s)
        {
            if (NgWord.Length == 0) return s;

            string[] Ignors = NgWord.Split(' ');
            if (Ignors.Length == 0) return s;

            foreach (var i in Ignors)
            {
                var ii = i.Replace("&nbsp;", " ");
                if (ii.Length > 0)
                {
                    s = s.Replace(ii, new string(' ', ii.Length));
                }
            }
            return s;
        }

        /// <summary>
        /// Returns 0 for an empty list rather than letting Max throw on an empty sequence.
        /// </summary>
        public double MaxTitleNumber()
        {
            if (_profile.SubtitleItems.Count == 0) return 0;
            return _profile.SubtitleItems.Max(x => x.No);
        }

        /// <summary>
        /// Returns 0 for an empty list for the same reason.
        /// </summary>
        public double MinTitleNumber()
        {
            if (_profile.SubtitleItems.Count == 0) return 0;
            return _profile.SubtitleItems.Min(x => x.No);
        }

        /// <summary>
        /// フォルダ名&カテゴリのリセット
        /// </summary>
        public void ResetTitle()
        {
            // Recomputes name and category from the path. FolderName starts as the last segment,
            // then GetCategory may move it up to the first ancestor not in ThrowWords; both
            // setters mark the profile edited when a value changes.
            var dlr = new DirectoryInfo(Folder);

            FolderName = dlr.Name;
            Category = "";

            Category = GetCategory(Folder);
        }

        /// <summary>
        /// Overwrites the title of the first item with this number, or appends a new item when
        /// there is none; unlike AddSubtitle, it replaces instead of merging. The call is ignored
        /// when Exclusion is set or the number is negative.
        /// </summary>
        public void SetSubtitle(double number, string subtitle)
        {
            if (Exclusion) return;

            lock (semaphore)
            {
                if (number < 0) return;

                var q = _profile.SubtitleItems.Where(x => x.No == number).ToArray();
                if (q.Length > 0)
                {
                    // Only the first match changes; any other items with the same number keep
                    // their titles.
                    q[0].Title = subtitle;
                }
                else
                {
                    _profile.SubtitleItems.Add(new FolderProperty.SubtitleItem
                    {
                        No = number,
                        Title = subtitle
                    });
                }
                IsEdit = true;
                IsSubtitleEdit = true;
            }
        }

        /// <summary>
        /// When IsEdit is set, saves the cached profile through the caller's open connection: the
        /// folder row first, then the subtitle rows if they changed. If either write throws, IsEdit
        /// stays true, so a later call writes everything again.
        /// </summary>
        public void Update(SQLiteConnection conn)
        {
            lock (lcUpdate)
            {
                if (IsEdit == false) return;
                // テーブル更新
                UpdateFolderProfileTable(conn, _profile);
                UpdateSubtitleTable(conn, _profile);
                IsEdit = false;
            }
        }

        private static bool HasColumn(string table, string column)
        {
            using (var conn = new SQLiteConnection(connection_string))
            {
                using (var cmd = conn.CreateCommand())
                {
                    conn.Open();
                    cmd.CommandText = string.Format("PRAGMA table_info({0})", table);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if ((reader.GetString(1) ?? "").ToLower() == column.ToLower())
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                }
            }
        }

        private string GetCategory(string folder)
        {
            var category = "";

            // Names are compared with exact string equality, so case and spacing must match the
            // ThrowWords entries.
            var throw_words = CommonSetting.ThrowWords.Split(' ');
            var di = new DirectoryInfo(folder);
            // Stops at the first directory whose name is not in ThrowWords, prepending each
            // skipped name. D:\anime\Foo\Season2\BD with ThrowWords "BD Season2" gives category
            // "Season2 BD" and FolderName Foo.
            while (di != null && di.FullName.Length > 0 && (throw_words.Where(x => x == di.Name).Count()) > 0)
            {
                category = (di.Name + " " + category).Trim();
                di = di.Parent;
                folder = di.FullName;

                // FolderName goes through its setter on every step, so any climb marks the profile
                // edited and fires the callback.
                FolderName = di.Name;
            }
            return category;
        }

        /// <summary>
        /// Replaces the in-memory list with the rows stored under full_name, ordered by no, while
        /// holding MyTools.DatabaseLock.
        /// </summary>
        private void ReadSubtitleTable(string full_name)
        {
            var query = "select no,subtitle from subtitles where full_name=@full_name "
                          + "order by no";

            lock (MyTools.DatabaseLock)
            {
                using (var conn = new SQLiteConnection(connection_string))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        conn.Open();
                        cmd.CommandText = query;
                        cmd.Parameters.Add(new SQLiteParameter
                        {
                            ParameterName = "full_name",
                            DbType = System.Data.DbType.String,
                            Value = full_name
                        });

                        using (var reader = cmd.ExecuteReader())
                        {
                            // The list is cleared only after the query has started, so if
                            // ExecuteReader throws, the old items remain.
                            _profile.SubtitleItems.Clear();
                            while (reader.Read())
                            {
                                var si = new FolderProperty.SubtitleItem();
                                // Read as a double, to match the double values UpdateSubtitleTable
                                // writes.
                                si.No = reader.GetDouble(0);
                                si.Title = reader.GetString(1);
                                _profile.SubtitleItems.Add(si);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills _profile from the folder_property row whose full_name equals fullname and returns
        /// true. Otherwise it takes the first row whose folder_name equals the folder's name after
        /// climbing past ThrowWords segments. A match is copied in, except for the category, which
        /// comes from the climb, and is marked edited so Update saves it under this path. It
        /// returns false when neither lookup matches, and at once for a path beginning with "::".
        /// </summary>
        private bool ReadtFolderProfileTable(string fullname)
        {
            if (fullname.IndexOf("::") == 0) return false;
            var query = "select folder_name,category,is_exclusion,wiki_url,"
                + "wiki_table_index,wiki_wasu_index,wiki_subtitle_index,wiki_subtitle2_index,"
                + "wiki_subtitle3_index,wiki_check_start ,"
                + "resume_file,resume_span,is_hundred_over,ng_word,resume_episode_no,"
                + "group_mode,is_wide,"

                + "has_videofile,create_date,update_date,lastplay_date,is_favolite,"
                + "last_transfer_date,is_transfer_disabled"

                + " from folder_property where full_name=@fullname";

            using (var conn = new SQLiteConnection(connection_string))
            {
                using (var cmd = conn.CreateCommand())
                {
                    conn.Open();

                    // full_Nameで探す（汎用）
                    cmd.CommandText = query;

                    cmd.Parameters.Add(new SQLiteParameter
                    {
                        ParameterName = "fullname",
                        DbType = System.Data.DbType.String,
                        Value = fullname
                    });

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Columns are read by position, so each index here must follow the
                            // order of the select list above.
                            _profile.folder_name = reader.GetString(0);
                            // Convert.ToString turns a DBNull into an empty string; the ?? only
                            // acts on a null reference.
                            _profile.category = Convert.ToString(reader[1] ?? "");
                            // Booleans are stored as integers, and only 1 counts as true.
                            _profile.exclusion = reader.GetInt32(2) == 1;

                            _profile.WikiAddress = Convert.ToString(reader[3] ?? "");
                            _profile.TableIndex = reader.GetInt32(4);
                            _profile.wasu = reader.GetInt32(5);
                            _profile.subtitle = reader.GetInt32(6);
                            _profile.subtitle2 = reader.GetInt32(7);
                            _profile.subtitle3 = reader.GetInt32(8);
                            _profile.CheckStart = reader.GetInt32(9);

                            _profile.resumeFile = Convert.ToString(reader[10] ?? "");
                            _profile.resumeSpan = reader.GetDouble(11);

                            // A DBNull here leaves 百話 as null rather than false.
                            if (reader.GetValue(12) is DBNull)
                            {
                                _profile.hyakuwa = null;
                            }
                            else
                            {
                                _profile.hyakuwa = reader.GetInt32(12) == 1;
                            }

                            _profile.ng_word = reader.GetStringEX(13);
                            _profile.resume_episode_no = reader.GetDouble(14);
                            _profile.group_mode = (FOLDER_GROUP_MODE)Enum.ToObject(typeof(FOLDER_GROUP_MODE), reader.GetInt32(15));
                            _profile.IsWide = reader.GetInt32(16) == 1;

                            _profile.HasVideoFile = reader.GetBooleanEX(17);
                            _profile.CreateDate = reader.GetDateTimeEX(18);
                            _profile.UpdateDate = reader.GetDateTimeEX(19);
                            _profile.LastPlayDate = reader.GetDateTimeEX(20);
                            _profile.IsFavolite = reader.GetBooleanEX(21);
                            _profile.LastTransferTime = reader.GetDateTimeEX(22);
                            _profile.IsTransferDisabled = reader.GetBooleanEX(23);

                            return true;
                        }
                    }
                }
            }

            //	上記以外はフォルダ名を検索キーに使用する
            var dlr = new DirectoryInfo(this.Folder);
            // The fallback starts from this.Folder, not from fullname; the constructor sets both
            // to the same path before calling.
            var throw_words = CommonSetting.ThrowWords.Split(' ');
            // Category and FolderName are set through their setters here, so a value that differs
            // from the cache raises IsEdit and the callback straight away.
            this.Category = "";

            // Climbs while the current name is a ThrowWords entry. If a listed name has no parent
            // directory, the method returns false without searching.
            while (throw_words.Contains(dlr.Name))
            {
                if (dlr.Parent != null)
                {
                    this.Category = (dlr.Name + " " + Category).Trim();

                    dlr = dlr.Parent;
                }
                else return false;
            }
            this.FolderName = dlr.Name;

            query = "select folder_name,category,is_exclusion,wiki_url,"
                + "wiki_table_index,wiki_wasu_index,wiki_subtitle_index,wiki_subtitle2_index,"
                + "wiki_subtitle3_index,wiki_check_start ,"
                + "resume_file,resume_span,is_hundred_over,ng_word,resume_episode_no,"
                + "group_mode,is_wide,"

                + "has_videofile,create_date,update_date,lastplay_date,is_favolite,"
                + "last_transfer_date,is_transfer_disabled"

                + " from folder_property where folder_name=@folder_name";

            using (var conn = new SQLiteConnection(connection_string))
            {
                using (var cmd2 = conn.CreateCommand())
                {
                    conn.Open();

                    // フォルダ名で探す（あたってみる）
                    cmd2.CommandText = query;

                    cmd2.Parameters.Add(new SQLiteParameter
                    {
                        ParameterName = "folder_name",
                        DbType = System.Data.DbType.String,
                        Value = this.FolderName
                    });

                    using (var reader = cmd2.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Same positional mapping as above, except that category (column 1) is
                            // skipped so the category computed from the path stays.
                            _profile.folder_name = reader.GetString(0);
                            _profile.exclusion = reader.GetInt32(2) == 1;

                            _profile.WikiAddress = Convert.ToString(reader[3] ?? "");
                            _profile.TableIndex = reader.GetInt32(4);
                            _profile.wasu = reader.GetInt32(5);
                            _profile.subtitle = reader.GetInt32(6);
                            _profile.subtitle2 = reader.GetInt32(7);
                            _profile.subtitle3 = reader.GetInt32(8);
                            _profile.CheckStart = reader.GetInt32(9);
                            _profile.resumeFile = Convert.ToString(reader[10] ?? "");
                            _profile.resumeSpan = reader.GetDouble(11);

                            if (reader.GetValue(12) is DBNull)
                            {
                                _profile.hyakuwa = null;
                            }
                            else
                            {
                                _profile.hyakuwa = reader.GetInt32(12) == 1;
                            }

                            _profile.ng_word = Convert.ToString(reader[13] ?? "");
                            _profile.resume_episode_no = reader.GetDouble(14);
                            _profile.group_mode = (FOLDER_GROUP_MODE)Enum.ToObject(typeof(FOLDER_GROUP_MODE), reader.GetInt32(15));
                            _profile.IsWide = reader.GetInt32(16) == 1;

                            // A null has_videofile counts as false.
                            var has_videofile = reader.GetInt32EX(17);
                            _profile.HasVideoFile = has_videofile != null && has_videofile == 1;
                            _profile.CreateDate = reader.GetDateTimeEX(18);
                            _profile.UpdateDate = reader.GetDateTimeEX(19);
                            _profile.LastPlayDate = reader.GetDateTimeEX(20);
                            _profile.IsFavolite = reader.GetBooleanEX(21);
                            _profile.LastTransferTime = reader.GetDateTimeEX(22);
                            _profile.IsTransferDisabled = reader.GetBooleanEX(23);

                            // Marks the borrowed row as edited, so the next Update saves it,
                            // subtitles included, under this folder's full path.
                            this.IsEdit = true;
                            this.IsSubtitleEdit = true;
                            return true;
                        }
                    }
                }
            }
            // No match: keep the original path as Folder and mark everything edited, so the next
            // Update creates this folder's row.
            Folder = fullname;
            this.IsEdit = true;
            this.IsSubtitleEdit = true;
            return false;
        }

        /// <summary>
        /// Rewrites this folder's row as a delete followed by an insert of all persisted columns,
        /// both keyed by this.Folder. It runs on the connection passed to Update.
        /// </summary>
        private void UpdateFolderProfileTable(SQLiteConnection conn, FolderProperty.Profile prof)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "delete from folder_property where full_name = @full_name";
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "full_name",
                    DbType = System.Data.DbType.String,
                    Value = this.Folder
                });
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "insert into folder_property (full_name,folder_name,"
                    + "category,is_exclusion,wiki_url,wiki_table_index,"
                    + "wiki_wasu_index,wiki_subtitle_index,wiki_subtitle2_index,"
                    + "wiki_subtitle3_index,wiki_check_start,"
                    + "resume_file,resume_span,is_hundred_over,ng_word,"
                    + "resume_episode_no,group_mode,is_wide,"

                    + "has_videofile,create_date,update_date,lastplay_date,is_favolite,"
                    + "last_transfer_date,is_transfer_disabled"

                    + ") values("
                    + " @full_name,@folder_name,"
                    + " @category,@is_exclusion,@wiki_url,@wiki_table_index,"
                    + " @wiki_wasu_index,@wiki_subtitle_index,@wiki_subtitle2_index,"
                    + " @wiki_subtitle3_index,@wiki_check_start,"
                    + " @resume_file,@resume_span,@is_hundred_over,@ng_word,"
                    + " @resume_episode_no,@group_mode,@is_wide,"

                    + " @has_videofile,@create_date,@update_date,@lastplay_date,@is_favolite,"
                    + " @last_transfer_date,@is_transfer_disabled"

                    + ") ";

                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "full_name",
                    DbType = System.Data.DbType.String,
                    Value = this.Folder
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "folder_name",
                    DbType = System.Data.DbType.String,
                    Value = prof.folder_name
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "category",
                    DbType = System.Data.DbType.String,
                    Value = prof.category
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "is_exclusion",
                    DbType = System.Data.DbType.Int32,
                    Value = prof.exclusion ? 1 : 0
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "wiki_url",
                    DbType = System.Data.DbType.String,
                    Value = prof.WikiAddress
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "wiki_table_index",
                    DbType = System.Data.DbType.Int32,
                    Value = prof.TableIndex
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "wiki_wasu_index",
                    DbType = System.Data.DbType.Int32,
                    Value = prof.wasu
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "wiki_subtitle_index",
                    DbType = System.Data.DbType.Int32,
                    Value = prof.subtitle
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "wiki_subtitle2_index",
                    DbType = System.Data.DbType.Int32,
                    Value = prof.subtitle2
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "wiki_subtitle3_index",
                    DbType = System.Data.DbType.Int32,
                    Value = prof.subtitle3
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "wiki_check_start",
                    DbType = System.Data.DbType.Int32,
                    Value = prof.CheckStart
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "resume_file",
                    DbType = System.Data.DbType.String,
                    Value = prof.resumeFile
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "resume_span",
                    DbType = System.Data.DbType.Double,
                    Value = prof.resumeSpan
                });
                // is_hundred_over is declared NOT NULL, and this value starts at 0, so a null 百話
                // is written as 0, the same as false.
                int? hundred_over = 0;
                if (prof.hyakuwa != null)
                    hundred_over = prof.hyakuwa == true ? 1 : 0;

                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "is_hundred_over",
                    DbType = System.Data.DbType.Int32,
                    IsNullable = true,
                    Value = hundred_over
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "ng_word",
                    DbType = System.Data.DbType.String,
                    Value = prof.ng_word ?? ""
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "resume_episode_no",
                    DbType = System.Data.DbType.Double,
                    Value = prof.resume_episode_no
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "group_mode",
                    DbType = System.Data.DbType.Int32,
                    Value = (int)prof.group_mode
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "is_wide",
                    DbType = System.Data.DbType.Int32,
                    Value = prof.IsWide ? 1 : 0
                });

                var has_videofile = new SQLiteParameter
                {
                    ParameterName = "has_videofile",
                    DbType = System.Data.DbType.Int32,
                    Value = prof.HasVideoFile ? 1 : 0
                };
                cmd.Parameters.Add(has_videofile);

                var create_date = new SQLiteParameter
                {
                    ParameterName = "create_date",
                    DbType = System.Data.DbType.DateTime,
                    Value = prof.CreateDate
                };
                cmd.Parameters.Add(create_date);

                var update_date = new SQLiteParameter
                {
                    ParameterName = "update_date",
                    DbType = System.Data.DbType.DateTime,
                    Value = prof.UpdateDate
                };
                cmd.Parameters.Add(update_date);

                // The last four values come from _profile rather than prof. Update passes
                // _profile, so both refer to the same object.
                var lastplay_date = new SQLiteParameter
                {
                    ParameterName = "lastplay_date",
                    DbType = System.Data.DbType.DateTime,
                    Value = _profile.LastPlayDate
                };
                cmd.Parameters.Add(lastplay_date);

                var is_favolite = new SQLiteParameter
                {
                    ParameterName = "is_favolite",
                    DbType = System.Data.DbType.Int32,
                    Value = _profile.IsFavolite ? 1 : 0
                };
                cmd.Parameters.Add(is_favolite);

                var last_transfer_date = new SQLiteParameter
                {
                    ParameterName = "last_transfer_date",
                    DbType = System.Data.DbType.DateTime,
                    Value = _profile.LastTransferTime
                };
                cmd.Parameters.Add(last_transfer_date);

                var is_transfer_disabled = new SQLiteParameter
                {
                    ParameterName = "is_transfer_disabled",
                    DbType = System.Data.DbType.Int32,
                    Value = _profile.IsTransferDisabled ? 1 : 0
                };
                cmd.Parameters.Add(is_transfer_disabled);

                // Failures are logged and rethrown. Update then stops before the subtitles and
                // leaves IsEdit set.
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// When IsSubtitleEdit is set, rewrites all subtitle rows of this folder: it deletes every
        /// row for this.Folder, then inserts one row per item.
        /// </summary>
        private void UpdateSubtitleTable(SQLiteConnection conn, FolderProperty.Profile prof)
        {
            if (IsSubtitleEdit == false) return;
            if (prof.SubtitleItems == null) return;

            string query = "insert into subtitles (full_name,folder_name,"
                            + " no,subtitle) values"
                            + " (@full_name,@folder_name,"
                            + " @no,@subtitle)";

            using (var cmd = conn.CreateCommand())
            {
                // 対象フォルダ分を削除
                cmd.CommandText = "delete from subtitles where full_name=@full_name";
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "full_name",
                    DbType = System.Data.DbType.String,
                    Value = this.Folder
                });
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query;

                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "full_name",
                    DbType = System.Data.DbType.String,
                    Value = this.Folder
                });
                cmd.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = "folder_name",
                    DbType = System.Data.DbType.String,
                    Value = prof.folder_name
                });

                // One command is reused for every item, and only no and subtitle are rebound each
                // time. A repeated No in the list makes the insert fail on the unique key of
                // full_name and no, and the exception leaves IsSubtitleEdit set.
                var no = new SQLiteParameter
                {
                    ParameterName = "no",
                    DbType = System.Data.DbType.Double
                };
                cmd.Parameters.Add(no);

                var title = new SQLiteParameter
                {
                    ParameterName = "subtitle",
                    DbType = System.Data.DbType.String
                };
                cmd.Parameters.Add(title);

                foreach (var item in prof.SubtitleItems)
                {
                    no.Value = item.No;
                    title.Value = item.Title;
                    cmd.ExecuteNonQuery();
                }
            }

            // Cleared only after every insert has succeeded.
            IsSubtitleEdit = false;
        }
    }
}

/*
 * Keeps an in-memory cache of file and folder items, backed by a SQLite table, and moves items
 * between the shell, the cache and the database. Lookups try the cache list first. Next they read
 * a single row or a whole folder from the database, and a folder that has been read is marked so
 * later requests for it are served from memory. Changed items are not written at once: a timer
 * collects the items whose status is WRITE_READY, upserts them in one transaction and marks them
 * COMPLETE. A low-priority background task walks the table in batches, deleting rows whose path no
 * longer exists and stamping the rest with a check date; lcAdd, lcFiles and lcWrite split the
 * locking.
 */
using Microsoft.WindowsAPICodePack.Shell;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace MagatheriumTwo.Models
{
    /// <summary>
    /// All static state is set up once by the static constructor, which also creates the table and
    /// starts the timer and the checker, so the first touch of any member opens the database file
    /// and starts that background work.
    /// </summary>
    internal static class FileManager
    {
        private static Logger _logger;
        /// <summary>
        /// Shared by CheckFileTask, Closing and Vacuum; it is created only in the static
        /// constructor and never replaced, so once cancelled the background checker cannot be
        /// started again in this process.
        /// </summary>
        private static CancellationTokenSource cancelSrc;
        private static string connection_string;
        private static string create_tabe_sql;
        /// <summary>
        /// Cache of every item handed out or read so far, matched by FullName with ordinary
        /// case-sensitive string equality. Every access shown here happens under lcFiles.
        /// </summary>
        private static List<FileItemBase> Files;
        /// <summary>
        /// Taken only by Add, outside lcFiles, so creation of new items from shell objects happens
        /// one call at a time.
        /// </summary>
        private static object lcAdd;
        /// <summary>
        /// Guards both Files and LoadedFolders. Every method shown releases it before it takes
        /// lcWrite, so cache readers never wait on a database transaction.
        /// </summary>
        private static object lcFiles;
        /// <summary>
        /// Taken by every method that deletes, updates or inserts rows, so within this process only
        /// one such transaction runs at a time.
        /// </summary>
        private static object lcWrite;
        /// <summary>
        /// Folders whose rows ReadDB has read into Files. GetFromDB serves these from memory, and
        /// RemoveFolderItems drops a folder from it so the next request reads the database again.
        /// </summary>
        private static List<string> LoadedFolders;
        /// <summary>
        /// Drives the deferred writes; UpdateTimer_Elapsed stops it, writes, resets Interval and
        /// starts it again.
        /// </summary>
        private static System.Timers.Timer UpdateTimer;

        static FileManager( )
        {
            _logger = LogManager.GetCurrentClassLogger( );

            cancelSrc = new CancellationTokenSource( );
            // The database is files.sqlite in the folder returned by MyTools.GetDataFolder; the
            // single quotes delimit the path inside the connection string.
            connection_string = "Data Source='" + Path.Combine(MyTools.GetDataFolder( ), "files.sqlite") + "'";

            // FullName is both UNIQUE and the primary key with NOCASE collation, so two paths
            // differing only in letter case map to one row, and Folder is compared without case as
            // well. When rows are read back, Kind 0 means a folder. CheckDate is written only by
            // UpdateCheckDate, never by Write.
            create_tabe_sql = @"CREATE TABLE if not exists [FILES] (
[FullName] TEXT NOT NULL UNIQUE COLLATE NOCASE,
[Kind] INTEGER NOT NULL DEFAULT '0',
[Folder] TEXT NOT NULL COLLATE NOCASE ,
[Extension] TEXT,
[Filename] TEXT NOT NULL,
[CreationDate] TEXT,
[LastWriteDate] DATETIME,
[Description] TEXT,
[Icon] BLOB,
[Thumbnail] BLOB,
[NewFilename] TEXT,
[Subtitle] TEXT,
[Number] REAL NOT NULL DEFAULT' 0',
[SecondNumber] REAL NOT NULL DEFAULT' 0',
[Part] REAL NOT NULL DEFAULT' 0',
[Duration] INTEGER,
[Bitrate] INTEGER,
[Width] TEXT,
[Height] TEXT,
[Aspectrate] TEXT,
[Size] INTEGER,
[NewExtension] TEXT,
[MediainfoChecked] INTEGER  NOT NULL DEFAULT' 0',
[CheckDate] DATETIME,
PRIMARY KEY(FullName));";

            Files = new List<FileItemBase>( );

            lcAdd = new object( );
            lcFiles = new object( );
            lcWrite = new object( );
            LoadedFolders = new List<string>( );

            // The table and its indexes must exist before the timer or the checker query it, so
            // this runs first.
            CreateTable( );
            UpdateTimer = new System.Timers.Timer( );
            // The first flush runs 50 000 ms (50 s) after startup; after that UpdateTimer_Elapsed
            // switches the interval between 5 s and 300 s.
            UpdateTimer.Interval = 50000;
            UpdateTimer.Elapsed += UpdateTimer_Elapsed;
            UpdateTimer.Start( );
            // Started without awaiting; the task ends by itself on cancellation or when no rows
            // are due for a check, and nothing here observes its result.
            Task.Run(( ) => CheckFileTask( ));
        }

        /// <summary>
        /// Returns the cached item for the shell object's parsing name, or creates, caches and
        /// returns a new one. Null comes back when so is null or when building the item throws, in
        /// which case the error is logged. Both locks are held across lookup and insert, so
        /// concurrent Add calls for the same path share one item.
        /// </summary>
        public static async Task<FileItemBase> Add
            (ShellObject so)
        {
            return await Task.Run(( ) =>
            {
                lock (lcAdd)
                {
                    lock (lcFiles)
                    {
                        try
                        {
                            FileItemBase item = null;
                            if (so != null)
                            {
                                // Exact match on ParsingName; an item cached earlier by ReadDB or
                                // ReadFromFullname is reused as well, so its database values are
                                // kept.
                                FileItemBase searchedItem = Files.FirstOrDefault(x => x.FullName == so.ParsingName);
                                if (searchedItem != null)
                                {
                                    return searchedItem;
                                }

                                // Shell containers become folder items, except paths that
                                // IsArchive accepts, which are handled as files.
                                if (so is ShellContainer && !so.ParsingName.IsArchive( ))
                                {
                                    item = new FolderItem(so);
                                }
                                else
                                {
                                    // IsSizeCheck is set only on items made here, not on items
                                    // rebuilt from database rows.
                                    item = new FileItem(so);
                                    ((FileItem)item).IsSizeCheck = true;
                                }
                                // The new item lives only in memory; it reaches the table later,
                                // when its status becomes WRITE_READY and the timer flushes it.
                                Files.Add(item);
                                return item;
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e);
                        }
                        return null;
                    }
                }
            });
        }

        /// <summary>
        /// Only signals the background checker, which stops at its next cancellation check; the
        /// write timer keeps running.
        /// </summary>
        public static void Closing( )
        {
            cancelSrc.Cancel( );
        }

        /// <summary>
        /// Turns the path list from FolderPropertyManager.GetAsCreationDate into items in the same
        /// order, one lookup chain per path: cache, then a database row, then a new FolderItem
        /// built from the shell.
        /// </summary>
        public static async Task<List<FileItemBase>> GetAsCreationDate( )
        {
            var retval = new List<FileItemBase>( );
            var folderList = await FolderPropertyManager.GetAsCreationDate( );

            foreach (var item in folderList)
            {
                var fileItem = await GetItemFromFiles(item);
                if (fileItem != null)
                {
                    retval.Add(fileItem);
                    continue;
                }

                // ReadFromFullname also adds the item it builds to Files, so the next call for
                // this path is answered from the cache.
                fileItem = await ReadFromFullname(item);
                if (fileItem != null)
                {
                    retval.Add(fileItem);
                    continue;
                }

                //ReadがNullの時はFolderItemから抜いたことが判らないのでファイル実在チェックは無しでインスタンスを作る
                var so = Microsoft.WindowsAPICodePack.Shell.ShellObject.FromParsingName(item);
                // This fallback item is returned but not added to Files, so each call builds it
                // again for such a path. The shell call runs outside any try, so a path the shell
                // cannot parse makes the whole call throw.
                fileItem = new FolderItem(so);
                retval.Add(fileItem);
            }
            return retval;
        }

        /// <summary>
        /// Same lookup chain as GetAsCreationDate, over the paths from
        /// FolderPropertyManager.GetAsLastPlayDate, keeping their order.
        /// </summary>
        public static async Task<List<FileItemBase>> GetAsLastPlay( )
        {
            var retval = new List<FileItemBase>( );
            var folderList = await FolderPropertyManager.GetAsLastPlayDate( );

            foreach (var item in folderList)
            {
                var fileItem = await GetItemFromFiles(item);
                if (fileItem != null)
                {
                    retval.Add(fileItem);
                    continue;
                }

                fileItem = await ReadFromFullname(item);
                if (fileItem != null)
                {
                    retval.Add(fileItem);
                    continue;
                }

                //ReadがNullの時はFolderItemから抜いたことが判らないのでファイル実在チェックは無しでインスタンスを作る
                var so = Microsoft.WindowsAPICodePack.Shell.ShellObject.FromParsingName(item);
                // Not cached, so later calls rebuild it from the shell.
                fileItem = new FolderItem(so);
                retval.Add(fileItem);
            }
            return retval;
        }

        /// <summary>
        /// Same lookup chain as GetAsCreationDate, over the paths from
        /// FolderPropertyManager.GetAsLastTransferDate, keeping their order.
        /// </summary>
        public static async Task<List<FileItemBase>> GetAsLastTransfer( )
        {
            var retval = new List<FileItemBase>( );
            var folderList = await FolderPropertyManager.GetAsLastTransferDate( );

            foreach (var item in folderList)
            {
                var fileItem = await GetItemFromFiles(item);
                if (fileItem != null)
                {
                    retval.Add(fileItem);
                    continue;
                }

                fileItem = await ReadFromFullname(item);
                if (fileItem != null)
                {
                    retval.Add(fileItem);
                    continue;
                }

                //ReadがNullの時はFolderItemから抜いたことが判らないのでファイル実在チェックは無しでインスタンスを作る
                var so = Microsoft.WindowsAPICodePack.Shell.ShellObject.FromParsingName(item);
                fileItem = new FolderItem(so);
                retval.Add(fileItem);
            }
            return retval;
        }

        /// <summary>
        /// Same lookup chain as GetAsCreationDate, over the paths from
        /// FolderPropertyManager.GetFavolites, keeping their order.
        /// </summary>
        public static async Task<List<FileItemBase>> GetFavoliteItems( )
        {
            var res = new List<FileItemBase>( );
            var folderList = await FolderPropertyManager.GetFavolites( );

            foreach (var item in folderList)
            {
                var fileItem = await GetItemFromFiles(item);
                if (fileItem != null)
                {
                    res.Add(fileItem);
                    continue;
                }

                fileItem = await ReadFromFullname(item);
                if (fileItem != null)
                {
                    res.Add(fileItem);
                    continue;
                }

                //ReadがNullの時はFolderItemから抜いたことが判らないのでファイル実在チェックは無しでインスタンスを作る
                var so = Microsoft.WindowsAPICodePack.Shell.ShellObject.FromParsingName(item);
                fileItem = new FolderItem(so);
                res.Add(fileItem);
            }

            return res;
        }

        /// <summary>
        /// Returns a snapshot array of cached FileItem entries whose Folder equals folder exactly.
        /// Folder items are left out, and rows not yet cached are not read from the database.
        /// </summary>
        public static async Task<FileItem[]> GetFileItemFromFolder( string folder )
        {
            return await Task.Run(( ) =>
            {
                lock (lcFiles)
                {
                    return Files.OfType<FileItem>( ).Where(x => x.Folder == folder).ToArray( );
                }
            });
        }

        /// <summary>
        /// Serves a folder from the cache once ReadDB has loaded it, otherwise reads it from the
        /// table. The loaded check and the read take lcFiles separately, so two callers may both
        /// miss and both reach ReadDB; ReadDB then hands the second caller the instances the first
        /// one cached.
        /// </summary>
        public static async Task<List<FileItemBase>> GetFromDB( string folder )
        {
            bool loaded;
            lock (lcFiles)
            {
                loaded = LoadedFolders.Contains(folder);
            }
            if (loaded)
            {
                return await Task.Run(( ) =>
                {
                    lock (lcFiles)
                    {
                        var items = Files.Where(x => x.Folder == folder).ToList( );
                        // Every returned item is set to LOADED, whatever status it had before.
                        items.ForEach(x => x.Status = FILESTATUS.LOADED);
                        return items;
                    }
                });
            }

            return await ReadDB(folder);
        }

        /// <summary>
        /// Returns null when the path is neither cached nor in the table; unlike the GetAs methods
        /// it makes no shell fallback.
        /// </summary>
        public static async Task<FileItemBase> GetItem( string fullname )
        {
            var item = await GetItemFromFiles(fullname);
            if (item != null)
            {
                return item;
            }

            item = await ReadFromFullname(fullname);
            if (item != null)
            {
                return item;
            }

            return null;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and the row may still exist when the
        /// call returns. The cache entry is removed first under lcFiles, then the row is deleted in
        /// its own transaction; a failed delete is rolled back and logged while the cache stays
        /// without the item.
        /// </summary>
        public static async void Remove
            (string fullname)
        {
            await Task.Run(( ) =>
            {
                lock (lcFiles)
                {
                    FileItemBase item = Files.FirstOrDefault(x => x.FullName == fullname);
                    if (item != null)
                    {
                        Files.Remove(item);
                    }
                }

                lock (lcWrite)
                {
                    using (var conn = new SQLiteConnection(connection_string))
                    {
                        conn.Open( );
                        using (var tran = conn.BeginTransaction( ))
                        {
                            using (var cmd = conn.CreateCommand( ))
                            {
                                try
                                {
                                    cmd.CommandText = "DELETE FROM FILES WHERE FULLNAME=@fullname";
                                    var p_fullname = new SQLiteParameter
                                    {
                                        ParameterName = "fullname",
                                        DbType = System.Data.DbType.String,
                                        Value = fullname
                                    };
                                    cmd.Parameters.Add(p_fullname);
                                    cmd.ExecuteNonQuery( );
                                    tran.Commit( );
                                }
                                catch (Exception e)
                                {
                                    tran.Rollback( );
                                    _logger.Error(e);
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Declared async void like the single-path overload. Removes the given instances from the
        /// cache, then deletes all their rows in one transaction that reuses a single parameter
        /// whose value changes per item; if any delete throws, the whole batch is rolled back and
        /// logged.
        /// </summary>
        public static async void Remove
            (FileItemBase[] items)
        {
            await Task.Run(( ) =>
            {
                lock (lcFiles)
                {
                    items.ForEach(x => Files.Remove(x));
                }

                lock (lcWrite)
                {
                    using (var conn = new SQLiteConnection(connection_string))
                    {
                        conn.Open( );
                        using (var tran = conn.BeginTransaction( ))
                        {
                            using (var cmd = conn.CreateCommand( ))
                            {
                                try
                                {
                                    cmd.CommandText = "DELETE FROM FILES WHERE FULLNAME=@fullname";
                                    var p_fullname = new SQLiteParameter
                                    {
                                        ParameterName = "fullname",
                                        DbType = System.Data.DbType.String,
                                    };
                                    cmd.Parameters.Add(p_fullname);

                                    foreach (FileItemBase item in items)
                                    {
                                        p_fullname.Value = item.FullName;
                                        cmd.ExecuteNonQuery( );
                                    }
                                    tran.Commit( );
                                }
                                catch (Exception e)
                                {
                                    tran.Rollback( );
                                    _logger.Error(e);
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns a Task, unlike Remove, so callers can wait until both the cache and the table
        /// are cleared for the folder.
        /// </summary>
        public static async Task RemoveFolderItems( string folder )
        {
            await Task.Run(( ) =>
            {
                lock (lcFiles)
                {
                    // ToArray copies the matches first, because removing from a List while a Where
                    // query enumerates it would throw.
                    Files.Where(x => x.Folder == folder).ToArray( ).ForEach(x => Files.Remove(x));
                    if (LoadedFolders.Contains(folder))
                    {
                        // Dropping the mark makes the next GetFromDB read the table instead of
                        // returning the now-empty cache.
                        LoadedFolders.Remove(folder);
                    }
                }

                lock (lcWrite)
                {
                    using (var conn = new SQLiteConnection(connection_string))
                    {
                        conn.Open( );
                        using (var tran = conn.BeginTransaction( ))
                        {
                            using (var cmd = conn.CreateCommand( ))
                            {
                                try
                                {
                                    // Folder has NOCASE collation, so rows match regardless of
                                    // letter case, while the cache removal above uses exact string
                                    // equality.
                                    cmd.CommandText = "DELETE FROM FILES WHERE FOLDER=@folder";
                                    var p_folder = new SQLiteParameter
                                    {
                                        ParameterName = "folder",
                                        DbType = System.Data.DbType.String,
                                        Value = folder
                                    };
                                    cmd.Parameters.Add(p_folder);
                                    cmd.ExecuteNonQuery( );
                                    tran.Commit( );
                                }
                                catch (Exception e)
                                {
                                    tran.Rollback( );
                                    _logger.Error(e);
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Holds lcFiles while every cached item handles the theme change, so cache lookups and
        /// ReadDB wait until all items have finished.
        /// </summary>
        public static void ThemeChangedRecieve( )
        {
            lock (lcFiles)
            {
                Files.ForEach(x => x.ThemeChangeRecieved( ));
            }
        }

        /// <summary>
        /// Asks the background checker to stop, then rebuilds the database file with VACUUM and the
        /// indexes of the files table with REINDEX. It takes no lock and does not catch exceptions,
        /// so errors reach the caller.
        /// </summary>
        public static void Vacuum( )
        {
            cancelSrc.Cancel( );
            using (var conn = new SQLiteConnection(connection_string))
            {
                using (var cmd = conn.CreateCommand( ))
                {
                    conn.Open( );
                    cmd.CommandText = "VACUUM";
                    cmd.ExecuteNonQuery( );
                    cmd.CommandText = "reindex files";
                    cmd.ExecuteNonQuery( );
                }
            }
        }

        /// <summary>
        /// Runs once per process on a pool thread at lowest priority. Any exception, including the
        /// OperationCanceledException from ThrowIfCancellationRequested, lands in the empty catch
        /// and ends the task silently.
        /// </summary>
        private static void CheckFileTask( )
        {
            Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;
            try
            {
                //起動直後の読出時の負荷を避けて 60 sec sleep
                for (int i = 0; i < 60; i++)
                {
                    Thread.Sleep(1000);
                    // Checking each second lets Closing or Vacuum end the startup wait within
                    // about one second instead of sixty.
                    cancelSrc.Token.ThrowIfCancellationRequested( );
                }

                // Each pass handles up to 200 due rows. Existing paths get a fresh CheckDate and
                // missing ones are deleted, so the due set shrinks: 450 due rows give passes of
                // 200, 200 and 50, then an empty pass ends the task until the next start.
                while (true)
                {
                    var items = GetCheckFiles( );
                    if (items.Count == 0)
                    {
                        break;
                    }

                    var missingItems = new List<string>();
                    var existingItems = new List<string>();

                    foreach (var item in items)
                    {
                        // Either test accepts the path, since the table holds folder rows as well
                        // as file rows.
                        if (File.Exists(item) || Directory.Exists(item))
                        {
                            existingItems.Add(item);
                        }
                        else
                        {
                            missingItems.Add(item);
                        }
                        cancelSrc.Token.ThrowIfCancellationRequested( );
                        // 10 ms per path adds at least 2 s of sleep to a full 200-row pass.
                        Thread.Sleep(10);
                    }

                    
                    if (missingItems.Count > 0)
                    {
                        // Deletes only database rows; cached items for these paths stay in Files.
                        RemoveFiles(missingItems);
                    }

                    if(existingItems.Count > 0)
                    {
                        UpdateCheckDate(existingItems);
                    }

                    cancelSrc.Token.ThrowIfCancellationRequested( );
                    // Five-second pause between passes, with a cancellation check on each side.
                    Thread.Sleep(5000);
                    cancelSrc.Token.ThrowIfCancellationRequested( );
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the FILES table if absent, then adds the Folder and CheckDate indexes that are
        /// not yet listed by MyTools.GetDBIndexs, all on one connection.
        /// </summary>
        private static void CreateTable( )
        {
            try
            {
                using (var conn = new SQLiteConnection(connection_string))
                {
                    conn.Open( );
                    using (var cmd = conn.CreateCommand( ))
                    {
                        //FILESテーブル作成
                        cmd.CommandText = create_tabe_sql;
                        cmd.ExecuteNonQuery( );
                    }

                    //テーブルのインデックスを取得
                    var indexes = MyTools.GetDBIndexs(conn);

                    using (var cmd = conn.CreateCommand( ))
                    {
                        // Index names are compared exactly, so each index is created only when no
                        // index of that name exists.
                        if (indexes.Any(x => x == "INDEX_FOLDER") == false)
                        {
                            //Folderにインデックス作成
                            cmd.CommandText = "CREATE INDEX [INDEX_FOLDER] ON [FILES]([Folder])";
                            cmd.ExecuteNonQuery( );
                        }

                        if (indexes.Any(x => x == "INDEX_CHECKDATE") == false)
                        {
                            //CHECKDATEにインデックス作成
                            cmd.CommandText = "CREATE INDEX [INDEX_CHECKDATE] ON [FILES]([CheckDate])";
                            cmd.ExecuteNonQuery( );
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged; the static constructor goes on and starts the timer and
                // the checker regardless.
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Reads the full names due for an existence check, on its own connection and without a
        /// lock, since it only reads.
        /// </summary>
        private static List<string> GetCheckFiles( )
        {
            var retval = new List<string>( );
            using (var conn = new SQLiteConnection(connection_string))
            {
                using (var cmd = conn.CreateCommand( ))
                {
                    conn.Open( );
                    // Rows qualify when CheckDate is null or older than three days before now,
                    // oldest first, at most 200. SQLite sorts NULL before any value in ascending
                    // order, so never-checked rows come first. At noon, a row checked three days
                    // and one hour earlier is due; one checked two days and 23 hours earlier is
                    // not.
                    cmd.CommandText = @"select fullname from files where checkdate is null or  checkdate <@checkdate order by checkdate limit 200 ";
                    var p_date = new SQLiteParameter
                    {
                        ParameterName = "checkdate",
                        DbType = System.Data.DbType.DateTime,
                        Value = DateTime.Now.AddDays(-3)
                    };
                    cmd.Parameters.Add(p_date);

                    using (var dr = cmd.ExecuteReader( ))
                    {
                        while (dr.Read( ))
                        {
                            retval.Add(dr.GetStringEX(0));
                        }
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Exact FullName match within the cache, or null; the lock is taken on a pool thread so
        /// the caller is not blocked.
        /// </summary>
        private static async Task<FileItemBase> GetItemFromFiles( string fullname )
        {
            return await Task.Run(( ) =>
            {
                lock (lcFiles)
                {
                    return Files.FirstOrDefault(x => x.FullName == fullname);
                }
            });
        }

        /// <summary>
        /// Reads every row of one folder and returns the items in reader order, reusing cached
        /// instances and caching new ones. lcFiles is held for the whole read, so concurrent reads
        /// of the same folder run one after another. On an exception the items built so far are
        /// still returned, but the folder is not marked loaded, so the next GetFromDB reads it
        /// again.
        /// </summary>
        private static async Task<List<FileItemBase>> ReadDB( string folder )
        {
            return await Task.Run(( ) =>
            {
                var retval = new List<FileItemBase>( );

                // The ordinals used below follow this list: 0 FullName, 1 Kind, 2 Folder, 3
                // Extension, 4 Filename, 5 CreationDate, 6 LastWriteDate, 7 Description, 8 Icon, 9
                // Thumbnail, 10 NewFilename, and so on up to 22 MediainfoChecked.
                var sql =
@"select [FullName],[Kind],
			[Folder],		[Extension],[Filename],[CreationDate],	
[LastWriteDate],[Description],[Icon],	[Thumbnail],	[NewFilename],	[Subtitle],[Number],	[SecondNumber],	[Part],			[Duration],[Bitrate],	[Width],		[Height],		[Aspectrate], [Size],	[NewExtension],	[MediainfoChecked] FROM FILES WHERE Folder=@folder";
                using (var conn = new SQLiteConnection(connection_string))
                {
                    using (var cmd = conn.CreateCommand( ))
                    {
                        try
                        {
                            conn.Open( );
                            cmd.CommandText = sql;
                            cmd.Parameters.Add(new SQLiteParameter
                            {
                                ParameterName = "folder",
                                DbType = System.Data.DbType.String,
                                Value = folder
                            });
                            //同じフォルダを並行して読むときは、先の読込が済んでから登録済みの項目を返す
                            lock (lcFiles)
                            using (var dr = cmd.ExecuteReader( ))
                            {
                                while (dr.Read( ))
                                {
                                    var fullname = dr.GetStringEX(0);
                                    // A path already cached, for example through Add, keeps its
                                    // in-memory instance and state; the row's values are not
                                    // applied to it.
                                    FileItemBase searchedItem = Files.FirstOrDefault(x => x.FullName == fullname);

                                    //すでに登録されているものは新規できない
                                    if (searchedItem != null)
                                    {
                                        retval.Add(searchedItem);
                                        continue;
                                    }

                                    // Kind 0 rows become FolderItem, and only columns up to Icon
                                    // are read for them; any other Kind becomes FileItem with all
                                    // 23 columns. Folder is taken from the parameter, not from
                                    // column 2.
                                    if (dr.GetInt32(1) == 0)
                                    {
                                        var folderItem = new FolderItem
                                        {
                                            Status = FILESTATUS.LOADED,
                                            FullName = dr.GetStringEX(0),
                                            Folder = folder,
                                            Extension = dr.GetStringEX(3),
                                            Filename = dr.GetStringEX(4),
                                            CreationTime = dr.GetDateTime(5),
                                            LastWriteTime = dr.GetDateTime(6),
                                            Description = dr.GetStringEX(7),
                                            IconArray = dr.GetByteArray(8),
                                        };

                                        // Taking lcFiles again on the same thread is allowed,
                                        // because a C# lock is reentrant; the outer lock is still
                                        // held here.
                                        lock (lcFiles)
                                        {
                                            Files.Add(folderItem);
                                        }

                                        retval.Add(folderItem);
                                    }
                                    else
                                    {
                                        FileItem fileItem = new FileItem
                                        {
                                            Status = FILESTATUS.LOADED,
                                            FullName = dr.GetStringEX(0),
                                            Folder = folder,
                                            Extension = dr.GetStringEX(3),
                                            Filename = dr.GetStringEX(4),
                                            CreationTime = dr.GetDateTime(5),
                                            LastWriteTime = dr.GetDateTime(6),
                                            Description = dr.GetStringEX(7),
                                            IconArray = dr.GetByteArray(8),
                                            ThumbnailArray = dr.GetByteArray(9),
                                            NewName = dr.GetStringEX(10),
                                            Subtitle = dr.GetStringEX(11),
                                            Number = dr.GetDouble(12),
                                            SecondNumber = dr.GetDouble(13),
                                            Part = dr.GetDouble(14),
                                            Duration = dr.GetTimeSpan(15),
                                            Bitrate = (uint?)dr.GetULongEx(16),
                                            DisplayWidth = dr.GetStringEX(17),
                                            DisplayHeight = dr.GetStringEX(18),
                                            AspectRate = dr.GetStringEX(19),
                                            FileSize = dr.GetULongEx(20),
                                            NewExtension = dr.GetStringEX(21),
                                            MediainfoChecked = dr.GetBoolean(22)
                                        };

                                        lock (lcFiles)
                                        {
                                            Files.Add(fileItem);
                                        }
                                        retval.Add(fileItem);
                                    }
                                }
                                // Marked loaded even when the folder has no rows, so an empty
                                // folder is not queried again until RemoveFolderItems clears the
                                // mark.
                                LoadedFolders.Add(folder);
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e);
                        }
                    }
                }
                return retval;
            });
        }

        /// <summary>
        /// Reads at most one row by FullName, which matches regardless of case because of the
        /// NOCASE collation, and caches the item it builds; returns null when no row exists. It
        /// does not look in Files first; the callers shown here check the cache before calling it.
        /// </summary>
        private static async Task<FileItemBase> ReadFromFullname( string fullname )
        {
            return await Task.Run<FileItemBase>(( ) =>
            {
                // Same column list and ordinals as ReadDB, filtered by FullName instead of Folder.
                var sql =
@"select [FullName],[Kind],
			[Folder],		[Extension],[Filename],[CreationDate],	
[LastWriteDate],[Description],[Icon],	[Thumbnail],	[NewFilename],	[Subtitle],[Number],	[SecondNumber],	[Part],			[Duration],[Bitrate],	[Width],		[Height],		[Aspectrate], [Size],	[NewExtension],	[MediainfoChecked] FROM FILES WHERE FullName=@fullname";
                using (var conn = new SQLiteConnection(connection_string))
                {
                    using (var cmd = conn.CreateCommand( ))
                    {
                        conn.Open( );
                        cmd.CommandText = sql;
                        var p_fullname = new SQLiteParameter
                        {
                            ParameterName = "fullname",
                            DbType = System.Data.DbType.String,
                            Value = fullname
                        };
                        cmd.Parameters.Add(p_fullname);
                        using (var dr = cmd.ExecuteReader( ))
                        {
                            if (dr.Read( ))
                            {
                                // Kind 0 gives a FolderItem built from the first nine columns,
                                // with Folder read from column 2 here.
                                if (dr.GetInt32(1) == 0)
                                {
                                    FolderItem item = new FolderItem
                                    {
                                        Status = FILESTATUS.LOADED,
                                        FullName = dr.GetStringEX(0),
                                        Folder = dr.GetStringEX(2),
                                        Extension = dr.GetStringEX(3),
                                        Filename = dr.GetStringEX(4),
                                        CreationTime = dr.GetDateTime(5),
                                        LastWriteTime = dr.GetDateTime(6),
                                        Description = dr.GetStringEX(7),
                                        IconArray = dr.GetByteArray(8),
                                    };

                                    lock (lcFiles)
                                    {
                                        Files.Add(item);
                                    }

                                    return item;
                                }
                                else
                                {
                                    FileItem item = null;
                                    // A failure while building a FileItem is logged and yields
                                    // null. A failure in the folder branch or while opening the
                                    // connection or reader is not caught and reaches the awaiting
                                    // caller.
                                    try
                                    {
                                        item = new FileItem
                                        {
                                            Status = FILESTATUS.LOADED,
                                            FullName = dr.GetStringEX(0),
                                            Folder = dr.GetStringEX(2),
                                            Extension = dr.GetStringEX(3),
                                            Filename = dr.GetStringEX(4),
                                            CreationTime = dr.GetDateTime(5),
                                            LastWriteTime = dr.GetDateTime(6),
                                            Description = dr.GetStringEX(7),
                                            IconArray = dr.GetByteArray(8),
                                            ThumbnailArray = dr.GetByteArray(9),
                                            NewName = dr.GetStringEX(10),
                                            Subtitle = dr.GetStringEX(11),
                                            Number = dr.GetDouble(12),
                                            SecondNumber = dr.GetDouble(13),
                                            Part = dr.GetDouble(14),
                                            Duration = dr.GetTimeSpan(15),
                                            Bitrate = (uint?)dr.GetULongEx(16),
                                            DisplayWidth = dr.GetStringEX(17),
                                            DisplayHeight = dr.GetStringEX(18),
                                            AspectRate = dr.GetStringEX(19),
                                            FileSize = dr.GetULongEx(20),
                                            NewExtension = dr.GetStringEX(21),
                                            MediainfoChecked = dr.GetBoolean(22)
                                        };
                                    }
                                    catch (Exception e)
                                    {
                                        _logger.Error(e);
                                    }

                                    if (item != null)
                                    {
                                        lock (lcFiles)
                                        {
                                            Files.Add(item);
                                        }
                                    }

                                    return item;
                                }
                            }
                        }
                    }
                }

                return null;
            });
        }

        /// <summary>
        /// Used by the checker for vanished paths. All deletes share one transaction and one reused
        /// parameter; an error is logged and the transaction is not committed.
        /// </summary>
        private static void RemoveFiles
            (List<string> items)
        {
            lock (lcWrite)
            {
                using (var conn = new SQLiteConnection(connection_string))
                {
                    conn.Open( );
                    using (var tran = conn.BeginTransaction( ))
                    {
                        using (var cmd = conn.CreateCommand( ))
                        {
                            try
                            {
                                cmd.CommandText = @"delete from files where fullname = @fullname";
                                var p_fullname = new SQLiteParameter
                                {
                                    ParameterName = "fullname",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_fullname);
                                items.ForEach(x =>
                                {
                                    p_fullname.Value = x;
                                    cmd.ExecuteNonQuery( );
                                });
                                tran.Commit( );
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stamps CheckDate on paths that still exist, which keeps them out of GetCheckFiles for
        /// the next three days.
        /// </summary>
        private static void UpdateCheckDate
            (List<string> items)
        {
            lock (lcWrite)
            {
                using (var conn = new SQLiteConnection(connection_string))
                {
                    conn.Open( );
                    using (var tran = conn.BeginTransaction( ))
                    {
                        using (var cmd = conn.CreateCommand( ))
                        {
                            try
                            {
                                cmd.CommandText = @"update files set checkdate=@now where fullname = @fullname";
                                var p_fullname = new SQLiteParameter
                                {
                                    ParameterName = "fullname",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_fullname);
                                var p_now = new SQLiteParameter
                                {
                                    ParameterName = "now",
                                    DbType = System.Data.DbType.DateTime,
                                };
                                cmd.Parameters.Add(p_now);
                                // Set once before the loop, so every path in a batch gets the same
                                // timestamp.
                                p_now.Value = DateTime.Now;
                                items.ForEach(x =>
                                {
                                    p_fullname.Value = x;
                                    cmd.ExecuteNonQuery( );
                                });
                                tran.Commit( );
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stopping the timer first keeps ticks from overlapping while a write is in progress.
        /// System.Timers.Timer raises Elapsed on pool threads, so a slow Write could otherwise be
        /// joined by another tick collecting the same WRITE_READY items.
        /// </summary>
        private static async void UpdateTimer_Elapsed
            (object sender, ElapsedEventArgs e)
        {
            UpdateTimer.Stop( );

            FileItemBase[] items = null;
            bool hasItem = false;

            lock (lcFiles)
            {
                if (Files.Any(x => x.Status == FILESTATUS.WRITE_READY))
                {
                    // The snapshot is taken under lcFiles, but Write runs after that lock is
                    // released, so cache access is not blocked by the database.
                    items = Files.Where(x => x.Status == FILESTATUS.WRITE_READY).ToArray( );
                }
                //書込直後のEventを捉えたら自時刻短く
                if (Files.Any(x => x.Status < FILESTATUS.LOADED))
                {
                    // Any item whose status orders before LOADED in FILESTATUS shortens the wait
                    // before the next tick.
                    hasItem = true;
                }
            }

            if (items != null)
            {
                // The handler resumes and restarts the timer only after Write returns; Write
                // catches its own errors, so a failed write still leads to a restart.
                await Task.Run(( ) => Write(items));
            }

            if (hasItem)
            {
                // Next tick in 5 s while such items exist, otherwise in 300 000 ms, that is five
                // minutes.
                UpdateTimer.Interval = 5000;
            }
            else
            {
                UpdateTimer.Interval = 300000;
            }
            UpdateTimer.Start( );
        }

        /// <summary>
        /// Upserts the items in one transaction with INSERT OR REPLACE keyed on FullName. CheckDate
        /// is not in the column list, so a replaced row gets NULL there and the checker picks that
        /// path first on its next run.
        /// </summary>
        private static void Write
            (FileItemBase[] items)
        {
            lock (lcWrite)
            {
                #region FILES
                // Parameter names follow the column order; each item fills all 23 parameters
                // before the single prepared command runs again.
                var sql_file_ins =
@"INSERT OR REPLACE INTO FILES (
[FullName],[Kind],
			[Folder],		[Extension],[Filename],[CreationDate],	
[LastWriteDate],[Description],[Icon],	[Thumbnail],	[NewFilename],	[Subtitle],[Number],	[SecondNumber],	[Part],			[Duration],[Bitrate],	[Width],		[Height],		[Aspectrate], [Size],		[NewExtension],	[MediainfoChecked] ) VALUES(
@FullName,	@Kind,
			@Folder,		@Extension,@Filename,	@CreationDate,	
@LastWriteDate,	@Description,	@Icon,		@Thumbnail,		@NewFilename,	@Subtitle,@Number,	@SecondNumber,	@Part,			@Duration,@Bitrate,	@Width,			@Height,		@Aspectrate, @Size,		@NewExtension,	@MediainfoChecked);";
                #endregion

                using (var conn = new SQLiteConnection(connection_string))
                {
                    conn.Open( );
                    using (var tran = conn.BeginTransaction( ))
                    {
                        using (var cmd = conn.CreateCommand( ))
                        {
                            try
                            {
                                #region FILES
                                cmd.CommandText = sql_file_ins;
                                var p_file0 = new SQLiteParameter
                                {
                                    ParameterName = "FullName",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_file0);
                                var p_file1 = new SQLiteParameter
                                {
                                    ParameterName = "Kind",
                                    DbType = System.Data.DbType.Int32,
                                };
                                cmd.Parameters.Add(p_file1);
                                var p_file2 = new SQLiteParameter
                                {
                                    ParameterName = "Folder",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_file2);
                                var p_file3 = new SQLiteParameter
                                {
                                    ParameterName = "Extension",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_file3);
                                var p_file4 = new SQLiteParameter
                                {
                                    ParameterName = "Filename",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_file4);
                                var p_file5 = new SQLiteParameter
                                {
                                    ParameterName = "CreationDate",
                                    DbType = System.Data.DbType.DateTime,
                                };
                                cmd.Parameters.Add(p_file5);
                                var p_file6 = new SQLiteParameter
                                {
                                    ParameterName = "LastWriteDate",
                                    DbType = System.Data.DbType.DateTime,
                                };
                                cmd.Parameters.Add(p_file6);
                                var p_file7 = new SQLiteParameter
                                {
                                    ParameterName = "Description",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_file7);
                                var p_file8 = new SQLiteParameter
                                {
                                    ParameterName = "Icon",
                                    DbType = System.Data.DbType.Object,
                                };
                                cmd.Parameters.Add(p_file8);
                                var p_file9 = new SQLiteParameter
                                {
                                    ParameterName = "Thumbnail",
                                    DbType = System.Data.DbType.Object,
                                };
                                cmd.Parameters.Add(p_file9);
                                var p_file10 = new SQLiteParameter
                                {
                                    ParameterName = "NewFilename",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_file10);
                                var p_file11 = new SQLiteParameter
                                {
                                    ParameterName = "Subtitle",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_file11);
                                var p_file12 = new SQLiteParameter
                                {
                                    ParameterName = "Number",
                                    DbType = System.Data.DbType.Double,
                                };
                                cmd.Parameters.Add(p_file12);
                                var p_file13 = new SQLiteParameter
                                {
                                    ParameterName = "SecondNumber",
                                    DbType = System.Data.DbType.Double,
                                };
                                cmd.Parameters.Add(p_file13);
                                var p_file14 = new SQLiteParameter
                                {
                                    ParameterName = "Part",
                                    DbType = System.Data.DbType.Double,
                                };
                                cmd.Parameters.Add(p_file14);
                                var p_file15 = new SQLiteParameter
                                {
                                    ParameterName = "Duration",
                                    DbType = System.Data.DbType.Int64,
                                };
                                cmd.Parameters.Add(p_file15);
                                var p_file16 = new SQLiteParameter
                                {
                                    ParameterName = "Bitrate",
                                    DbType = System.Data.DbType.UInt32,
                                };
                                cmd.Parameters.Add(p_file16);
                                var p_file17 = new SQLiteParameter
                                {
                                    ParameterName = "Width",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_file17);
                                var p_file18 = new SQLiteParameter
                                {
                                    ParameterName = "Height",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_file18);
                                var p_file19 = new SQLiteParameter
                                {
                                    ParameterName = "Aspectrate",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_file19);
                                var p_file20 = new SQLiteParameter
                                {
                                    ParameterName = "size",
                                    DbType = System.Data.DbType.UInt64,
                                };
                                cmd.Parameters.Add(p_file20);
                                var p_file21 = new SQLiteParameter
                                {
                                    ParameterName = "NewExtension",
                                    DbType = System.Data.DbType.String,
                                };
                                cmd.Parameters.Add(p_file21);
                                var p_file22 = new SQLiteParameter
                                {
                                    ParameterName = "MediainfoChecked",
                                    DbType = System.Data.DbType.Boolean,
                                };
                                cmd.Parameters.Add(p_file22);

                                //File
                                foreach (FileItemBase item in items)
                                {
                                    p_file0.Value = item.FullName;
                                    // Kind is stored as its integer value; ReadDB and
                                    // ReadFromFullname treat 0 as a folder.
                                    p_file1.Value = (int)item.Kind;
                                    p_file2.Value = item.Folder;
                                    p_file3.Value = item.Extension;
                                    p_file4.Value = item.Filename;
                                    p_file5.Value = item.CreationTime;
                                    p_file6.Value = item.LastWriteTime;
                                    p_file7.Value = item.Description;
                                    // Icon and Thumnbnail are stored as the byte arrays returned
                                    // by ToByte, in the BLOB columns.
                                    p_file8.Value = item.Icon.ToByte( );
                                    p_file9.Value = item.Thumnbnail.ToByte( );
                                    p_file10.Value = item.NewName;
                                    p_file11.Value = item.Subtitle;
                                    p_file12.Value = item.Number;
                                    p_file13.Value = item.SecondNumber;
                                    p_file14.Value = item.Part;
                                    // Duration is stored as whole seconds, truncated: 95.8 s
                                    // becomes 95.
                                    p_file15.Value = (long)item.Duration.TotalSeconds;
                                    p_file16.Value = item.Bitrate;
                                    p_file17.Value = item.DisplayWidth;
                                    p_file18.Value = item.DisplayHeight;
                                    p_file19.Value = item.AspectRate;
                                    p_file20.Value = item.FileSize;
                                    p_file21.Value = item.NewExtension;
                                    p_file22.Value = item.MediainfoChecked;
                                    cmd.ExecuteNonQuery( );
                                    // 10 ms pause per row while holding lcWrite: 300 items keep
                                    // every other writer waiting at least 3 s.
                                    Thread.Sleep(10);
                                }
                                #endregion

                                tran.Commit( );
                                // Statuses change only after a successful commit; on rollback the
                                // items stay WRITE_READY, and the next tick collects and writes
                                // them again.
                                items.ForEach(x => x.Status = FILESTATUS.COMPLETE);
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e);
                                tran.Rollback( );
                            }
                        }
                    }
                }
            }
        }
    }
}

/*
 * Stores bookmarks in a single SQLite table in bookmark.sqlite under the application data folder,
 * one row per full path. The static constructor creates the table if it is missing, so the first
 * use of any method ensures the table exists. Each method then opens its own short-lived
 * connection. Get streams all rows unordered, Remove deletes by path, and Update inserts or
 * overwrites a row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace MagatheriumTwo.BookmarkBar
{
    internal static class BookmarkTable
    {
        #region Rep

        /// <summary>
        /// Built once at type initialisation, so the data folder is resolved only on first use of
        /// the class.
        /// </summary>
        private static string connection_string = "Data Source='" + Path.Combine(MyTools.GetDataFolder(), "bookmark.sqlite") + "'";
        private static object lcInit;

        #endregion Rep

        #region Constructors

        static BookmarkTable()
        {
            lcInit = new object();

            lock (lcInit)
            {
                using (var conn = new SQLiteConnection(connection_string))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        conn.Open();
                        // full_name is the primary key with NOCASE collation, so "C:\Foo" and
                        // "c:\foo" address the same row; display_order is the sort key the model
                        // uses.
                        cmd.CommandText =
                @"CREATE TABLE IF NOT EXISTS [bookmark_bar] (" +
"[full_name]		TEXT COLLATE NOCASE " +
",[display_name]		TEXT COLLATE NOCASE " +
",[display_order]		INTEGER" +
",PRIMARY KEY(full_name));";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// An iterator: nothing runs until enumeration starts, and the connection and reader stay
        /// open until the caller finishes or disposes the enumeration.
        /// </summary>
        public static IEnumerable<BookmarkItem> Get()
        {
            using (var conn = new SQLiteConnection(connection_string))
            {
                using (var cmd = conn.CreateCommand())
                {
                    conn.Open();

                    cmd.CommandText =
@"SELECT " +
" full_name" +
",display_name" +
",display_order" +
" FROM [bookmark_bar] ";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Columns are read by position, matching the order of the SELECT list.
                            yield return new BookmarkItem
                            {
                                FullName = reader.GetString(0),
                                DisplayName = reader.GetString(1),
                                Order = reader.GetInt32(2)
                            };
                        }
                    }
                }
            }
        }

        public static void Remove(string fullname)
        {
            using (var conn = new SQLiteConnection(connection_string))
            {
                using (var cmd = conn.CreateCommand())
                {
                    conn.Open();

                    // Deleting a path that has no row is not an error; zero rows are affected.
                    cmd.CommandText = @"DELETE FROM bookmark_bar WHERE full_name=@fullname";
                    cmd.Parameters.Add(new SQLiteParameter()
                    {
                        ParameterName = "fullname",
                        DbType = DbType.String,
                        Value = fullname,
                    });

                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static void Update(string fullname, string displayname, int order)
        {
            using (var conn = new SQLiteConnection(connection_string))
            {
                using (var cmd = conn.CreateCommand())
                {
                    conn.Open();

                    // INSERT OR REPLACE acts as an upsert on full_name: a new path adds a row,
                    // while an existing one, ignoring case, has its name and order overwritten.
                    cmd.CommandText = @"INSERT OR REPLACE INTO bookmark_bar(full_name,display_name,display_order) values(@fullname,@display,@order)";
                    cmd.Parameters.Add(new SQLiteParameter()
                    {
                        ParameterName = "fullname",
                        DbType = DbType.String,
                        Value = fullname,
                    });
                    cmd.Parameters.Add(new SQLiteParameter()
                    {
                        ParameterName = "display",
                        DbType = DbType.String,
                        Value = displayname,
                    });
                    cmd.Parameters.Add(new SQLiteParameter()
                    {
                        ParameterName = "order",
                        DbType = DbType.String,
                        Value = order,
                    });

                    cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion Methods
    }
}

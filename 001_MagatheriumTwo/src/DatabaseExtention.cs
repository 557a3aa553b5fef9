/*
 * Adds extension methods that read SQLite columns and give a fixed fallback instead of failing on
 * NULL, plus a converter from a WPF BitmapSource to PNG bytes. The readers return false, null,
 * DateTime.MinValue, an empty string or TimeSpan.Zero for NULL, depending on the method.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Win32;
using NLog;
using System.Data.SQLite;

namespace MagatheriumTwo
{
    static class DatabaseExtention
    {
        public static bool GetBooleanEX(this SQLiteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return false;
            }

            return reader.GetBoolean(i);
        }

        /// <summary>
        /// A non-NULL value that is not stored as a blob also gives null instead of an exception.
        /// </summary>
        public static byte[] GetByteArray(this SQLiteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return null;
            }
            if (reader[i] is byte[])
            {
                return (byte[])reader[i];
            }
            return null;
        }

        public static DateTime GetDateTimeEX(this SQLiteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return DateTime.MinValue;
            }

            return reader.GetDateTime(i);
        }

        /// <summary>
        /// Returns a nullable value so that callers can tell NULL apart from a stored 0.
        /// </summary>
        public static int? GetInt32EX(this SQLiteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return null;
            }

            return reader.GetInt32(i);
        }

        public static string GetStringEX(this SQLiteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return "";
            }

            return reader.GetString(i);
        }

        /// <summary>
        /// Reads the column as a whole number of seconds; a stored 90 becomes 00:01:30.
        /// </summary>
        public static TimeSpan GetTimeSpan(this SQLiteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return TimeSpan.Zero;
            }

            return TimeSpan.FromSeconds(reader.GetInt64(i));
        }

        /// <summary>
        /// The value is read as a signed 64-bit integer and then cast to unsigned.
        /// </summary>
        public static ulong? GetULongEx(this SQLiteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return null;
            }

            return (ulong)reader.GetInt64(i);

        }
        /// <summary>
        /// Encodes the image as PNG and returns the encoded bytes. Null input and any failure,
        /// inside or outside the UI dispatcher, give null.
        /// </summary>
        public static byte[] ToByte(this BitmapSource bitmapsource)
        {
            try
            {
                if (bitmapsource == null)
                {
                    return null;
                }

                byte[] res = null;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // BitmapSourceをbyte[]に変換
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            BitmapEncoder enc = new PngBitmapEncoder();
                            enc.Frames.Add(BitmapFrame.Create(bitmapsource));
                            enc.Save(memoryStream);
                            res = memoryStream.ToArray(); // byte[]で使いたい場合はここで
                        }
                    }
                    catch { res = null; }
                });
                return res;
            }
            catch { return null; }
        }
    }
}

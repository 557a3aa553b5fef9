/*
 * Collects UI and file helpers used across the application. These cover theme-aware brush
 * selection, extension checks that classify file names as executable, media or video, Shuffle
 * extensions, subtitle bracket normalization, and conversion of titles into file-safe names. The
 * helpers also resolve shell display names, read index names from a SQLite database, and show
 * MahApps message and progress dialogs on the main window. The executable check and the default
 * subtitle decoration read CommonSetting. The media extension list is filled from the registry on
 * first use and cached for later calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using MagatheriumTwo.Models;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using NLog;
#pragma warning disable 1591

namespace MagatheriumTwo
{
    static class MyTools
    {
        /// <summary>
        /// Flag values passed to the Win32 SetThreadExecutionState call. Combining Continuous with
        /// the other flags keeps the requested state in force until the next call.
        /// </summary>
        [Flags]
        public enum ExecutionState : uint
        {
            Null = 0,
            SystemRequired = 0x00000001,
            DisplayRequired = 0x00000002,
            Continuous = 0x80000000,
        }
        public static class NativeMethods
        {
            [DllImport("kernel32.dll")]
            public static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);
        }

        public static MahApps.Metro.Controls.MetroWindow MetroWindow
        {
            // Returns null when the main window is not a MetroWindow, because of the as cast.
            get { return System.Windows.Application.Current.MainWindow as MahApps.Metro.Controls.MetroWindow; }
        }

        public static bool ProgressRing
        {
            get { return _progressRing; }
            set
            {
                if (_progressRing != value)
                {
                    _progressRing = value;
                }
            }
        }

        /// <summary>
        /// Gives 0 for null, empty, non-numeric or out-of-range text, so "12abc" becomes 0, just as
        /// "0" does.
        /// </summary>
        public static int atoi(this string s)
        {
            int res = 0;
            if (int.TryParse(s, out res))
            {
                return res;
            }

            return 0;
        }
        /// <summary>
        /// With the dark theme, Black, Blue, Green and LightSlateGray map to lighter colors so they
        /// stay readable. Every other color, and every color in the light theme, is used unchanged.
        /// Each call creates a new brush.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush Brush(System.Windows.Media.Color c)
        {
            if (Properties.Settings.Default.ThemeIsDark)
            {
                if (c == System.Windows.Media.Colors.Black)
                {
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                }
                else if (c == System.Windows.Media.Colors.Blue)
                {
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.SkyBlue);
                }
                else if (c == System.Windows.Media.Colors.Green)
                {
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                }
                else if (c == System.Windows.Media.Colors.LightSlateGray)
                {
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
                }
            }
            return new System.Windows.Media.SolidColorBrush(c);
        }

        public static string GetDataFolder()
        {
            // Uses the shared all-users application data folder and creates the subfolder on first
            // call.
            string ans = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evdetec");
            if (!Directory.Exists(ans))
            {
                Directory.CreateDirectory(ans);
            }
            return ans;
        }

        public static List<string> GetDBIndexs(SQLiteConnection conn)
        {
            List<string> res = new List<string>();

            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // sqlite_master lists every index, including those SQLite creates automatically
                // for constraints.
                cmd.CommandText = "select name from sqlite_master where type = 'index'";

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        res.Add(reader.GetStringEX(0));
                    }
                }
            }

            return res;
        }

        public static bool IsExecutableFile(string filename)
        {
            // Splitting on single spaces means setting entries must include the dot and be lower
            // case to match, because the file's extension is lowercased but the entries are not.
            // For example, ".exe .bat" matches "Run.EXE".
            var extensions = CommonSetting.実行可能ファイル.Split(' ');

            if (extensions.Length == 0)
            {
                return false;
            }

            int lastindex = filename.LastIndexOf(".");
            if (lastindex < 0)
            {
                return false;
            }

            // The extension is taken from the last dot, so "a.tar.gz" yields ".gz", and a dot
            // inside a folder name can also be picked up.
            string ext = filename.Substring(lastindex).ToLower();

            return extensions.Any(x => x == ext);
        }

        public static bool IsInDesignMode()
        {
            return DesignerProperties.GetIsInDesignMode(Application.Current.MainWindow);
        }

        public static bool IsInDesignMode(DependencyObject dpObj)
        {
            return DesignerProperties.GetIsInDesignMode(dpObj);
        }

        /// <summary>
        /// Null until the first IsMediaFile call fills it; the filled list is then reused.
        /// </summary>
        private static List<string> mediaExtensions = null;

        public static bool IsMediaFile(string filename)
        {
            if (filename == null)
            {
                return false;
            }
            // The list is assigned before it is filled, so a registry failure part way through
            // keeps the names read so far and adds the fallback list to them.
            if (mediaExtensions == null)
            {
                mediaExtensions = new List<string>();

                try
                {
                    //拡張子の一覧を取得
                    using (RegistryKey Rkey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Multimedia\WMPlayer\Extensions\"))
                    {
                        // If the key does not exist, OpenSubKey returns null. The call here then
                        // throws, and the fixed fallback list below is used.
                        foreach (string name in Rkey.GetSubKeyNames())
                        {
                            mediaExtensions.Add(name.ToLower().Trim());
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    mediaExtensions.AddRange(new string[] { ".mp4", ".flv", ".avi", ".mov", ".mpeg2", ".mpeg", ".mpg" });
                }
            }
            int lastindex = filename.LastIndexOf(".");
            if (lastindex < 0)
            {
                return false;
            }

            string ext = filename.Substring(lastindex).ToLower();
            foreach (string extension in mediaExtensions)
            {
                if (extension == ext)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A fixed list, separate from the registry-based media list; ".m2p" and ".mkv" are
        /// recognized here even when the registry does not list them.
        /// </summary>
        private static string[] VideoExtensions = { ".mp4", ".flv", ".avi", ".mov", ".mpeg2", ".mpeg", ".mpg", ".m2p", ".mkv" };

        public static bool IsVideoFile(string filename)
        {
            if (filename == null)
            {
                return false;
            }

            int lastindex = filename.LastIndexOf(".");
            if (lastindex < 0)
            {
                return false;
            }

            string ext = filename.Substring(lastindex).ToLower().Trim();
            foreach (string extension in VideoExtensions)
            {
                if (extension == ext)
                {
                    return true;
                }
            }

            return false;
        }


        public static Task<MessageDialogResult> ShowMessageAsyncAtMainWindow(string title, string message, MessageDialogStyle style = MessageDialogStyle.Affirmative)
        {
            return MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(MetroWindow, title, message, style);
        }

        /// <summary>
        /// The method is async void, so callers cannot await it or catch its exceptions. It shows a
        /// cancelable progress dialog for about three seconds. The dialog then closes, or it closes
        /// sooner if the user cancels.
        /// </summary>
        public static async void ShowProgressDialog(string Title, string Message, bool IsAccent = false)
        {
            var window = System.Windows.Application.Current.MainWindow as MahApps.Metro.Controls.MetroWindow;
            window.MetroDialogOptions.ColorScheme = IsAccent ? MetroDialogColorScheme.Accented : MetroDialogColorScheme.Theme;

            var controller = await window.ShowProgressAsync(Title, Message, true);
            controller.SetCancelable(true);

            double val = 0;

            while (val < 6)
            {
                // val runs from 0 to 5, giving progress 0, 0.2, 0.4, 0.6, 0.8 and 1.0, with a 500
                // ms pause after each step.
                var targetVal = val / 100 * 20.0;
                controller.SetProgress(targetVal);

                if (controller.IsCanceled)
                    break;

                val += 1;
                await Task.Delay(500);
            }

            await controller.CloseAsync();
        }

        public static volatile object DatabaseLock = new object();
        /// <summary>
        /// Lazy Fisher–Yates shuffle. Each step picks a random index from n to the end, yields that
        /// element, and moves the element at n into its slot, so the unpicked elements stay in the
        /// tail. A new Random is created on each call, and the source is copied, so it is left
        /// unchanged.
        /// </summary>
        public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> source)
        {
            var random = new Random();
            var array = source.ToArray();
            for (var n = 0; n < array.Length; ++n)
            {
                var k = random.Next(n, array.Length);
                yield return array[k];
                array[k] = array[n];
            }
        }
        /// <summary>
        /// The same algorithm as above, but run eagerly into a new list; for a List argument,
        /// overload resolution picks this version.
        /// </summary>
        public static List<T> Shuffle<T>(this List<T> source)
        {
            List<T> res = new List<T>();
            var random = new Random();
            var array = source.ToArray();
            for (var n = 0; n < array.Length; ++n)
            {
                var k = random.Next(n, array.Length);
                res.Add(array[k]);
                array[k] = array[n];
            }
            return res;
        }
        public static string SubtitleDecoration(string subtitle)
        {
            return SubtitleDecoration(subtitle, CommonSetting.SubtitleDecoration);
        }

        public static string SubtitleDecoration(string subtitle, int decorationCode)
        {
            // Trim throws for a null subtitle, so callers must pass a non-null string.
            subtitle = subtitle.Trim();
            if (subtitle.Length == 0)
            {
                return subtitle;
            }

            // A subtitle already wrapped in an opening and closing bracket is unwrapped before
            // being re-decorated. For example, "「abc」" with code 2 becomes "『abc』". The Length > 2
            // test leaves a bare "「」" to the next branch, which returns it unchanged.
            if (subtitle.IndexOfAny(new char[] { '「', '｢', '『' }) == 0 &&
                subtitle.LastIndexOfAny(new char[] { '｣', '」', '』' }) == subtitle.Length - 1 &&
                subtitle.Length > 2)
            {
                subtitle = subtitle.Substring(1, subtitle.Length - 2);
            }
            else if (subtitle.IndexOfAny(new char[] { '「', '｢', '『' }) >= 0)
            {
                return subtitle;
            }

            // Code 1 wraps with 「 and ｣, code 2 wraps with 『 and 』, and any other code returns the
            // text without brackets.
            switch (decorationCode)
            {
                case 1:
                    subtitle = "「" + subtitle + "｣";
                    break;
                case 2:
                    subtitle = "『" + subtitle + "』";
                    break;
                default:
                    break;
            }

            return subtitle;
        }

        #region パスで使えない文字を別の文字に
        public static string ToFileNameString(string name)
        {
            // Each character that is reserved in Windows paths, plus several others, is swapped
            // for its full-width form. Newlines become spaces, and carriage returns are removed.
            var t = name.Replace("*", "＊")
                .Replace("?", "？")
                .Replace("/", "／")
                .Replace("\\", "＼")
                .Replace("+", "＋")
                .Replace(":", "：")
                .Replace(";", "；")
                .Replace("|", "｜")
                .Replace(",", "，")
                .Replace('"', '”')
                .Replace("\"", "”")
                .Replace("\n", " ")
                .Replace("\r", "")
                .Replace("<", "＜")
                .Replace(">", "＞");

            // Long names are cut to 253 characters. A name ending in 』 keeps its closing bracket:
            // 249 characters plus "･･･』" give exactly 253.
            if (t.Length > 253)
            {
                if (t[t.Length - 1] == '』')
                {
                    t = t.Substring(0, 249) + "･･･』";
                }
                else
                {
                    t = t.Substring(0, 253).Trim();
                }
            }
            return t;
        }

        #endregion
        #region GUIDかどうか？
        public static bool IsGUID(string expression)
        {
            if (expression != null)
            {
                // The braces are each optional on their own, so a string with only an opening or
                // only a closing brace also matches.
                Regex guidRegEx = new Regex(@"^(\{{0,1}([0-9a-fA-F]){8}-([0-9a-fA-F]){4}-([0-9a-fA-F]){4}-([0-9a-fA-F]){4}-([0-9a-fA-F]){12}\}{0,1})$");
                return guidRegEx.IsMatch(expression);
            }

            return false;
        }
        #endregion
        #region ExGetFileName

        /// <summary>
        /// Some shell items, such as virtual folders, report a GUID-like relative name. In that
        /// case the default display name is returned instead.
        /// </summary>
        public static string GetFileName(this ShellObject so)
        {
            string ans = so.GetDisplayName(DisplayNameType.RelativeToParent);
            if (IsGUID(ans))
            {
                return so.GetDisplayName(DisplayNameType.Default);
            }
            else
            {
                return ans;
            }
        }

        public static string GetFileName(this ShellFile so)
        {
            string ans = so.GetDisplayName(DisplayNameType.RelativeToParent);
            if (IsGUID(ans))
            {
                return so.GetDisplayName(DisplayNameType.Default);
            }
            else
            {
                return ans;
            }
        }
        #endregion
        #region ログ
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion
        private static bool _progressRing = false;
    }
}

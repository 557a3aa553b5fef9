/*
 * NewFileNameModel: reads one video file's name in its folder (episode number, range, part of a
 * split episode, the subtitle the name carries) and builds the new name "タイトル 第NN話[PartN]
 * 『サブタイトル』" from the folder's FolderProperty.
 */
using EvlaNix;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MagatheriumTwo.Models
{
    /// <summary>
    /// All work happens in the constructor. When no episode number is found, the properties keep
    /// their reset values (-1, null, empty), and NewName stays empty when fp is null or
    /// fp.Exclusion is set.
    /// </summary>
    public class NewFileNameModel
    {
        #region enum
        public enum SUBTITLE_COMMAND
        {
            // サブタイトルはフォルダ(Wikipedia)のものを使う
            NORMAL,
            // フォルダにサブタイトルが無いときはファイル名のサブタイトルを切り出して使う
            TRIMING,
        }
        #endregion

        #region private
        /// <summary>
        /// The fraction needs a digit after the dot, so "12.5" reads as 12.5 while "12." reads as
        /// 12.
        /// </summary>
        const string Num = @"[0-9]+(?:\.[0-9]+)?";
        const string KanjiNum = @"[〇零一二三四五六七八九十百千]+";
        /// <summary>
        /// Spaces may surround the separator, so "12 - 13" and "12・13" both read as a range.
        /// </summary>
        const string RangeSeparator = @"\s*[-~〜・&,]\s*";

        // 話数の書き方。上から順に探す
        static readonly Regex[] NumberRegs = new Regex[]
        {
            // 第12話 第十二話 第12-13話 第12回
            new Regex(@"第\s*(?<n>" + Num + "|" + KanjiNum + ")(?:" + RangeSeparator + "(?<m>" + Num + "|" + KanjiNum + @"))?\s*(?:話|回)"),
            // #12 ♯12 ep12 Episode 12 E12
            new Regex(@"(?:(?<![A-Za-z])(?:episode|ep|e)\.?|[#♯])\s*(?<n>" + Num + ")(?:" + RangeSeparator + "(?<m>" + Num + "))?(?![0-9])", RegexOptions.IgnoreCase),
            // 12話 十二話 12-13話
            new Regex(@"(?<![0-9.])(?<n>" + Num + "|" + KanjiNum + ")(?:" + RangeSeparator + "(?<m>" + Num + "|" + KanjiNum + @"))?\s*(?:話|回)"),
            // 数字だけ(解像度・コーデック・日付・時刻は読まない)
            new Regex(@"(?<![0-9A-Za-z.])(?<![0-9][-/:])(?<n>[0-9]{1,3}(?:\.[0-9])?)(?:\s*[-~〜]\s*(?<m>[0-9]{1,3}(?:\.[0-9])?))?(?![0-9A-Za-z年月日時分秒期])(?![-/:.][0-9])"),
        };

        // 分割ファイルのパート
        static readonly Regex PartReg = new Regex(@"(?:(?<![A-Za-z])part|パート|その)\s*\.?\s*(?<p>[0-9]+|[一二三四五六七八九十]+)|(?<z>前編|前半|後編|後半)", RegexOptions.IgnoreCase);

        // 録画ソフトが付ける[字][再]【】のタグ
        static readonly Regex TagReg = new Regex(@"\[[^\]]*\]|［[^］]*］|【[^】]*】");

        // 括弧付きのサブタイトル
        static readonly Regex BracketReg = new Regex(@"[「『｢][^」』｣]*[」』｣]");
        #endregion

        #region Constructor
        /// <summary>
        /// hasHundred is only ever set to true and never cleared, so one flag passed through every
        /// file of a folder ends true if any file has an episode of 100 or more.
        /// </summary>
        public NewFileNameModel(string filename, string extension, string folder, bool is分割, SUBTITLE_COMMAND command, FolderProperty fp, ref bool hasHundred)
        {
            EpisodeNumber = -1;
            SecondNumber = -1;
            Part = null;
            SubTitle = "";
            NewName = "";

            // A null filename counts as empty. The extension is cut only when the name ends with
            // it, ignoring case: "a.MP4" with ".mp4" gives "a".
            string name = filename ?? "";
            extension = extension ?? "";
            if (extension.Length > 0 && name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - extension.Length);

            // NGワードとフォルダのタイトルを消してから話数を読む
            if (fp != null)
            {
                // fp.Ignor変換 runs before the titles are blanked, so they are searched in its
                // output.
                name = fp.Ignor変換(name);
                name = Blank(name, fp.Title);
                name = Blank(name, fp.FolderName);
            }
            // Trailing separators are trimmed first so GetFileName returns the last folder, e.g.
            // "D:\Anime\Show\" gives "Show".
            name = Blank(name, Path.GetFileName((folder ?? "").TrimEnd('\\', '/')));

            // Narrow maps one character to one character, so match positions in narrow are also
            // valid in name. This is why Blank writes spaces instead of deleting.
            string narrow = Narrow(name);
            Match m = null;
            // The first pattern that matches wins, so "第3話 #12" reads as episode 3.
            foreach (var reg in NumberRegs)
            {
                m = reg.Match(narrow);
                if (m.Success)
                    break;
            }
            if (m == null || !m.Success)
                return;

            double first = MultibyteToNumber.ToDouble(m.Groups["n"].Value);
            // A negative result is taken as unreadable and leaves the reset values.
            if (first < 0)
                return;
            double second = m.Groups["m"].Success ? MultibyteToNumber.ToDouble(m.Groups["m"].Value) : -1;
            // A second number not above the first drops the range: "12-12" and "13-12" keep only
            // the first number.
            if (second <= first)
                second = -1;

            EpisodeNumber = first;
            SecondNumber = second;
            if (first >= 100 || second >= 100)
                hasHundred = true;

            // 話数の後ろ: パートとサブタイトル
            int end = m.Index + m.Length;
            // The rest is cut from name, not narrow, so the subtitle keeps its full-width
            // characters.
            string rest = name.Substring(end);
            double? part = null;
            var pm = PartReg.Match(Narrow(rest));
            // 前編/前半 give part 1 and 後編/後半 give part 2. The matched text is then overwritten with
            // spaces so it cannot end up in the subtitle.
            if (is分割 && pm.Success)
            {
                if (pm.Groups["z"].Success)
                    part = pm.Groups["z"].Value[0] == '前' ? 1 : 2;
                else
                    part = MultibyteToNumber.ToDouble(pm.Groups["p"].Value);
                rest = rest.Substring(0, pm.Index) + new string(' ', pm.Length) + rest.Substring(pm.Index + pm.Length);
            }
            // A split file with no part marker gets Part 0; a file that is not split keeps null.
            if (is分割)
                Part = part ?? 0;

            string own = TrimSubtitle(rest);

            string subtitle = "";
            // A range asks the folder for the subtitle covering both numbers.
            if (fp != null)
                subtitle = second > first ? fp.GetSubtitle(first, second) : fp.GetSubtitle(first);
            bool fromFolder = !string.IsNullOrWhiteSpace(subtitle);
            // A folder subtitle always wins. The name's own subtitle is used only with TRIMING;
            // NORMAL leaves it empty.
            if (!fromFolder)
                subtitle = command == SUBTITLE_COMMAND.TRIMING ? own : "";
            SubTitle = (subtitle ?? "").Trim();

            // EpisodeNumber, Part and SubTitle are still set when no new name is built.
            if (fp == null || fp.Exclusion)
                return;
            bool hundred = fp.百話 == true;
            // With Title "X", episode 5 and hundred false this gives "X 第05"; a range 5-6 ends as
            // "X 第05-06話".
            string text = fp.Title + " 第" + FormatNumber(first, hundred);
            if (second > first)
                text += "-" + FormatNumber(second, hundred);
            text += "話";
            // Part 0 adds nothing to the name.
            if (is分割 && Part > 0)
                text += "Part" + Part.Value.ToString(CultureInfo.InvariantCulture);
            string decorated = MyTools.ToFileNameString(MyTools.SubtitleDecoration(SubTitle));
            if (decorated.Length > 0)
                text += " " + decorated;
            NewName = text.Trim();
        }
        #endregion

        #region Property
        public double EpisodeNumber { get; private set; }

        public string NewName { get; private set; }

        public double? Part { get; private set; }

        public double SecondNumber { get; private set; }

        public string SubTitle { get; private set; }
        #endregion

        #region Private Function
        // wordを空白に置き換える(全角半角・大文字小文字を区別しない)
        private static string Blank(string s, string word)
        {
            if (string.IsNullOrWhiteSpace(word))
                return s;
            // Both sides are narrowed, and the search ignores case, so "ＡＢＣ" also blanks "abc".
            string w = Narrow(word.Trim());
            string n = Narrow(s);
            char[] chars = s.ToCharArray();
            int i = 0;
            while ((i = n.IndexOf(w, i, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                for (int j = 0; j < w.Length; j++)
                    chars[i + j] = ' ';
                // Skipping past each hit makes matches non-overlapping.
                i += w.Length;
            }
            return new string(chars);
        }

        // 話数の表記。2桁、百話なら3桁
        private static string FormatNumber(double number, bool hundred)
        {
            // For example, 7 gives "07" and 7.5 gives "07.5", while 123 without hundred still
            // gives "123".
            return number.ToString(hundred ? "000.##" : "00.##", CultureInfo.InvariantCulture);
        }

        // 全角英数記号を半角に(1文字は1文字のまま)
        private static string Narrow(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                // U+FF01 to U+FF5E minus 0xFEE0 lands on ASCII 0x21 to 0x7E.
                if (c >= '！' && c <= '～')
                    sb.Append((char)(c - 0xFEE0));
                else if (c == '　')
                    sb.Append(' ');
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        // ファイル名の話数の後ろからサブタイトルを切り出す
        private static string TrimSubtitle(string rest)
        {
            // Tags become spaces, and then the first bracketed span, if any, replaces the whole
            // text: "[字] 「旅立ち」 HD" gives "「旅立ち」".
            string s = TagReg.Replace(rest, " ");
            var bm = BracketReg.Match(s);
            if (bm.Success)
                s = bm.Value;
            s = Regex.Replace(s.Replace('_', ' '), @"\s+", " ");
            // Underscores become spaces and runs of spaces collapse before the separator marks are
            // trimmed from both ends.
            s = s.Trim(' ', '-', '~', '～', '〜', ':', '：', '.', '・', ',', '、');
            // 外側の括弧を外す
            return MyTools.SubtitleDecoration(s, 0);
        }
        #endregion
    }
}

/*
 * Reads numbers written in ASCII digits, full-width digits (０-９, with ． as decimal point) or kanji
 * numerals (〇/零 一二三四五六七八九 十百千, positional 二〇一五 and combined 二十三, 百五). GetNumbers finds them in a
 * text, ToDouble turns one of them into its value.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace EvlaNix
{
    public static class MultibyteToNumber
    {
        const string KanjiDigits = "〇一二三四五六七八九";

        /// <summary>
        /// Digit runs with an optional fraction form the first alternative and kanji runs the
        /// second, so a mixed text such as "3十" gives two matches, "3" and "十".
        /// </summary>
        static readonly Regex NumberRegex = new Regex(
            @"[0-9０-９]+(?:[.．][0-9０-９]+)?|[〇零一二三四五六七八九十百千]+");

        /// <summary>
        /// textの中の数(算用数字・全角数字・漢数字の並び)を出てくる順に返す。
        /// </summary>
        public static MatchCollection GetNumbers(string text)
        {
            // A null text is searched as empty, which gives an empty collection.
            return NumberRegex.Matches(text ?? "");
        }

        /// <summary>
        /// 数を表す文字列(算用数字・全角数字・漢数字)の値を返す。数でないときは -1 を返す。
        /// </summary>
        public static double ToDouble(string number)
        {
            if (number == null)
                return -1;
            number = number.Trim();
            if (number.Length == 0)
                return -1;

            var ascii = new StringBuilder();
            // Full-width digits and the full-width point become ASCII by their offset from '０',
            // e.g. "１２．５" becomes "12.5".
            foreach (var c in number)
            {
                if (c >= '０' && c <= '９')
                    ascii.Append((char)('0' + (c - '０')));
                else if (c == '．')
                    ascii.Append('.');
                else
                    ascii.Append(c);
            }
            var text = ascii.ToString();
            // Invariant culture keeps '.' as the decimal point whatever the locale; any other
            // text, including a mix such as "1二", goes to KanjiToDouble, which gives -1 for a
            // character that is not a kanji digit or unit.
            if (Regex.IsMatch(text, @"^[0-9]+(\.[0-9]+)?$"))
                return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

            return KanjiToDouble(text);
        }

        /// <summary>
        /// 漢数字を読む。十・百・千は前の数字(無ければ一)に掛けて足し、数字が続くときは位取り(二〇一五)で読む。
        /// </summary>
        static double KanjiToDouble(string text)
        {
            long total = 0;
            long current = 0;
            var hasDigit = false;
            foreach (var c in text)
            {
                // IndexOf gives -1 for a character that is not a digit, so it falls through to the
                // unit switch.
                var digit = c == '零' ? 0 : KanjiDigits.IndexOf(c);
                if (digit >= 0)
                {
                    // Digits in a row are read by position: 二〇一五 gives 2, 20, 201, 2015.
                    current = hasDigit ? current * 10 + digit : digit;
                    hasDigit = true;
                    continue;
                }

                long unit;
                switch (c)
                {
                    case '十': unit = 10; break;
                    case '百': unit = 100; break;
                    case '千': unit = 1000; break;
                    default: return -1;
                }
                // A unit multiplies the pending digits, or 1 when there are none: 二十三 adds 20,
                // then 三 stays in current and 23 comes out; 百五 gives 100 + 5 = 105.
                total += (hasDigit ? current : 1) * unit;
                current = 0;
                hasDigit = false;
            }
            return total + current;
        }
    }
}

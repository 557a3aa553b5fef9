/*
 * Holds a text with row and column spans, both 1 by default. The first bracketed segment is
 * stripped from the text on assignment.
 */
using System.Text.RegularExpressions;

namespace MagatheriumTwo.Models
{
    internal class Element
    {
        private string _text = "";

        public Element()
        {
            RowSpan = 1;
            ColSpan = 1;
            Text = "";
        }

        public int ColSpan
        {
            get; set;
        }

        public int RowSpan
        {
            get; set;
        }

        public string Text
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_text))
                {
                    return "";
                }
                return _text.Trim();
            }
            set
            {
                // Null becomes "". Only the first [...] is replaced by a space, because (.*) takes
                // the rest: "A[x]B[y]C" gives "A B[y]C".
                _text = Regex.Replace(value ?? "", @"([^\[]*)\[[^\]]*\](.*)", "$1 $2");
            }
        }

        /// <summary>
        /// Text goes through the setter again, so the clone of "A B[y]C" holds "A B C".
        /// </summary>
        public Element Clone()
        {
           return new Element()
            {
                ColSpan = ColSpan,
                RowSpan = RowSpan,
                Text = Text
            };
        }
    }
}

/*
 * Reads every HTML table in an mshtml document into a string DataTable whose rows can then be read
 * as numbers and subtitles. WikipediaTableManager turns each table's rows and cells into Element
 * lists, passes them to WikipediaTable.AddRow, then calls Update and keeps only tables that
 * IsAlive accepts. Update first spreads colspan and rowspan into duplicated cells so every row
 * lines up by column. It then turns the first row into column names and the remaining rows into
 * data rows. GetNumber and GetSubtitle read Table, so they only work after Update.
 */
using EvlaNix;

namespace MagatheriumTwo.Models
{
    using mshtml;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text.RegularExpressions;

    class WikipediaTable
    {
        static Regex RomanReg = new Regex(@"\s+((X|V|I)+)\s+");

        public WikipediaTable()
        {
            Rows = new List<List<Element>>();
        }

        public System.Collections.ObjectModel.ObservableCollection<List<Element>> Data { get; private set; }

        public List<string> Header { get; private set; }

        public List<string> HeaderName { get; private set; }

        /// <summary>
        /// True only when the header has at least two columns and there are at least two source
        /// rows, the header row included; a header plus one data row passes even if CreateTable
        /// dropped that data row.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                if (Header == null)
                {
                    return false;
                }

                if (Header.Count() < 2)
                {
                    return false;
                }

                if (Rows == null || Rows.Count() < 2)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// True when any column name, built as "n:header text", contains 話数.
        /// </summary>
        public bool Is話数
        {
            get
            {
                if (HeaderName != null)
                {
                    return HeaderName.Any(x => x.IndexOf("話数") != -1);
                }
                return false;
            }
        }

        /// <summary>
        /// Counts only the rows CreateTable kept, so it is zero before Update.
        /// </summary>
        public int RowCount
        {
            get
            {
                if (Table == null)
                {
                    return 0;
                }
                return Table.Rows.Count;
            }
        }

        public DataTable Table { get; private set; }

        private List<List<Element>> Rows { get; set; }

        /// <summary>
        /// Null rows are ignored. Clearing Header and HeaderName lets the next CreateTable take the
        /// first row as the header again.
        /// </summary>
        public void AddRow(List<Element> element)
        {
            if (element != null)
            {
                Rows.Add(element);
                Header = null;
                HeaderName = null;
            }
        }

        /// <summary>
        /// Tries three readings in order: the first number MultibyteToNumber finds, then a Roman
        /// numeral, then a final-row marker (終, or "last" in any case). The marker takes the number
        /// of the row above plus one, so "Last" under "12" gives 13. Row 0 or anything else gives
        /// -1, and an unreadable row above makes the marker row 0.
        /// </summary>
        public double GetNumber(int y, int x)
        {
            string text = Table.Rows[y][x].ToString();
            // A '#' becomes a space, so a leading '#' is trimmed away with the whitespace.
            text = text.Replace('#', ' ').Trim();
            var numbers = MultibyteToNumber.GetNumbers(text);
            if (numbers.Count > 0)
            {
                return MultibyteToNumber.ToDouble(numbers[0].Value);
            }
            double roman = GetRomanNumber(text);
            if (roman >= 0)
            {
                return roman;
            }
            if (text.Contains('終') || text.ToLower().Contains("last"))
            {
                if (y > 0)
                {
                    return GetNumber(y - 1, x) + 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Joins up to three columns with single spaces. A negative x2 stops after x1 and a
        /// negative x3 stops after x2, so x3 is ignored whenever x2 is negative.
        /// </summary>
        public string GetSubtitle(int y, int x1, int x2, int x3)
        {
            DataRow row = Table.Rows[y];
            string result = row[x1].ToString();
            if (x2 < 0)
            {
                return result;
            }
            result += " " + row[x2].ToString();
            if (x3 < 0)
            {
                return result;
            }
            return result + " " + row[x3].ToString();
        }

        public void Update()
        {
            TableNormalization();
            CreateTable();
        }

        /// <summary>
        /// The first row in Rows becomes the columns, named by 1-based position and header text
        /// such as "2:Title", so duplicate header texts still give unique names.
        /// </summary>
        private void CreateTable()
        {
            Table = new DataTable();
            foreach (var cells in Rows)
            {
                if (Header == null)
                {
                    Header = new List<string>();
                    HeaderName = new List<string>();
                    var column = 1;
                    foreach (var cell in cells)
                    {
                        Header.Add(cell.Text);
                        var name = column++.ToString() + ":" + cell.Text;
                        Table.Columns.Add(new DataColumn(name, typeof(string)));
                        HeaderName.Add(name);
                    }
                }
                else
                {
                    DataRow row = Table.NewRow();
                    int column = 0;
                    List<string> texts = new List<string>();
                    foreach (var cell in cells)
                    {
                        // Cells beyond the header width are not stored, but they still count
                        // toward texts.
                        if (column < HeaderName.Count)
                        {
                            row[HeaderName[column++]] = cell.Text;
                        }
                        texts.Add(cell.Text);
                    }
                    // Keeps a row only if at least two cells filled columns and the cell texts are
                    // not all the same. A row spread from one full-width cell, where every copy
                    // has identical text, is dropped.
                    if (texts.Distinct().Count() != 1 && column > 1)
                        Table.Rows.Add(row);
                }
            }
        }

        /// <summary>
        /// Returns -1 when the text has no whitespace-bounded run of I, V and X.
        /// </summary>
        private double GetRomanNumber(string text)
        {
            // Single-character Roman numeral symbols become ASCII letters before matching.
            text = text.Replace("Ⅰ", "I");
            text = text.Replace("Ⅱ", "II");
            text = text.Replace("Ⅲ", "III");
            text = text.Replace("Ⅳ", "IV");
            text = text.Replace("Ⅴ", "V");
            text = text.Replace("Ⅵ", "VI");
            text = text.Replace("Ⅶ", "VII");
            text = text.Replace("Ⅷ", "VIII");
            text = text.Replace("Ⅸ", "IX");
            text = text.Replace("Ⅹ", "X");
            text = text.Replace("Ⅺ", "XI");
            text = text.Replace("Ⅻ", "XII");

            var m = RomanReg.Match(" " + text.ToUpper() + " ");
            if (!m.Success)
            {
                return -1;
            }
            // Reads left to right, taking IX and IV as pairs before single letters, so "XIV" gives
            // 10 + 4 = 14. Each pass consumes at least one letter because the match holds only X,
            // V and I, so the loop ends.
            string s = m.Value.Trim();
            var number = 0;
            while (s.Length > 0)
            {
                if (s.IndexOf("IX") == 0)
                {
                    number += 9;
                    s = s.Substring(2);
                }
                else if (s.IndexOf("X") == 0)
                {
                    number += 10;
                    s = s.Substring(1);
                }
                else if (s.IndexOf("IV") == 0)
                {
                    number += 4;
                    s = s.Substring(2);
                }
                else if (s.IndexOf("V") == 0)
                {
                    number += 5;
                    s = s.Substring(1);
                }
                else if (s.IndexOf("I") == 0)
                {
                    number += 1;
                    s = s.Substring(1);
                }
            }
            return number;
        }

        /// <summary>
        /// Colspan is spread before rowspan, so the x indexes used in the rowspan pass are grid
        /// columns.
        /// </summary>
        private void TableNormalization()
        {
            foreach (List<Element> cells in Rows)
            {
                for (int i = 0; i < cells.Count; i++)
                {
                    Element element = cells[i];
                    // The clone, one span smaller, goes right after the cell and is visited next
                    // by the loop, so a colspan of 3 becomes three cells with span 1 each.
                    if (element.ColSpan > 1)
                    {
                        Element rest = element.Clone();
                        rest.ColSpan--;
                        cells.Insert(i + 1, rest);
                        element.ColSpan = 1;
                    }
                }
            }
            for (int i = 0; i < Rows.Count; i++)
            {
                for (int x = 0; x < Rows[i].Count; x++)
                {
                    Element element = Rows[i][x];
                    // The clone goes into the same column of the next row and is split again when
                    // that row is reached, so a rowspan of 3 in row 0 fills rows 1 and 2. A
                    // missing next row is created first.
                    if (element.RowSpan > 1)
                    {
                        Element rest = element.Clone();
                        rest.RowSpan--;
                        if (Rows.Count == i + 1)
                        {
                            Rows.Add(new List<Element>());
                        }
                        // If x is past the end of the next row, Insert throws and the empty catch
                        // drops the carried cell.
                        try
                        {
                            Rows[i + 1].Insert(x, rest);
                        }
                        catch
                        {
                        }
                        element.RowSpan = 1;
                    }

                }
            }
        }
    }

    class WikipediaTableManager
    {
        public WikipediaTableManager()
        {
        }

        public WikipediaTableManager(IHTMLDocument2 document) : this()
        {
            Load(document);
        }

        public WikipediaTable[] Tables { get; private set; }

        /// <summary>
        /// document.all includes nested tables, so each inner table is read on its own as well as
        /// through its outer cell's innerText.
        /// </summary>
        public void Load(IHTMLDocument2 document)
        {
            Tables = CreateTable(document.all.OfType<IHTMLTable>()).ToArray();

        }

        /// <summary>
        /// Yields tables lazily; the ToArray in Load runs it once.
        /// </summary>
        private IEnumerable<WikipediaTable> CreateTable(IEnumerable<IHTMLTable> tables)
        {
            foreach (IHTMLTable item in tables)
            {
                WikipediaTable table = new WikipediaTable();
                foreach (IHTMLTableRow tableRow in item.rows)
                {
                    List<Element> elements = new List<Element>();
                    foreach (IHTMLElement htmlElement in tableRow.cells)
                    {
                        var e = new Element();
                        e.Text = htmlElement.innerText;
                        // Cells that do not expose IHTMLTableCell keep Element's own default
                        // spans.
                        if (htmlElement is IHTMLTableCell cell)
                        {
                            e.RowSpan = cell.rowSpan;
                            e.ColSpan = cell.colSpan;
                        }
                        elements.Add(e);
                    }
                    table.AddRow(elements);
                }
                // Update must come before IsAlive, because Header stays null until CreateTable
                // runs.
                table.Update();
                if (table.IsAlive)
                {
                    yield return table;
                }
            }
        }
    }
}

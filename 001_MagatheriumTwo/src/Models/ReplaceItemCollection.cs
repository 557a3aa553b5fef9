/*
 * A pane's find/replace history, kept in memory only (newest first). CheckReplace marks the
 * entries whose find text occurs in a file name of the current folder.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MagatheriumTwo.Models
{
    internal class ReplaceItemCollection
    {
        public ReplaceItemCollection()
        {
            Items = new ObservableCollection<ReplaceItem>();
        }

        /// <summary>
        /// 履歴(新しいものが先頭)
        /// </summary>
        public ObservableCollection<ReplaceItem> Items { get; private set; }

        /// <summary>
        /// filesのファイル(フォルダ以外)の拡張子を除いた名前に検索文字列を含む履歴を置換可能にする。
        /// </summary>
        public void CheckReplace(FileItemBase[] files)
        {
            CheckReplace(files.OfType<FileItem>().Select(x => x.FilenameWithoutExtension));
        }

        /// <summary>
        /// names(拡張子を除いたファイル名)のどれかに検索文字列を含む履歴を置換可能にする。
        /// </summary>
        public void CheckReplace(IEnumerable<string> names)
        {
            var list = names.Where(x => x != null).ToArray();
            foreach (var item in Items.ToArray())
            {
                item.IsMatch = !string.IsNullOrEmpty(item.FindString) && list.Any(x => x.Contains(item.FindString));
            }
        }

        /// <summary>
        /// 検索文字列と置換文字列を履歴の先頭に加える。同じ検索文字列があれば、その置換文字列を改めて先頭へ移す。
        /// canReplaceは置換可能の表示(置換を済ませた直後は置換できるものが無いのでfalse)。
        /// </summary>
        public void UpdateItem(string find, string replace, bool canReplace)
        {
            var item = Items.FirstOrDefault(x => x.FindString == find);
            if (item == null)
            {
                item = new ReplaceItem() { FindString = find };
                Items.Insert(0, item);
            }
            else
            {
                var index = Items.IndexOf(item);
                if (index != 0)
                    Items.Move(index, 0);
            }
            item.ReplaceString = replace ?? "";
            item.IsMatch = canReplace;
        }
    }
}

/*
 * One entry of a pane's find/replace history: the text to find, its replacement, and whether it
 * can be applied to the files of the current folder (IsMatch; CanReplace shows it to the view).
 */
using System.Windows;

using Microsoft.Practices.Prism.Mvvm;

namespace MagatheriumTwo.Models
{
    internal class ReplaceItem : BindableBase
    {
        private string _FindString = "";
        private string _ReplaceString = "";
        private bool _IsMatch;

        /// <summary>
        /// 検索文字列
        /// </summary>
        public string FindString
        {
            get { return _FindString; }
            set { SetProperty(ref _FindString, value); }
        }

        /// <summary>
        /// 置換文字列
        /// </summary>
        public string ReplaceString
        {
            get { return _ReplaceString; }
            set { SetProperty(ref _ReplaceString, value); }
        }

        /// <summary>
        /// 現在のフォルダのファイルに置換できるものがある
        /// </summary>
        public bool IsMatch
        {
            get { return _IsMatch; }
            set
            {
                if (SetProperty(ref _IsMatch, value))
                    OnPropertyChanged("CanReplace");
            }
        }

        /// <summary>
        /// 置換できるときVisible、できないときCollapsed(IsMatchの表示用)
        /// </summary>
        public Visibility CanReplace
        {
            get { return IsMatch ? Visibility.Visible : Visibility.Collapsed; }
        }
    }
}

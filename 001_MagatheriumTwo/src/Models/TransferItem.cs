/*
 * Adds routing information to a video entry. CheckMatch tests the file name against each
 * GroupingItem not marked IsUnlink and records the matches. SendTo, Keyword, the grouping mode and
 * the group font colour are all derived from those matches, and a size-change Mode overrides the
 * grouping that is shown. TransferSorter orders the list so folders and files are separated by
 * their KIND values, folders sort by name, and files sort by grouping mode and then name.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace MagatheriumTwo.Models
{
    //動画用
    internal abstract class TransferItem : FileItemBase
    {
        public TransferItem()
        {
        }

        public TransferItem(ShellObject shell) : base(shell)
        {
        }

        public override System.Windows.Media.Brush GroupFontColor
        {
            get
            {
                // Mode サイズ変化 takes precedence and gives orange regardless of matches, in step with
                // GroupMode below, which also reports サイズ変化 in that case.
                if (Mode == MODE.サイズ変化)
                {
                    return MyTools.Brush(System.Windows.Media.Colors.Orange);
                }
                else
                {
                    switch (_group_mode)
                    {
                        case GROUPING_FILE_MODE.通常:
                            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightSlateGray);
                        case GROUPING_FILE_MODE.単独マッチ:
                        case GROUPING_FILE_MODE.複数マッチ:
                            return MyTools.Brush(System.Windows.Media.Colors.Blue);
                        case GROUPING_FILE_MODE.サイズ変化:
                        default:
                            return MyTools.Brush(System.Windows.Media.Colors.Green);
                    }
                }
            }
        }

        //ビュー用

        public GROUPING_FILE_MODE GroupMode
        {
            get
            {
                if (Mode == MODE.サイズ変化)
                {
                    return GROUPING_FILE_MODE.サイズ変化;
                }
                return _group_mode;
            }
            set
            {
                // Only GroupFontColor is announced on change, since the colour depends on this
                // value.
                if (_group_mode != value)
                {
                    _group_mode = value;
                    OnPropertyChanged(() => GroupFontColor);
                }
            }
        }

        public string Keyword
        {
            get
            {
                if (MatchList == null || MatchList.Count == 0)
                {
                    return "";
                }
                // Keyword joins the SearchText of each match with "/", and SendTo joins their
                // Titles the same way; both are empty when there are no matches.
                return string.Join("/", MatchList.Select(x => x.SearchText).ToArray());
            }
        }

        public List<GroupingItem> MatchList
        {
            get
            {
                return _matchList;
            }
        }

        public string SendTo
        {
            get
            {
                string ret = "";
                foreach (var item in _matchList)
                {
                    if (ret.Length > 0)
                    {
                        ret += "/" + item.Title;
                    }
                    else
                    {
                        ret = item.Title;
                    }
                }
                return ret;
            }
        }

        public void CheckMatch()
        {
            if (Kind == KIND.FOLDER)
            {
                return;
            }
            _matchList.Clear();
            //マッチの前にサイズ条件で引っかからないようにしておく
            if (this.FileSize < 1048576)
            {
                OnPropertyChanged("SendTo");
                SetMode();
                return;
            }

            foreach (var item in GroupingItemCollection.Instance.Items.Where(x => x.IsUnlink == false))
            {
                // Folder is compared with the grouping item's FullName, so a file is never matched
                // to the folder it already sits in.
                if (item.FullName != Folder)//同フォルダは移動しないよ
                {
                    // SearchText is used as a case-insensitive regular expression with spaces
                    // stripped from both sides: "My Show 01.mp4" against "my show" becomes
                    // "MyShow01.mp4" against "myshow", which matches.
                    if (Regex.IsMatch(Filename.Replace(" ", ""), item.SearchText.Replace(" ", ""), RegexOptions.IgnoreCase))
                    {
                        _matchList.Add(item);
                        // IsMatch is set here but never cleared by this method.
                        item.IsMatch = true;
                    }
                }
            }
            OnPropertyChanged("SendTo");
            SetMode();
        }

        private void SetMode()
        {
            // Assigning through GroupMode rather than the field raises the font colour change.
            switch (_matchList.Count)
            {
                case 0:
                    GroupMode = GROUPING_FILE_MODE.通常;
                    break;

                case 1:
                    GroupMode = GROUPING_FILE_MODE.単独マッチ;
                    break;

                default:
                    GroupMode = GROUPING_FILE_MODE.複数マッチ;
                    break;
            }
        }

        private GROUPING_FILE_MODE _group_mode = GROUPING_FILE_MODE.通常;
        private List<GroupingItem> _matchList = new List<GroupingItem>();
    }

    //並び順 =>ステータス順=>キュー

    internal class TransferSorter : IComparer
    {
        /// <summary>
        /// A folder and a file compare by the numeric difference of their KIND values, and two
        /// folders compare by file name. Items of any other kinds compare by the numeric value of
        /// GroupMode, then by file name.
        /// </summary>
        public int Compare(object x, object y)
        {
            var a = x as FileItemBase;
            var b = y as FileItemBase;
            if (a.Kind != b.Kind)
            {
                if (a.Kind == KIND.FOLDER || b.Kind == KIND.FOLDER)
                {
                    return (int)a.Kind - (int)b.Kind;
                }
            }
            if (a.Kind == KIND.FOLDER)
            {
                return a.Filename.CompareTo(b.Filename);
            }
            else
            {
                var transferA = a as TransferItem;
                var transferB = b as TransferItem;
                if (transferA.GroupMode != transferB.GroupMode)
                {
                    return (int)transferA.GroupMode - (int)transferB.GroupMode;
                }
            }
            return a.Filename.CompareTo(b.Filename);
        }
    }
}

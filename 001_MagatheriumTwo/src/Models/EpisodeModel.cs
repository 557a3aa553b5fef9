/*
 * Lists the episodes of one folder (FullName) in a sorted view, merges checked subtitle rows into
 * them, and writes the result back to a FolderProperty. LoadItems fills items from
 * FolderPropertyManager as Exsisting entries. SetNewData adds, updates or drops entries from a
 * SubtitleItem array, and Update writes titles back. The two commands hand selected entries to
 * owner callbacks. lc_items guards items against other threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;

namespace MagatheriumTwo.Models
{
    internal class EpisodeModel : BindableBase
    {
        /// <summary>
        /// Called by AddSubtitleCommand for each selected Exsisting item, with its number and
        /// title.
        /// </summary>
        public Action<double, string> AddSubtitleItemCallback;
        /// <summary>
        /// Called with the number of each item DeleteCommand removes.
        /// </summary>
        public Action<double> UncheckCallback;

        private DelegateCommand _add_subtitle_command;
        private DelegateCommand _delete_command;
        private bool _IsOpenContextMenu;
        private string full_name;

        private object lc_items = new object();

        public EpisodeModel()
        {
            items = new ObservableCollection<EpisodeItem>();
            // WPF takes lc_items while reading items, so code changing items off the UI thread
            // must hold the same lock.
            BindingOperations.EnableCollectionSynchronization(items, lc_items);
            ViewSource = new CollectionViewSource();
            ViewSource.Source = items;
            ViewSource.SortDescriptions.Add(new SortDescription("EpisodeNumber", ListSortDirection.Ascending));

            // Setting the field to false and the property to true makes SetProperty see a change,
            // so CanExecute of both commands is raised at construction.
            _IsOpenContextMenu = false;
            IsOpenContextMenu = true;
        }

        public DelegateCommand AddSubtitleCommand
        {
            get
            {
                return _add_subtitle_command ?? (_add_subtitle_command = new DelegateCommand(AddSubtitleCommandExecute, () =>
                {
                    // Enabled when at least one selected item is Exsisting.
                    return items.Where(x => x.IsSelected).Any(x => x.Status == EpisodeItem.STATUS.Exsisting);
                }));
            }
        }

        public DelegateCommand DeleteCommand
        {
            get
            {
                return _delete_command ?? (_delete_command = new DelegateCommand(DeleteCommandExecute, () =>
                {
                    return items.Any(x => x.IsSelected);
                }));
            }
        }

        public string FullName
        {
            get
            {
                return full_name;
            }
            set
            {
                if (full_name != value)
                {
                    full_name = value;
                }
            }
        }

        /// <summary>
        /// Selection changes do not raise CanExecuteChanged, so opening the menu (true)
        /// re-evaluates both commands.
        /// </summary>
        public bool IsOpenContextMenu
        {
            get { return _IsOpenContextMenu; }
            set
            {
                if (SetProperty(ref _IsOpenContextMenu, value))
                {
                    if (value)
                    {
                        DeleteCommand.RaiseCanExecuteChanged();
                        AddSubtitleCommand.RaiseCanExecuteChanged();
                    }
                }
            }
        }

        public CollectionViewSource ViewSource { get; set; }

        private ObservableCollection<EpisodeItem> items { get; set; }

        /// <summary>
        /// FullName must be non-null. Items are cleared at once but refilled after the await.
        /// Refresh re-sorts the view by EpisodeNumber.
        /// </summary>
        public async void LoadItems()
        {
            items.Clear();
            if (FullName.Length != 0 )
            {
                var fp = await FolderPropertyManager.Get(FullName);
                foreach (var m in fp.GetSubtitles())
                {
                    items.Add(new EpisodeItem(m.No, m.Title, true));
                }

            }
            ViewSource.View.Refresh();
        }

        /// <summary>
        /// Uses only checked rows with Number &gt;= 0, and joins duplicates with "／". Example:
        /// (3,"A"), (3,"B"), (5,"C") give {3:"A／B", 5:"C"}.
        /// </summary>
        public async void SetNewData(SubtitleItem[] source)
        {
            lock (lc_items)
            {
                // 重複除外
                Dictionary<double, string> dic = new Dictionary<double, string>();
                foreach (var m in source.Where(x => x.Checked && x.Number >= 0))
                {
                    if (dic.ContainsKey(m.Number))
                    {
                        dic[m.Number] = dic[m.Number] + "／" + m.Subtitle;
                    }
                    else
                    {
                        dic.Add(m.Number, m.Subtitle);
                    }
                }

                //「削除」&「更新」
                foreach (var item in items.ToArray())
                {
                    // An item missing from the input is removed if New; otherwise its NewTitle is
                    // cleared, which turns Edit back into Exsisting.
                    if (dic.Keys.Any(x => x == item.EpisodeNumber) == false)
                    {
                        if (item.Status == EpisodeItem.STATUS.New)
                        {
                            items.Remove(item);
                        }
                        else
                        {
                            item.NewTitle = "";
                        }
                    }
                }
                //「追加」
                foreach (var m in dic)
                {
                    // An existing number gets NewTitle, so a New item's Title is replaced; an
                    // unknown number becomes a New item.
                    var di = items.Where(x => x.EpisodeNumber == m.Key).FirstOrDefault();
                    if (di != null)
                    {
                        di.NewTitle=m.Value;
                    }
                    else
                    {
                        items.Add(new EpisodeItem(m.Key, m.Value));
                    }
                }
            }
            // Flushing waits until the lock is released.
            await FolderPropertyManager.Flush();
        }
        /// <summary>
        /// Replaces all subtitles in fp, in ascending order, using the trimmed NewTitle or the
        /// Title when it is blank. Example: Title "A" with NewTitle " B " writes "B".
        /// </summary>
        public void Update(FolderProperty fp)
        {
            lock ( lc_items)
            {
                fp.ClearSubtitle();
                foreach(var m in items.OrderBy(x => x.EpisodeNumber))
                {
                    var s = m.NewTitle.Trim();
                    if (s.Length == 0)
                    {
                        s = m.Title;
                    }
                    fp.AddSubtitle(m.EpisodeNumber, s);
                }

            }
        }
        private void AddSubtitleCommandExecute()
        {
            if (AddSubtitleItemCallback != null)
            {
                foreach (var m in items.Where(x => x.IsSelected && x.Status == EpisodeItem.STATUS.Exsisting))
                {
                    AddSubtitleItemCallback(m.EpisodeNumber, m.Title);
                }
            }
        }

        /// <summary>
        /// Iterates a copy because items shrinks in the loop; the callback runs before each
        /// removal.
        /// </summary>
        private void DeleteCommandExecute()
        {
            foreach (var m in items.Where(x => x.IsSelected).ToArray())
            {
                if (UncheckCallback != null)
                {
                    UncheckCallback(m.EpisodeNumber);
                }
                items.Remove(m);
            }
        }
    }
}

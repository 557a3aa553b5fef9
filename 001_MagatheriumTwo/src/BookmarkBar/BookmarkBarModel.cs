/*
 * Holds the bookmark buttons shown on the bar and keeps them in step with the SQLite table behind
 * BookmarkTable. Construction loads the saved rows in Order and starts a five-second
 * DispatcherTimer that writes back every button flagged IsEdit. Each button is wired to this
 * model: a click passes its full path to ShortcutExecute, a drop re-sorts Items through
 * RefreshCallback, and removal deletes the row at once and drops the button. New or renamed
 * bookmarks come from EditData, which asks the user through BookmarkDialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace MagatheriumTwo.BookmarkBar
{
    internal class BookmarkBarModel
    {
        #region Rep

        private ObservableCollection<BookmarkBarButton> _Items = new ObservableCollection<BookmarkBarButton>();
        private Stack<string> DeleteItems = new Stack<string>();
        private object lcUpdate = new object();
        private DispatcherTimer UpdateTimer;
        /// <summary>
        /// Static, so every model instance serialises its database and collection work on the same
        /// lock.
        /// </summary>
        private static object lcBookmark = new object();

        #endregion Rep

        #region Constructors

        public BookmarkBarModel()
        {
            LoadFromDatabase();

            UpdateTimer = new DispatcherTimer();
            UpdateTimer.Interval = new TimeSpan(0, 0, 5);   // 5秒毎
            UpdateTimer.Tick += new EventHandler(UpdateTimer_Tick);
            UpdateTimer.Start();
        }

        #endregion Constructors

        #region Props

        public ObservableCollection<BookmarkBarButton> Items
        {
            get
            {
                return _Items;
            }
        }

        public Action<string> ShortcutExecute { get; set; }

        #endregion Props

        #region Methods

        public static void Vacuum()
        {
        }

        public void EditData(string fullName)
        {
            // Matching is by exact full path, so an existing bookmark is renamed rather than
            // duplicated.
            var existing = Items.Where(x => (x.FullName == fullName)).ToList();
            BookmarkBarButton button = null;

            string displayName;
            if (existing.Count() > 0)
            {
                button = existing.First();
                displayName = button.DisplayName;
            }
            else
            {
                // Default label for a new bookmark; for example, "C:\Media\clips.old" gives
                // "clips".
                displayName = Path.GetFileNameWithoutExtension(fullName);
            }

            var dlg = new BookmarkDialog();
            dlg.FullName = fullName;
            dlg.DisplayName = displayName;
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                if (button != null)
                {
                    button.DisplayName = dlg.DisplayName;
                }
                else
                {
                    // New buttons are marked as edited so the next timer tick inserts their row;
                    // Order is assigned after construction and also sets IsEdit.
                    button = new BookmarkBarButton(dlg.DisplayName, fullName, 0);
                    button.Click += new RoutedEventHandler(bookmarkButton_Click);
                    button.RefreshCallback = new Action(RefreshCallback);
                    button.IsEdit = true;
                    button.Order = NextOrder();
                    button.RemoveCallback = new Action<BookmarkBarButton>(RemoveCallback);
                    this.Items.Add(button);
                }
            }
        }

        internal IEnumerable<BookmarkBarButton> GetButtons()
        {
            return Items.Select(x => x);
        }

        private void bookmarkButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as BookmarkBarButton;
            if (button != null)
            {
                if (ShortcutExecute != null)
                {
                    ShortcutExecute(button.FullName);
                }
            }
        }

        private void LoadFromDatabase()
        {
            lock (lcBookmark)
            {
                Items.Clear();
                // Get reads lazily, so the database connection stays open while the loop below
                // runs, inside the lock.
                var loaded = BookmarkTable.Get();
                var ordered = loaded.OrderBy(x => x.Order);

                foreach (var it in ordered)
                {
                    var newone = new BookmarkBarButton(it.DisplayName, it.FullName, it.Order);
                    newone.Click += new RoutedEventHandler(bookmarkButton_Click);
                    newone.RefreshCallback = new Action(RefreshCallback);
                    newone.RemoveCallback = new Action<BookmarkBarButton>(RemoveCallback);
                    this.Items.Add(newone);
                }
            }
        }

        /// <summary>
        /// Leaves a gap of one between consecutive orders: an empty bar gives 1, and orders 1 and 3
        /// give 5. A drop's target order plus or minus one can then land between neighbours.
        /// </summary>
        private int NextOrder()
        {
            if (Items.Count == 0)
            {
                return 1;
            }
            return Items.Select(x => x.Order).Max() + 2;
        }

        private void RefreshCallback()
        {
            lock (lcBookmark)
            {
                // Each button, taken in ascending Order, is moved to its index; Move raises
                // collection notifications, so the bound toolbar reorders without being rebuilt.
                // Example: orders 3, 5, 0 become 0, 3, 5.
                var ordered = Items.OrderBy(x => x.Order).ToList();
                for (int i = 0; i < ordered.Count; i++)
                {
                    Items.Move(Items.IndexOf(ordered[i]), i);
                }
            }
        }

        private void RemoveCallback(BookmarkBarButton button)
        {
            lock (lcBookmark)
            {
                // The row is deleted immediately, unlike edits, which wait for the timer.
                BookmarkTable.Remove(button.FullName);
                Items.Remove(button);
            }
        }

        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            // The tick runs on the UI thread, so reading Items here does not race the buttons' own
            // changes.
            if (Items.Any(x => x.IsEdit == true))
            {
                lock (lcBookmark)
                {
                    foreach (var x in Items.Where(x => x.IsEdit == true))
                    {
                        BookmarkTable.Update(x.FullName, x.DisplayName, x.Order);
                    }
                }
                UpdateTimer.Start();
            }
        }

        #endregion Methods
    }
}

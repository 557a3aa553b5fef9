/*
 * A WPF menu item bound to a shell folder that fills its submenu with subfolders only when the
 * pointer first enters it, so a folder tree is browsed without enumerating it up front. Each child
 * is another ShellMenuItem that shares the same click action, so a click anywhere in the tree
 * reports the chosen ShellObject to one handler. Reset or Dispose drops the children, and Dispose
 * also releases the wrapped ShellObject.
 */
using Microsoft.WindowsAPICodePack.Shell;
using NLog;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MagatheriumTwo.Models
{
    public class ShellMenuItem : MenuItem, IDisposable
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// False until the submenu has been built; Reset sets it back so the next hover enumerates
        /// the folder again.
        /// </summary>
        public bool IsExpand;
        private object _lock = new object();
        private ShellObject _shell;
        private bool disposedValue;
        private Action<ShellObject> clickAction;

        public ShellMenuItem()
        {
            IsParent = false;
            this.MinWidth = 200;
        }

        public Action<ShellObject> ClickCommand { set { clickAction = value; } }
        public string header { set { Header = value; } }

        public bool IsParent
        {
            get;
            set;
        }

        public ShellObject Shell
        {
            get
            {
                return _shell;
            }
            set
            {
                _shell = value;
                Header = _shell.Name;
                // Assigning Shell also sets Header and a 16-pixel icon looked up by the parsing
                // name.
                Icon = new Image() { Height = 16, Width = 16, Source = FolderIcons.GetIcon(value.ParsingName), Margin = new Thickness(2, 0, 2, 0) };
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public void Reset()
        {
            foreach (ShellMenuItem item in Items.OfType<ShellMenuItem>())
            {
                item.Dispose();
            }
            Items.Clear();
            IsExpand = false;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (ShellMenuItem item in Items.OfType<ShellMenuItem>())
                    {
                        item.Dispose();
                    }
                    Items.Clear();
                    if (_shell != null)
                    {
                        _shell.Dispose();
                        _shell = null;
                    }
                }
                disposedValue = true;
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            lock (_lock)
            {
                if (!IsExpand)
                {
                    foreach (ShellMenuItem item in Items.OfType<ShellMenuItem>())
                    {
                        item.Dispose();
                    }
                    Items.Clear();
                    // Only subfolders that exist as directories on disk are listed, sorted by
                    // display name; shell folders without a real directory drop out.
                    var folders = (_shell as ShellContainer).OfType<Microsoft.WindowsAPICodePack.Shell.ShellFolder>().Where(x => System.IO.Directory.Exists(x.ParsingName)).OrderBy(x => x.Name).ToArray();
                    if (IsParent)
                    {
                        // The header setter runs after Shell in this initializer, so its "Parent:"
                        // text replaces the name that Shell put in Header.
                        Items.Add(new ShellMenuItem() { Shell = _shell.Parent, header = "Parent:" + _shell.Parent.Name, ClickCommand = clickAction });
                        if (folders.Count() > 0)
                        {
                            Items.Add(new Separator());
                        }
                    }
                    foreach (var folder in folders)
                    {
                        Items.Add(new ShellMenuItem() { Shell = folder, ClickCommand = clickAction });
                    }
                    IsExpand = true;
                }
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // The item is disabled, and the action is queued through the dispatcher rather than
            // called directly, so it runs after this mouse event has returned.
            IsEnabled = false;
            Dispatcher.BeginInvoke(clickAction, _shell);
        }
    }
}

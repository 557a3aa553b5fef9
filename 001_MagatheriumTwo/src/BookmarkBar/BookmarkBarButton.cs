/*
 * A toolbar button standing for one bookmark: it shows a display name, keeps the full path as its
 * tooltip and carries a sort order. Changing any of the three through its properties raises
 * IsEdit, which the owner reads to know what to save. Pressing and then moving past the system
 * drag distance starts a drag that carries the button itself. Dropping it on another button moves
 * its Order next to the target and calls RefreshCallback so the owner re-sorts. A context menu
 * offers renaming through BookmarkDialog and removal through RemoveCallback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace MagatheriumTwo.BookmarkBar
{
    internal class BookmarkBarButton : Button
    {
        private string _displayName = "";
        private string _fullName = "";
        private int _order = 0;
        /// <summary>
        /// Set by the property setters and never cleared here; the constructor leaves it false, so
        /// freshly built buttons are not treated as changed.
        /// </summary>
        public bool IsEdit = false;
        /// <summary>
        /// Both callbacks are supplied by the owner; drops do nothing while RefreshCallback is
        /// null.
        /// </summary>
        public Action RefreshCallback = null;
        public Action<BookmarkBarButton> RemoveCallback = null;
        /// <summary>
        /// Pointer position, in window coordinates, of the last left press on this button; null
        /// when no press is in progress, which turns off the drag logic.
        /// </summary>
        private Point? startPoint = null;

        public BookmarkBarButton(string displayName, string fullName, int order = 0)
        {
            this.Content = _displayName = displayName;
            this.ToolTip = _fullName = fullName;
            _order = order;
            this.AllowDrop = true;
            CreateContextMenu();
        }

        #region Properties

        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                if (_displayName != value)
                {
                    IsEdit = true;
                    this.Content = _displayName = value;
                }
            }
        }

        public string FullName
        {
            get
            {
                return _fullName;
            }
            set
            {
                if (_fullName != value)
                {
                    IsEdit = true;
                    _fullName = value;
                }
            }
        }

        public int Order
        {
            get
            {
                return _order;
            }
            set
            {
                if (_order != value)
                {
                    IsEdit = true;
                    _order = value;
                }
            }
        }

        #endregion Properties

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);

            // startPoint is still set on the button whose drag is running, because DoDragDrop
            // blocks until the drop ends, so this check mainly covers hovering back over the
            // source.
            if (startPoint != null)
            {
                if (!e.Data.GetDataPresent(typeof(BookmarkBarButton)) || this == e.Source)
                {
                    e.Effects = DragDropEffects.None;
                }
            }
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);

            if (e.Data.GetDataPresent(typeof(BookmarkBarButton)))
            {
                var source = e.Data.GetData(typeof(BookmarkBarButton)) as BookmarkBarButton;
                if (source != null)
                {
                    if (RefreshCallback != null)
                    {
                        // Example: source order 1 dropped on target 5 becomes 6 and sorts just
                        // after it; source 5 dropped on target 1 becomes 0 and sorts just before
                        // it. The setter also marks the source as edited, so the new order gets
                        // saved.
                        if (source.Order < this.Order)
                        {
                            source.Order = this.Order + 1;
                        }
                        else
                        {
                            source.Order = this.Order - 1;
                        }

                        RefreshCallback();
                    }
                }

                // Reports no effect back to the DoDragDrop call that started the drag.
                e.Effects = DragDropEffects.None;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            startPoint = null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (startPoint != null)
            {
                // startPointは記録されていて、今記録した位置と前回記録した位置が、ある一定以上開いていたらドラッグと判定する
                var mousePos = e.GetPosition(null);          //今回記録した位置
                var diff = startPoint.Value - mousePos;       //差を取る

                // A drag needs the left button still held and a move beyond the system minimum on
                // either axis; smaller jitters stay ordinary clicks.
                if (e.LeftButton == MouseButtonState.Pressed &&
                    (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
                {
                    var dataObject = new DataObject(this);
                    // DoDragDrop blocks until the drop finishes, so startPoint is cleared only
                    // afterwards.
                    DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Move);
                    startPoint = null;
                }
            }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);

            // Recorded in the tunnelling phase, before the Button's own press handling runs.
            startPoint = e.GetPosition(null);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            startPoint = null;
        }

        private void CreateContextMenu()
        {
            // A no-op default, so a removal click does nothing until an owner supplies the real
            // callback.
            RemoveCallback = (x) => { };

            this.ContextMenu = new System.Windows.Controls.ContextMenu();

            // 名前の変更
            {
                var m = new MenuItem();
                m.Header = "名前の変更";
                m.MinWidth = 250;
                // Only the display name is taken back from the dialog; the full path shown in it
                // is not applied.
                m.Click += (s, e) =>
                {
                    var dlg = new BookmarkDialog();
                    dlg.FullName = FullName;
                    dlg.DisplayName = DisplayName;
                    bool? result = dlg.ShowDialog();
                    if (result == true)
                    {
                        DisplayName = dlg.DisplayName;
                    }
                };
                m.Icon = new Image
                {
                    Source = new BitmapImage(
                        new Uri(@"/Images/Small/textfield.png", UriKind.RelativeOrAbsolute)),
                    Height = 16,
                    Width = 16
                };
                this.ContextMenu.Items.Add(m);
            }

            // 削除
            {
                var m = new MenuItem();
                m.Header = "削除";
                m.Click += (s, e) =>
                {
                    if (RemoveCallback != null)
                    {
                        RemoveCallback(this);
                    }
                };
                m.Icon = new Image
                {
                    Source = new BitmapImage(
                        new Uri(@"/Images/Small/DeleteRed.png", UriKind.RelativeOrAbsolute)),
                    Height = 16,
                    Width = 16
                };
                this.ContextMenu.Items.Add(m);
            }
        }
    }
}

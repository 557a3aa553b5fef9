/*
 * Describes the connected monitors and decides which one acts as primary and which as secondary
 * for placing the video window. The constructor wraps each Windows Forms screen in a private
 * ScreenItem and then assigns roles. A lone monitor takes both roles. Otherwise the monitor
 * holding the main window's centre becomes primary, and a secondary is chosen from the rest,
 * preferring the display named in CommonSetting. Bounds and WorkingArea report the monitor marked
 * primary, while GetLocation returns the top-left corner of whichever role
 * CommonSetting.Flagビデオウインドウをセカンダリに表示 selects.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace MagatheriumTwo.Models
{
    internal class Screen
    {
        /// <summary>
        /// Per-monitor snapshot in WPF types; Bounds covers the whole monitor, while WorkingArea is
        /// the Windows Forms working area, which leaves out taskbars.
        /// </summary>
        private class ScreenItem
        {
            public ScreenItem()
            {
                Bounds = new Rect();
                IsPrimary = false;
                IsSecondry = false;
            }

            public bool Contains(Point point)
            {
                return Bounds.Contains(point);
            }

            public ScreenItem(System.Windows.Forms.Screen screen)
            {
                var workLocation = new Point(screen.WorkingArea.X, screen.WorkingArea.Y);
                var workSize = new Point(screen.WorkingArea.Width, screen.WorkingArea.Height);
                WorkingArea = new Rect(workLocation.X, workLocation.Y, workSize.X, workSize.Y);

                Location = new Point(screen.Bounds.X, screen.Bounds.Y);
                ScreenSize = new Point(screen.Bounds.Width, screen.Bounds.Height);
                Bounds = new Rect(Location, new Size(ScreenSize.X, ScreenSize.Y));

                DeviceName = screen.DeviceName;
            }

            public Rect Bounds { get; set; }
            public string DeviceName { get; set; }
            public bool IsPrimary { get; set; }
            public bool IsSecondry { get; set; }
            public Point Location { get; set; }
            public Point ScreenSize { get; set; }
            public Rect WorkingArea { get; private set; }
        }

        /// <summary>
        /// Filled on the first construction and reused by every later instance, so monitors added
        /// or removed afterwards are not picked up.
        /// </summary>
        private static System.Windows.Forms.Screen[] AllScreen;
        private List<ScreenItem> Items = new List<ScreenItem>();

        public Screen()
        {
            if (AllScreen == null)
            {
                AllScreen = System.Windows.Forms.Screen.AllScreens.ToArray();
            }
            foreach (var screen in AllScreen)
            {
                Items.Add(new ScreenItem(screen));
            }
            if (Items.Count == 1)
            {
                Items[0].IsPrimary = true;
                Items[0].IsSecondry = true;
                return;
            }

            //メンドイし自分のセカンダリへ
            var center = new Point(0, 0);
            // The main window has to be read on its UI thread; Invoke blocks until the centre
            // point, converted from window to screen coordinates, has been written to center.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                center = System.Windows.Application.Current.MainWindow.PointToScreen(new Point(System.Windows.Application.Current.MainWindow.Width / 2, System.Windows.Application.Current.MainWindow.Height / 2));
            });

            Items.Where(x => x.Contains(center)).ForEach(x => x.IsPrimary = true);
            var others = Items.Where(x => !x.IsPrimary);
            // With three monitors and the window centred on one, two remain; the one whose
            // DeviceName equals CommonSetting.ビデオを表示するディスプレイ becomes secondary if exactly one item
            // matches, otherwise the first non-primary in AllScreens order does.
            if (others.Count() > 1)
            {
                var chosen = Items.Where(x => x.DeviceName == CommonSetting.ビデオを表示するディスプレイ);
                if (chosen.Count() == 1)
                {
                    chosen.First().IsSecondry = true;
                    return;
                }
            }
            others.First().IsSecondry = true;
        }

        public Rect Bounds
        {
            get
            {
                return Items.Where(x => x.IsPrimary).First().Bounds;
            }
        }

        public Rect WorkingArea
        {
            get
            {
                return Items.Where(x => x.IsPrimary).First().WorkingArea;
            }
        }

        public Point GetLocation()
        {
            ScreenItem item = null;
            if (CommonSetting.Flagビデオウインドウをセカンダリに表示)
            {
                item = Items.Where(x => x.IsSecondry).FirstOrDefault();
            }
            else
            {
                item = Items.Where(x => x.IsPrimary).FirstOrDefault();
            }

            if (item != null)
            {
                return item.Location;
            }
            return new Point(0, 0);
        }
    }
}

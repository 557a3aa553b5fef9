/*
 * Stand-in for MahApps.Metro 1.x's ThemeManager (a UI toolkit, not served by any registry): a
 * fixed set of named accent colours and the two base themes, put into the application's resources
 * as "AccentColor", "AccentColorBrush", "WhiteColorBrush" (background) and "BlackColorBrush"
 * (foreground), with the lists, text boxes and tab pages styled to take those two brushes, check
 * boxes, expanders and tab items (so the text on their pages) to take the foreground (the lists'
 * column headers and the tab headers keep black text).
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MahApps.Metro
{
    public class Accent
    {
        internal Accent(string name, Color color)
        {
            Name = name;
            Resources = new ResourceDictionary
            {
                ["AccentColor"] = color,
                ["AccentColorBrush"] = Frozen(new SolidColorBrush(color)),
            };
        }

        public string Name { get; }

        public ResourceDictionary Resources { get; }

        internal static SolidColorBrush Frozen(SolidColorBrush brush)
        {
            brush.Freeze();
            return brush;
        }
    }

    public class AppTheme
    {
        internal AppTheme(string name, Color background, Color foreground)
        {
            Name = name;
            Resources = new ResourceDictionary
            {
                ["WhiteColorBrush"] = Accent.Frozen(new SolidColorBrush(background)),
                ["BlackColorBrush"] = Accent.Frozen(new SolidColorBrush(foreground)),
            };
            Style Themed(System.Type type, object foreground)
            {
                var style = new Style(type);
                style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
                Resources[type] = style;
                return style;
            }
            foreach (var type in new[] { typeof(ListBox), typeof(ListView), typeof(TreeView), typeof(DataGrid), typeof(TextBox), typeof(TabControl) })
            {
                var style = Themed(type, new DynamicResourceExtension("BlackColorBrush"));
                style.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("WhiteColorBrush")));
                if (type == typeof(DataGrid))
                    style.Setters.Add(new Setter(DataGrid.RowBackgroundProperty, new DynamicResourceExtension("WhiteColorBrush")));
            }
            foreach (var type in new[] { typeof(CheckBox), typeof(Expander) })
                Themed(type, new DynamicResourceExtension("BlackColorBrush"));
            // A tab item's page inherits its foreground; its header keeps the system's light look, so its text stays black
            var header = new FrameworkElementFactory(typeof(TextBlock));
            header.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
            header.SetValue(TextBlock.ForegroundProperty, Brushes.Black);
            Themed(typeof(TabItem), new DynamicResourceExtension("BlackColorBrush"))
                .Setters.Add(new Setter(HeaderedContentControl.HeaderTemplateProperty, new DataTemplate { VisualTree = header }));
            // Column headers keep the system's light look, so their text stays black
            foreach (var type in new[] { typeof(DataGridColumnHeader), typeof(GridViewColumnHeader) })
                Themed(type, Brushes.Black);
        }

        public string Name { get; }

        public ResourceDictionary Resources { get; }
    }

    public static class ThemeManager
    {
        private static readonly List<Accent> _accents = new List<Accent>
        {
            new Accent("Red", Color.FromRgb(0xE5, 0x14, 0x00)),
            new Accent("Green", Color.FromRgb(0x60, 0xA9, 0x17)),
            new Accent("Blue", Color.FromRgb(0x11, 0x9E, 0xDA)),
            new Accent("Purple", Color.FromRgb(0x64, 0x59, 0xDF)),
            new Accent("Orange", Color.FromRgb(0xFA, 0x68, 0x00)),
            new Accent("Lime", Color.FromRgb(0xA4, 0xC4, 0x00)),
            new Accent("Emerald", Color.FromRgb(0x00, 0x8A, 0x00)),
            new Accent("Teal", Color.FromRgb(0x00, 0xAB, 0xA9)),
            new Accent("Cyan", Color.FromRgb(0x1B, 0xA1, 0xE2)),
            new Accent("Cobalt", Color.FromRgb(0x00, 0x50, 0xEF)),
            new Accent("Indigo", Color.FromRgb(0x6A, 0x00, 0xFF)),
            new Accent("Violet", Color.FromRgb(0xAA, 0x00, 0xFF)),
            new Accent("Pink", Color.FromRgb(0xF4, 0x72, 0xD0)),
            new Accent("Magenta", Color.FromRgb(0xD8, 0x00, 0x73)),
            new Accent("Crimson", Color.FromRgb(0xA2, 0x00, 0x25)),
            new Accent("Amber", Color.FromRgb(0xF0, 0xA3, 0x0A)),
            new Accent("Yellow", Color.FromRgb(0xE3, 0xC8, 0x00)),
            new Accent("Brown", Color.FromRgb(0x82, 0x5A, 0x2C)),
            new Accent("Olive", Color.FromRgb(0x6D, 0x87, 0x64)),
            new Accent("Steel", Color.FromRgb(0x64, 0x76, 0x87)),
            new Accent("Mauve", Color.FromRgb(0x76, 0x60, 0x8A)),
            new Accent("Taupe", Color.FromRgb(0x87, 0x79, 0x4E)),
            new Accent("Sienna", Color.FromRgb(0xA0, 0x52, 0x2D)),
        };

        private static readonly List<AppTheme> _themes = new List<AppTheme>
        {
            new AppTheme("BaseLight", Colors.White, Colors.Black),
            new AppTheme("BaseDark", Color.FromRgb(0x25, 0x25, 0x25), Colors.White),
        };

        public static IEnumerable<Accent> Accents => _accents;

        /// <summary>"BaseLight" or "BaseDark"; null for another name.</summary>
        public static AppTheme GetAppTheme(string name) => _themes.FirstOrDefault(x => x.Name == name);

        /// <summary>Null for a name not in <see cref="Accents"/>.</summary>
        public static Accent GetAccent(string name) => _accents.FirstOrDefault(x => x.Name == name);

        /// <summary>Puts the accent's and the theme's resources into the application's resources; a null one is left as it was.</summary>
        public static void ChangeAppStyle(Application app, Accent newAccent, AppTheme newTheme)
        {
            foreach (var resources in new[] { newAccent?.Resources, newTheme?.Resources }.Where(x => x != null))
            {
                foreach (var key in resources.Keys.Cast<object>().ToList())
                    app.Resources[key] = resources[key];
            }
        }
    }
}

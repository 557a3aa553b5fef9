/*
 * Stand-in for MahApps.Metro 1.x's MetroWindow (a UI toolkit, not served by any registry): a plain
 * WPF window usable as a XAML root, with only the members this program calls; like MahApps' window
 * it takes the theme's "WhiteColorBrush" background and "BlackColorBrush" foreground.
 */
using System.Windows;
using System.Windows.Markup;
using MahApps.Metro.Controls.Dialogs;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public MetroWindow()
        {
            SetResourceReference(BackgroundProperty, "WhiteColorBrush");
            SetResourceReference(ForegroundProperty, "BlackColorBrush");
        }

        /// <summary>The settings the window's dialogs take when none are given.</summary>
        public MetroDialogSettings MetroDialogOptions { get; set; } = new MetroDialogSettings();
    }
}

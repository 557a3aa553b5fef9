// Stand-in for BreadcrumbLib (not served by any registry): a plain breadcrumb bar, a horizontal strip
// of items, with only the members this program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BreadcrumbLib
{
    /// <summary>
    /// Shows its items side by side, each in a <see cref="BreadcrumbItem"/> (ItemTemplate or
    /// DisplayMemberPath tell how an item looks). BreadcrumbItem elements put in directly stay in front.
    /// </summary>
    public class Breadcrumb : ItemsControl
    {
        public Breadcrumb()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanel = new ItemsPanelTemplate(panel);
            BorderBrush = Brushes.Gray;
        }

        /// <summary>
        /// Cuts the trail after <paramref name="parent"/> (the whole trail of items when the parent is null
        /// or not on it) and puts <paramref name="item"/> at its end.
        /// </summary>
        public void AddTrail(object parent, object item)
        {
            int index = parent == null ? -1 : Items.IndexOf(parent);
            for (int i = Items.Count - 1; i > index; i--)
            {
                if (!(Items[i] is BreadcrumbItem))
                    Items.RemoveAt(i);
            }
            Items.Add(item);
        }

        protected override bool IsItemItsOwnContainerOverride(object item) => item is BreadcrumbItem;

        protected override DependencyObject GetContainerForItemOverride() => new BreadcrumbItem();
    }

    /// <summary>One step of the trail: its content followed by a "›".</summary>
    public class BreadcrumbItem : ContentControl
    {
        public BreadcrumbItem()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(content);
            var separator = new FrameworkElementFactory(typeof(TextBlock));
            separator.SetValue(TextBlock.TextProperty, "\u203A");
            separator.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
            separator.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(separator);
            Template = new ControlTemplate(typeof(BreadcrumbItem)) { VisualTree = panel };
        }
    }
}

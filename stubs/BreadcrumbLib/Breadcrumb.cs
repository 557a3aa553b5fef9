/*
 * Stand-in for BreadcrumbLib (not served by any registry): a plain breadcrumb bar, a horizontal
 * strip of items, with only the members this program calls. Clicking a crumb selects it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace BreadcrumbLib
{
    /// <summary>
    /// Shows its items side by side, each in a <see cref="BreadcrumbItem"/> (ItemTemplate or
    /// DisplayMemberPath tell how an item looks). BreadcrumbItem elements put in directly stay in front.
    /// Each item's container is selected together with the item's own "IsSelected" property, and one at a time.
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

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element != item)
                BindingOperations.SetBinding(element, BreadcrumbItem.IsSelectedProperty, new Binding("IsSelected") { Source = item, Mode = BindingMode.TwoWay });
        }

        /// <summary>Unselects the other crumbs, then selects <paramref name="item"/> (again, if it was already).</summary>
        internal void Select(BreadcrumbItem item)
        {
            foreach (var container in Items.Cast<object>().Select(x => ItemContainerGenerator.ContainerFromItem(x)).OfType<BreadcrumbItem>())
                container.IsSelected = false;
            item.IsSelected = true;
        }
    }

    /// <summary>One step of the trail: its content followed by a "›". A click selects it.</summary>
    public class BreadcrumbItem : ContentControl
    {
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(BreadcrumbItem), new PropertyMetadata(false));

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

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

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            (ItemsControl.ItemsControlFromItemContainer(this) as Breadcrumb)?.Select(this);
        }
    }
}

/*
 * Chooses the item template for the thumbnail list: files get the FileTemplate resource and
 * folders get FolderTemplate, looked up from the container upward.
 */
using System.Windows;
using System.Windows.Controls;

namespace MagatheriumTwo.Models
{
    internal class ThumbnailTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement frameworkElement = container as FrameworkElement;
            FileItemBase fileItem = item as FileItemBase;

            if (frameworkElement != null && fileItem != null)
            {
                if (fileItem is FileItem)
                {
                    return frameworkElement.FindResource("FileTemplate") as DataTemplate;
                }
                else if (fileItem is FolderItem)
                {
                    return frameworkElement.FindResource("FolderTemplate") as DataTemplate;
                }
            }
            // Returning null for any other item or container lets WPF fall back to its default
            // template.
            return null;
        }
    }
}

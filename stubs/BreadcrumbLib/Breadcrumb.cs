// Stand-in for BreadcrumbLib (not served by any registry): a plain breadcrumb bar, with only the
// members this program calls.
using System.Windows.Controls;

namespace BreadcrumbLib
{
    public class Breadcrumb : ItemsControl
    {
    }

    public class BreadcrumbItem : ItemsControl
    {
    }
}

/*
 * Code-behind of the media bar: everything is done through bindings.
 */
using System.Windows.Controls;

namespace MagatheriumTwo.Views
{
    /// <summary>
    /// MediaView.xaml の相互作用ロジック
    /// </summary>
    public partial class MediaView : UserControl
    {
        public MediaView()
        {
            InitializeComponent();
        }
    }
}

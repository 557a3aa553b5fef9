// メディアバーのコードビハインド: 操作はすべてバインディングで行う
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

// ファイル情報パネルのコードビハインド: 操作はすべてバインディングで行う
using System.Windows.Controls;

namespace MagatheriumTwo.Views
{
    /// <summary>
    /// InformationView.xaml の相互作用ロジック
    /// </summary>
    public partial class InformationView : UserControl
    {
        public InformationView()
        {
            InitializeComponent();
        }
    }
}

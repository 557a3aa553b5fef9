// 設定パネルのコードビハインド: 操作はすべてバインディングで行う
using System.Windows.Controls;

namespace MagatheriumTwo.Views
{
    /// <summary>
    /// SettingView.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingView : UserControl
    {
        public SettingView()
        {
            InitializeComponent();
        }
    }
}

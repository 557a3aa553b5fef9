/*
 * Code-behind of the settings panel: everything is done through bindings.
 */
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

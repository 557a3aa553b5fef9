/*
 * Code-behind of the file information panel: everything is done through bindings.
 */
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

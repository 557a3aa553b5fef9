// FLV変換ウインドウのコードビハインド: フォルダ内の .flv/.mkv/.avi ごとに FlvItem を作る(FlvItem は
// 作られると自分で ffmpeg による調査と変換を始める)。すべて終わるまでウインドウは閉じない
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using MagatheriumTwo.Models;

namespace MagatheriumTwo.Views
{
    /// <summary>
    /// FlvConverter.xaml の相互作用ロジック
    /// </summary>
    public partial class FlvConverter : MahApps.Metro.Controls.MetroWindow
    {
        private ObservableCollection<FlvItem> _items = new ObservableCollection<FlvItem>();

        public FlvConverter(string folder)
        {
            InitializeComponent();

            this.Owner = Application.Current.MainWindow;
            this.DataContext = _items;

            var extensions = new[] { ".flv", ".mkv", ".avi" };
            foreach (var file in Directory.GetFiles(folder).Where(x => extensions.Contains(Path.GetExtension(x).ToLower())))
            {
                _items.Add(new FlvItem(file));
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_items.Any(x => !x.IsEnded))
            {
                e.Cancel = true;
            }
        }
    }
}

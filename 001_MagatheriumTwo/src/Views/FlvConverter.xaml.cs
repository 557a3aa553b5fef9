/*
 * Code-behind of the FLV conversion window: makes an FlvItem for each .flv/.mkv/.avi in the folder
 * (an FlvItem starts its own ffmpeg probe and conversion once made). The window does not close
 * until all have finished.
 */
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

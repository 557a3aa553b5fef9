/*
 * Code-behind of the Wikipedia view: moves the browser when UriString changes; when a page has
 * loaded, writes its address back to UriString and hands the document to LoadCompletedCommand.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MagatheriumTwo.ViewModels;

namespace MagatheriumTwo.Views
{
    /// <summary>
    /// WikipediaView.xaml の相互作用ロジック
    /// </summary>
    public partial class WikipediaView : UserControl
    {
        private WikipediaViewModel _model;

        /// <summary>
        /// ブラウザが最後に移動した(または移動を始めた)アドレス。書き戻しで再移動しないために覚える
        /// </summary>
        private string _browserUri;

        public WikipediaView()
        {
            InitializeComponent();

            this.DataContextChanged += WikipediaView_DataContextChanged;
        }

        private void WikipediaView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The handler is taken off the previous model before _model is replaced, so an old
            // model's UriString changes no longer move the browser.
            if (_model != null)
            {
                _model.PropertyChanged -= Model_PropertyChanged;
            }

            _model = e.NewValue as WikipediaViewModel;

            if (_model != null)
            {
                _model.PropertyChanged += Model_PropertyChanged;
                // PropertyChanged only reports later changes, so a newly set model's current
                // address is loaded here at once.
                NavigateTo(_model.UriString);
            }
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "UriString")
            {
                NavigateTo(_model.UriString);
            }
        }

        private void NavigateTo(string uri)
        {
            // Blank addresses are ignored, and one equal to _browserUri is skipped; _browserUri is
            // set before Navigate so a change notice that arrives while the page loads does not
            // start the same navigation twice.
            if (string.IsNullOrWhiteSpace(uri) || uri == _browserUri) return;

            _browserUri = uri;
            MyBrowser.Navigate(uri);
        }

        private void MyBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // A load that completes while no model is set, or without an address, changes nothing.
            if (_model == null || e.Uri == null) return;

            // 先に覚えてから書き戻すので、PropertyChanged から再び移動しない
            _browserUri = e.Uri.ToString();
            _model.UriString = _browserUri;

            // LoadCompletedCommand runs only while the model has a CurrentFolderProperty; the cast
            // gives null when the browser's document is not an IHTMLDocument2.
            if (_model.CurrentFolderProperty != null)
            {
                _model.LoadCompletedCommand.Execute(MyBrowser.Document as mshtml.IHTMLDocument2);
            }
        }
    }
}

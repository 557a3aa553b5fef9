/*
 * A modal dialog that shows a bookmark's full path and lets the user edit its display name, both
 * read and written straight through the two text boxes. OK and Cancel set DialogResult, which
 * ShowDialog returns to the caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace MagatheriumTwo.BookmarkBar
{
    /// <summary>
    /// BookmarkDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class BookmarkDialog : MahApps.Metro.Controls.MetroWindow
    {
        public BookmarkDialog()
        {
            InitializeComponent();

            // Making the main window its owner keeps the dialog above that window.
            Owner = Application.Current.MainWindow;
        }

        #region Properties

        public string DisplayName
        {
            get
            {
                return DisplayText.Text;
            }
            set
            {
                if (DisplayText.Text != value)
                {
                    DisplayText.Text = value;
                }
            }
        }

        public string FullName
        {
            get
            {
                return FullNameText.Text;
            }
            set
            {
                FullNameText.Text = value;
            }
        }

        #endregion Properties

        #region Events

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Callers treat only true as acceptance, so Cancel leaves the bookmark unchanged.
            DialogResult = false;
            Close();
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        #endregion Events
    }
}

/*
 * Shows a breadcrumb of shell folders and passes folder changes both ways between its own
 * dependency properties and a private FolderBreadcrumbViewModel. Setting FolderNode reaches GoTo,
 * which asks the view model to find that node after a short delay. When the view model reports a
 * new CurrentFolder, the control copies CurrentFolder and FolderStyle into its own dependency
 * properties so outside bindings see them. The view model's ItemSelect callback adds each node
 * visited on the way down to the breadcrumb trail. The three button handlers forward to commands
 * bound from outside and do nothing while a command is unset.
 */
using MagatheriumTwo.Constant;
using MagatheriumTwo.Models;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MagatheriumTwo.Control
{
    /// <summary>
    /// FolderBreadcrumbControl.xaml の相互作用ロジック
    /// </summary>
    public partial class FolderBreadcrumbControl : UserControl
    {
        /// <summary>
        /// Starts true, so setting BorderVisibility to true at first changes nothing; only a real
        /// change of value touches the breadcrumb's border thickness.
        /// </summary>
        private bool _border_visibility = true;
        private FolderBreadcrumbViewModel _vm;
        public FolderBreadcrumbControl()
        {
            InitializeComponent();
            // In the designer the constructor stops here, so _vm stays null and no callbacks are
            // wired.
            if (MyTools.IsInDesignMode(this))
            {
                return;
            }
            // The view model becomes the data context of the inner grid only, not of the control,
            // so bindings set on the control from outside keep their own context.
            MyGrid.DataContext = _vm = new FolderBreadcrumbViewModel();
            // FolderBreadcrumbItem.Find calls this for each node it passes through while
            // descending, so every ancestor of the target joins the trail under its parent.
            _vm.ItemSelect = (x) =>
            {
                breadcrumb.AddTrail(x.Parent, x);
            };
            _vm.PropertyChanged += _vm_PropertyChanged;
        }

        /// <summary>
        /// Only the CurrentFolder notification is handled; the view model sets FolderStyle just
        /// before CurrentFolder, so both values already match the newly selected node when they are
        /// copied.
        /// </summary>
        void _vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentFolder")
            {
                this.FolderStyle = _vm.FolderStyle;
                this.CurrentFolder = _vm.CurrentFolder;
            }
        }
        /// <summary>
        /// A plain CLR property, so it can be set in XAML but cannot be a binding target; true
        /// gives the breadcrumb a 1-pixel border and false gives none.
        /// </summary>
        public bool BorderVisibility
        {
            get
            {
                return _border_visibility;
            }
            set
            {
                if (_border_visibility != value)
                {
                    _border_visibility = value;
                    if (value)
                    {
                        breadcrumb.BorderThickness = new Thickness(1);
                    }
                    else
                    {
                        breadcrumb.BorderThickness = new Thickness(0);
                    }
                }
            }
        }
        public ICommand CopyUriCommand
        {
            get { return (ICommand)GetValue(CopyUriCommandProperty); }
            set { SetValue(CopyUriCommandProperty, value); }
        }

        // Using a DependencyProperty as the backing store for CopyUriCommand.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CopyUriCommandProperty =
            DependencyProperty.Register("CopyUriCommand", typeof(ICommand), typeof(FolderBreadcrumbControl), new PropertyMetadata(null));
        /// <summary>
        /// Written from the view model whenever the user picks a folder; the default is an empty
        /// string.
        /// </summary>
        public string CurrentFolder
        {
            get { return (string)GetValue(CurrentFolderProperty); }
            set { SetValue(CurrentFolderProperty, value); }
        }
        public static readonly DependencyProperty CurrentFolderProperty =
            DependencyProperty.Register("CurrentFolder", typeof(string), typeof(FolderBreadcrumbControl), new PropertyMetadata(""));


        public ICommand ExplorerCommand
        {
            get { return (ICommand)GetValue(ExplorerCommandProperty); }
            set { SetValue(ExplorerCommandProperty, value); }
        }
        // Using a DependencyProperty as the backing store for ExplorerCommand.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ExplorerCommandProperty =
            DependencyProperty.Register("ExplorerCommand", typeof(ICommand), typeof(FolderBreadcrumbControl), new PropertyMetadata(null));

        /// <summary>
        /// Setting this from outside is how a caller moves the breadcrumb to a folder; the change
        /// callback drives the view model search.
        /// </summary>
        public FolderNode FolderNode
        {
            get { return (FolderNode)GetValue(FolderNodeProperty); }
            set { SetValue(FolderNodeProperty, value); }
        }

        public static readonly DependencyProperty FolderNodeProperty =
            DependencyProperty.Register("FolderNode", typeof(FolderNode), typeof(FolderBreadcrumbControl), new PropertyMetadata(null, FolderNodeChanged));

        /// <summary>
        /// Static property-changed callback required by DependencyProperty.Register; it forwards to
        /// the instance method.
        /// </summary>
        private static void FolderNodeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            FolderBreadcrumbControl ctl = ((FolderBreadcrumbControl)sender);
            ctl.FolderNodeChanged(e);
        }
        private void FolderNodeChanged(DependencyPropertyChangedEventArgs e)
        {
            this.GoTo((FolderNode)e.NewValue);
        }
        /// <summary>
        /// Default Video, matching the view model's initial FolderStyle.
        /// </summary>
        public FOLDER_STYLE FolderStyle
        {
            get { return (FOLDER_STYLE)GetValue(FolderStyleProperty); }
            set { SetValue(FolderStyleProperty, value); }
        }
        public static readonly DependencyProperty FolderStyleProperty =
            DependencyProperty.Register("FolderStyle", typeof(FOLDER_STYLE), typeof(FolderBreadcrumbControl), new PropertyMetadata(FOLDER_STYLE.Video));


        public ICommand PasteUriCommand
        {
            get { return (ICommand)GetValue(PasteUriCommandProperty); }
            set { SetValue(PasteUriCommandProperty, value); }
        }

        // Using a DependencyProperty as the backing store for PasteUriCommand.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty PasteUriCommandProperty =
            DependencyProperty.Register("PasteUriCommand", typeof(ICommand), typeof(FolderBreadcrumbControl), new PropertyMetadata(null));
        /// <summary>
        /// Runs the bound command with a null parameter; with no command bound the click is
        /// ignored.
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)

        {
            if (this.CopyUriCommand != null)
            {
                this.CopyUriCommand.Execute(null);
            }
        }

        private void ExplorerButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.ExplorerCommand != null)
            {
                this.ExplorerCommand.Execute(null);
            }
        }
        /// <summary>
        /// The await resumes on the UI thread, so the view model search runs about 100 ms after
        /// FolderNode changes, still on the dispatcher.
        /// </summary>
        private async void GoTo(FolderNode node)
        {

            await Task.Delay(100);
            _vm.GoTo(node);



        }
        /// <summary>
        /// The command runs only when the clipboard text names an existing directory, and that path
        /// is passed as the command parameter, unlike the copy and explorer buttons.
        /// </summary>
        private void Paste_Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.PasteUriCommand != null)
            {

                string path = Clipboard.GetText();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    if (System.IO.Directory.Exists(path))
                    {
                        this.PasteUriCommand.Execute(path);
                    }
                }
            }
        }
    }
}

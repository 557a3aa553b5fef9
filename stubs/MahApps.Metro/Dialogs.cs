/*
 * Stand-in for MahApps.Metro 1.x's dialogs (a UI toolkit, not served by any registry): the message
 * dialog is a System.Windows.MessageBox, the progress dialog a small plain WPF window.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative,
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative,
    }

    public enum MetroDialogColorScheme
    {
        Theme,
        Accented,
    }

    /// <summary>Kept for the callers; a MessageBox shows its own button texts.</summary>
    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";

        public string NegativeButtonText { get; set; } = "Cancel";

        public MetroDialogColorScheme ColorScheme { get; set; }
    }

    public static class DialogManager
    {
        /// <summary>
        /// Shows the message in a MessageBox owned by the window (OK or Yes/No as the style asks) on the
        /// window's dispatcher; Yes/OK gives Affirmative, the rest Negative.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            MessageDialogResult Show()
            {
                var buttons = style == MessageDialogStyle.Affirmative ? MessageBoxButton.OK : MessageBoxButton.YesNo;
                var answer = window != null
                    ? MessageBox.Show(window, message, title, buttons)
                    : MessageBox.Show(message, title, buttons);
                switch (answer)
                {
                    case MessageBoxResult.OK:
                    case MessageBoxResult.Yes:
                        return MessageDialogResult.Affirmative;
                    default:
                        return MessageDialogResult.Negative;
                }
            }

            var dispatcher = window?.Dispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher == null) return Task.FromResult(Show());
            return dispatcher.InvokeAsync(Show).Task;
        }

        /// <summary>Opens a small window with the message, a progress bar and (when cancelable) a Cancel button.</summary>
        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            return window.Dispatcher.InvokeAsync(() =>
            {
                var controller = new ProgressDialogController(window, title, message);
                controller.SetCancelable(isCancelable);
                return controller;
            }).Task;
        }
    }

    public class ProgressDialogController
    {
        private readonly Window _window;
        private readonly TextBlock _message;
        private readonly ProgressBar _progress;
        private readonly Button _cancel;
        private bool _closed;

        internal ProgressDialogController(Window owner, string title, string message)
        {
            _message = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            _progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 16 };
            _cancel = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            _cancel.Click += (s, e) => IsCanceled = true;
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(_message);
            panel.Children.Add(_progress);
            panel.Children.Add(_cancel);
            _window = new Window
            {
                Title = title,
                Content = panel,
                Width = 400,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = owner != null && owner.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner != null && owner.IsVisible ? owner : null,
            };
            // Closing this window from its title bar sets IsCanceled even when the dialog is not
            // cancelable; MahApps shows the dialog inside the owner window, with no such way out.
            _window.Closed += (s, e) =>
            {
                if (!_closed) IsCanceled = true;
                _closed = true;
            };
            _window.Show();
        }

        /// <summary>True once the user pressed Cancel or closed the window.</summary>
        public bool IsCanceled { get; private set; }

        public void SetCancelable(bool value)
        {
            _window.Dispatcher.Invoke(() => _cancel.Visibility = value ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>From 0 to 1.</summary>
        public void SetProgress(double value)
        {
            // The value is not checked here: MahApps throws for a value outside 0 to 1, while this
            // bar coerces it into its range.
            _window.Dispatcher.Invoke(() => _progress.Value = value);
        }

        public Task CloseAsync()
        {
            return _window.Dispatcher.InvokeAsync(() =>
            {
                if (_closed) return;
                _closed = true;
                _window.Close();
            }).Task;
        }
    }
}

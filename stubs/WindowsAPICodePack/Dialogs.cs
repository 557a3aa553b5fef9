/*
 * Stand-in for the Windows API Code Pack's common file dialog (not served by any registry): hands
 * on to the Windows Forms dialogs, with only the members this program calls.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel,
    }

    public class CommonFileDialogFilter
    {
        /// <param name="extensionList">Extensions separated by commas or semicolons, as ".exe" or "jpg,png".</param>
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            Extensions = extensionList.Split(',', ';').Select(x => x.Trim().TrimStart('*').TrimStart('.')).Where(x => x.Length > 0).ToArray();
        }

        public string DisplayName { get; }

        public string[] Extensions { get; }

        /// <summary>"Name (*.a;*.b)|*.a;*.b", a Windows Forms filter.</summary>
        internal string ToFilter()
        {
            var patterns = string.Join(";", Extensions.Select(x => "*." + x));
            return DisplayName + " (" + patterns + ")|" + patterns;
        }
    }

    /// <summary>A FolderBrowserDialog when <see cref="IsFolderPicker"/>, else an OpenFileDialog.</summary>
    public class CommonOpenFileDialog
    {
        public string Title { get; set; }

        public bool EnsureReadOnly { get; set; }

        public bool IsFolderPicker { get; set; }

        public bool AllowNonFileSystemItems { get; set; }

        public string InitialDirectory { get; set; }

        public string DefaultDirectory { get; set; }

        public string DefaultFileName { get; set; }

        public string DefaultExtension { get; set; }

        public bool Multiselect { get; set; }

        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();

        /// <summary>The chosen folder or file, after <see cref="CommonFileDialogResult.Ok"/>.</summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            var directory = string.IsNullOrEmpty(InitialDirectory) ? DefaultDirectory : InitialDirectory;
            if (IsFolderPicker)
            {
                using (var dialog = new FolderBrowserDialog { Description = Title, SelectedPath = directory ?? "" })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
                    FileName = dialog.SelectedPath;
                    return CommonFileDialogResult.Ok;
                }
            }
            using (var dialog = new OpenFileDialog
            {
                Title = Title,
                InitialDirectory = directory ?? "",
                FileName = DefaultFileName ?? "",
                DefaultExt = DefaultExtension ?? "",
                Multiselect = Multiselect,
                Filter = string.Join("|", Filters.Select(x => x.ToFilter())),
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
                FileName = dialog.FileName;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}

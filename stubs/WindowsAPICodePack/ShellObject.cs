// Stand-in for the Windows API Code Pack's Microsoft.WindowsAPICodePack.Shell (not served by any
// registry), working over the plain file system, with only the members this program calls.
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject : IDisposable
    {
        protected ShellObject(string parsingName)
        {
            ParsingName = parsingName;
        }

        public string ParsingName { get; }

        public ShellThumbnail Thumbnail => new ShellThumbnail(ParsingName);

        /// <summary>Null when no file or folder stands at the path.</summary>
        public static ShellObject FromParsingName(string parsingName)
        {
            if (!File.Exists(parsingName) && !Directory.Exists(parsingName)) return null;
            return new ShellObject(Path.GetFullPath(parsingName));
        }

        public void Dispose() { }
    }

    public class ShellThumbnail
    {
        private readonly string _path;

        internal ShellThumbnail(string path)
        {
            _path = path;
        }

        /// <summary>The file's associated icon, as the plain file system has no thumbnail cache.</summary>
        public BitmapSource LargeBitmapSource => IconOf(_path, 256);

        private static BitmapSource IconOf(string path, int size)
        {
            using (var icon = File.Exists(path) ? System.Drawing.Icon.ExtractAssociatedIcon(path) : System.Drawing.SystemIcons.WinLogo)
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(size, size));
            }
        }
    }
}

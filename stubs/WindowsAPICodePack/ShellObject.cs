/*
 * Stand-in for the Windows API Code Pack's Microsoft.WindowsAPICodePack.Shell (not served by any
 * registry), working over the plain file system, with only the members this program calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum DisplayNameType
    {
        Default,
        RelativeToParent,
    }

    public enum ShellThumbnailFormatOption
    {
        Default,
        IconOnly,
    }

    public enum ShellThumbnailRetrievalOption
    {
        Default,
    }

    /// <summary>A file, a folder, or one of the few virtual folders of <see cref="KnownFolders"/>.</summary>
    public class ShellObject : IDisposable
    {
        private readonly string _name;
        private ShellThumbnail _thumbnail;
        private ShellProperties _properties;

        internal ShellObject(string parsingName, string name = null)
        {
            ParsingName = parsingName;
            _name = name;
        }

        public string ParsingName { get; }

        /// <summary>The file or folder name with its extension; a drive root gives its path.</summary>
        public string Name
        {
            get
            {
                if (_name != null) return _name;
                var name = Path.GetFileName(ParsingName);
                return string.IsNullOrEmpty(name) ? ParsingName : name;
            }
        }

        /// <summary>The folder holding this one; a drive root's parent is Computer, Computer's the Desktop.</summary>
        public virtual ShellObject Parent
        {
            get
            {
                var parent = Directory.GetParent(ParsingName);
                if (parent == null) return KnownFolders.Computer;
                return new ShellFolder(parent.FullName);
            }
        }

        public ShellThumbnail Thumbnail => _thumbnail ?? (_thumbnail = new ShellThumbnail(ParsingName));

        public ShellProperties Properties => _properties ?? (_properties = new ShellProperties(ParsingName));

        public string GetDisplayName(DisplayNameType displayNameType)
        {
            return Name;
        }

        /// <summary>A ShellFolder for a folder, a ShellFile for a file, null when nothing stands at the path.</summary>
        public static ShellObject FromParsingName(string parsingName)
        {
            var known = KnownFolders.FromVirtualParsingName(parsingName);
            if (known != null) return known;
            if (Directory.Exists(parsingName)) return new ShellFolder(Normalize(parsingName));
            if (File.Exists(parsingName)) return new ShellFile(Normalize(parsingName));
            return null;
        }

        /// <summary>The full path without a trailing separator (but for a drive root).</summary>
        internal static string Normalize(string path)
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            if (full.Length > root.Length)
                full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full;
        }

        public void Dispose() { }
    }

    /// <summary>A folder: enumerates its subfolders (as ShellFolder) and then its files (as ShellFile).</summary>
    public class ShellContainer : ShellObject, IEnumerable<ShellObject>
    {
        internal ShellContainer(string parsingName, string name = null) : base(parsingName, name)
        {
        }

        internal virtual IEnumerable<ShellObject> Children()
        {
            string[] folders, files;
            try
            {
                folders = Directory.GetDirectories(ParsingName).Where(x => !IsHidden(x)).ToArray();
                files = Directory.GetFiles(ParsingName).Where(x => !IsHidden(x)).ToArray();
            }
            catch (Exception)
            {
                return Enumerable.Empty<ShellObject>();
            }
            return folders.Select(x => (ShellObject)new ShellFolder(x))
                .Concat(files.Select(x => (ShellObject)new ShellFile(x)));
        }

        private static bool IsHidden(string path)
        {
            try
            {
                return (File.GetAttributes(path) & (FileAttributes.Hidden | FileAttributes.System)) != 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public IEnumerator<ShellObject> GetEnumerator() => Children().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ShellFolder : ShellContainer
    {
        internal ShellFolder(string parsingName, string name = null) : base(parsingName, name)
        {
        }
    }

    public class ShellFile : ShellObject
    {
        internal ShellFile(string parsingName) : base(parsingName)
        {
        }

        /// <summary>Null when no file stands at the path.</summary>
        public static ShellFile FromFilePath(string path)
        {
            if (!File.Exists(path)) return null;
            return new ShellFile(Normalize(path));
        }
    }

    public class ShellThumbnail
    {
        private readonly string _path;

        internal ShellThumbnail(string path)
        {
            _path = path;
        }

        public ShellThumbnailFormatOption FormatOption { get; set; }

        public ShellThumbnailRetrievalOption RetrievalOption { get; set; }

        /// <summary>The file's associated icon (a folder icon for folders), as the plain file system has no thumbnail cache.</summary>
        public BitmapSource SmallBitmapSource => IconOf(_path, 32);

        /// <summary>The file's associated icon (a folder icon for folders), as the plain file system has no thumbnail cache.</summary>
        public BitmapSource LargeBitmapSource => IconOf(_path, 256);

        private static BitmapSource IconOf(string path, int size)
        {
            if (!File.Exists(path)) return FolderIcon(size);
            using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(path))
            {
                var bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(size, size));
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>A plain yellow folder shape (a tab above a body, with a darker outline).</summary>
        internal static BitmapSource FolderIcon(int size)
        {
            bool Inside(int x, int y)
            {
                if (x < 0 || y < 0 || x >= size || y >= size) return false;
                bool tab = x >= size * 0.08 && x < size * 0.45 && y >= size * 0.18 && y < size * 0.30;
                bool body = x >= size * 0.08 && x < size * 0.92 && y >= size * 0.28 && y < size * 0.85;
                return tab || body;
            }

            var pixels = new uint[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    if (!Inside(x, y)) continue;
                    bool edge = !Inside(x - 1, y) || !Inside(x + 1, y) || !Inside(x, y - 1) || !Inside(x, y + 1);
                    pixels[y * size + x] = edge ? 0xFFB8901Cu : 0xFFF2CA4Eu;
                }
            }
            var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, size * 4);
            bitmap.Freeze();
            return bitmap;
        }
    }

    public enum StockIconSize
    {
        Large,
        Small,
    }

    public class StockIcons
    {
        public StockIcon Folder => new StockIcon();
    }

    /// <summary>The folder stock icon, drawn as a plain folder.</summary>
    public class StockIcon
    {
        public StockIconSize CurrentSize { get; set; } = StockIconSize.Large;

        public BitmapSource BitmapSource => ShellThumbnail.FolderIcon(CurrentSize == StockIconSize.Small ? 16 : 32);
    }
}

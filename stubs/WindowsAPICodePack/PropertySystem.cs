/*
 * Stand-in for the Windows API Code Pack's shell property system (not served by any registry): the
 * few System properties this program reads, taken from FileInfo/DirectoryInfo.
 */
using System;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public class ShellProperties
    {
        internal ShellProperties(string path)
        {
            System = new ShellSystemProperties(path);
        }

        public ShellSystemProperties System { get; }
    }

    /// <summary>The properties of <c>Properties.System</c>; a virtual folder has null values.</summary>
    public class ShellSystemProperties
    {
        private readonly string _path;

        internal ShellSystemProperties(string path)
        {
            _path = path;
        }

        private FileSystemInfo Info
        {
            get
            {
                if (File.Exists(_path)) return new FileInfo(_path);
                if (Directory.Exists(_path)) return new DirectoryInfo(_path);
                return null;
            }
        }

        public ShellProperty<DateTime?> DateModified => new ShellProperty<DateTime?>(() => Info?.LastWriteTime);

        public ShellProperty<DateTime?> DateCreated => new ShellProperty<DateTime?>(() => Info?.CreationTime);

        /// <summary>The file's extension with its dot; null for a folder.</summary>
        public ShellProperty<string> FileExtension => new ShellProperty<string>(() => Info is FileInfo file ? file.Extension : null);

        /// <summary>"File folder" for a folder, "EXT File" for a file.</summary>
        public ShellProperty<string> ItemTypeText => new ShellProperty<string>(() =>
        {
            var info = Info;
            if (info is DirectoryInfo) return "File folder";
            if (info is FileInfo file)
                return file.Extension.Length > 1 ? file.Extension.Substring(1).ToUpperInvariant() + " File" : "File";
            return null;
        });
    }

    public class ShellProperty<T>
    {
        private readonly Func<T> _read;

        internal ShellProperty(Func<T> read)
        {
            _read = read;
        }

        /// <summary>Read when asked.</summary>
        public T Value => _read();
    }
}

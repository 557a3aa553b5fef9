/*
 * Stand-in for the Windows API Code Pack's known folders (not served by any registry): the few
 * that this program names, mapped to Environment.SpecialFolder paths; Computer enumerates the
 * drives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public interface IKnownFolder
    {
        string ParsingName { get; }
    }

    /// <summary>A known folder: a folder of the file system, or a virtual one (Computer, Recycle Bin).</summary>
    public class KnownFolder : ShellFolder, IKnownFolder
    {
        private readonly Func<IEnumerable<ShellObject>> _children;
        private readonly Func<ShellObject> _parent;

        internal KnownFolder(string parsingName, string name, Func<IEnumerable<ShellObject>> children = null, Func<ShellObject> parent = null)
            : base(parsingName, name)
        {
            _children = children;
            _parent = parent;
        }

        public override ShellObject Parent => _parent != null ? _parent() : base.Parent;

        internal override IEnumerable<ShellObject> Children() => _children != null ? _children() : base.Children();
    }

    public static class KnownFolders
    {
        private const string ComputerParsingName = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
        private const string RecycleBinParsingName = "::{645FF040-5081-101B-9F08-00AA002F954E}";

        /// <summary>The Videos library: here the user's video folder itself.</summary>
        public static KnownFolder VideosLibrary => new KnownFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Videos");

        public static KnownFolder Videos => new KnownFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Videos");

        public static KnownFolder Desktop => new KnownFolder(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop");

        /// <summary>Enumerates the ready drives' root folders.</summary>
        public static KnownFolder Computer => new KnownFolder(ComputerParsingName, "Computer",
            () => DriveInfo.GetDrives().Where(x => x.IsReady).Select(x => (ShellObject)new ShellFolder(x.RootDirectory.FullName)).ToList(),
            () => Desktop);

        /// <summary>Has no items here.</summary>
        public static KnownFolder RecycleBin => new KnownFolder(RecycleBinParsingName, "Recycle Bin",
            () => Enumerable.Empty<ShellObject>(),
            () => Desktop);

        public static ICollection<IKnownFolder> All => new List<IKnownFolder> { VideosLibrary, Videos, Desktop, Computer, RecycleBin };

        /// <summary>Computer or Recycle Bin for their parsing names, else null.</summary>
        internal static ShellObject FromVirtualParsingName(string parsingName)
        {
            if (string.Equals(parsingName, ComputerParsingName, StringComparison.OrdinalIgnoreCase)) return Computer;
            if (string.Equals(parsingName, RecycleBinParsingName, StringComparison.OrdinalIgnoreCase)) return RecycleBin;
            return null;
        }
    }
}

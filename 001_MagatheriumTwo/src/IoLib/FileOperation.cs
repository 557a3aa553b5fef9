/*
 * File operations of the file manager: move into a folder, delete (to the recycle bin) and rename,
 * for files and folders alike. A failed item is logged and skipped, so the others still go; each
 * method returns false when any item failed.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NLog;

namespace IoLib
{
    public static class FileOperation
    {
        static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// ファイル・フォルダをdestinationFolderの中へ移動する。移動先に同名があるものは移動しない。
        /// </summary>
        public static bool Move(IEnumerable<string> sources, string destinationFolder)
        {
            var result = true;
            foreach (var source in sources)
            {
                try
                {
                    // Trailing separators are trimmed first, so for a source "C:\x\b\"
                    // Path.GetFileName yields "b" rather than an empty name.
                    var destination = Path.Combine(destinationFolder, Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
                    // Moving an item into the folder it already sits in does nothing and still
                    // counts as success.
                    if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), PathComparison))
                        continue;
                    // Existing items are never overwritten. The clash is only logged, and the
                    // result becomes false.
                    if (File.Exists(destination) || Directory.Exists(destination))
                    {
                        _logger.Warn("移動先に同名があります: " + destination);
                        result = false;
                        continue;
                    }
                    // Folders go through MoveDirectory, which can cross drives. Files use
                    // File.Move.
                    if (Directory.Exists(source))
                        MoveDirectory(source, destination);
                    else
                        File.Move(source, destination);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "移動できません: " + source);
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// ファイル・フォルダを削除する(ごみ箱へ送る)。
        /// </summary>
        public static bool Delete(params string[] paths)
        {
            var result = true;
            foreach (var path in paths)
            {
                try
                {
                    // A path that is neither a folder nor a file is skipped without making the
                    // result false.
                    if (Directory.Exists(path))
                        RecycleDirectory(path);
                    else if (File.Exists(path))
                        RecycleFile(path);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "削除できません: " + path);
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// ファイル・フォルダの名前をnewName(フォルダ名を含まない名前)に変える。大文字小文字だけの変更もできる。
        /// </summary>
        public static bool Rename(string fullPath, string newName)
        {
            try
            {
                // Trimming the separator makes a folder path like "C:\x\y\" give its parent
                // "C:\x". A root has no parent; the exception from combining with it is caught
                // below and gives false.
                var folder = Path.GetDirectoryName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                var destination = Path.Combine(folder, newName);
                // Renaming to exactly the same path is a successful no-op.
                if (destination == fullPath)
                    return true;
                // The case-only case is, for example, "a.txt" to "A.txt". The existence check must
                // be skipped there, because the "destination" is the item itself under a
                // case-insensitive file system.
                var caseOnly = string.Equals(destination, fullPath, PathComparison);
                if (!caseOnly && (File.Exists(destination) || Directory.Exists(destination)))
                {
                    _logger.Warn("同名があるので名前を変えられません: " + destination);
                    return false;
                }
                if (Directory.Exists(fullPath))
                {
                    if (caseOnly)
                    {
                        // Directory.Moveは大文字小文字だけの違いを同じ場所とみなすので、一時名を経由する
                        var temporary = Path.Combine(folder, Guid.NewGuid().ToString("N"));
                        // The temporary name is a new GUID in the same folder, so it cannot clash
                        // with an existing item there.
                        Directory.Move(fullPath, temporary);
                        Directory.Move(temporary, destination);
                    }
                    else
                        Directory.Move(fullPath, destination);
                }
                else
                    File.Move(fullPath, destination);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "名前を変えられません: " + fullPath);
                return false;
            }
        }

        // Windowsのパスは大文字小文字を区別しない
        const StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;

        /// <summary>
        /// フォルダを移動する。ドライブが異なるときはコピーしてから元を削除する。
        /// </summary>
        static void MoveDirectory(string source, string destination)
        {
            // Roots are compared case-insensitively, e.g. "c:\" and "C:\" count as the same drive.
            // Only then is a plain Directory.Move used, since it cannot move across volumes.
            if (string.Equals(Path.GetPathRoot(Path.GetFullPath(source)), Path.GetPathRoot(Path.GetFullPath(destination)), PathComparison))
            {
                Directory.Move(source, destination);
                return;
            }
            // The source is deleted only after the whole copy succeeded. If the copy throws, the
            // source stays in place.
            CopyDirectory(source, destination);
            Directory.Delete(source, true);
        }

        /// <summary>
        /// This is also used by ClipboardOperation for pasting copies. File.Copy does not
        /// overwrite, so an existing file at the target makes it throw.
        /// </summary>
        internal static void CopyDirectory(string source, string destination)
        {
            // フォルダをそれ自身やその中へはコピーしない
            if ((Path.GetFullPath(destination) + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, PathComparison))
                throw new IOException("フォルダをその中へはコピーできません: " + destination);
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
            // Subfolders are copied recursively with the same check, each under the same name in
            // the destination.
            foreach (var folder in Directory.GetDirectories(source))
                CopyDirectory(folder, Path.Combine(destination, Path.GetFileName(folder)));
        }

        // Microsoft.VisualBasicを参照するのはこの2つだけ
        static void RecycleFile(string path)
        {
            // Only error dialogs are shown. If the user cancels, nothing is thrown, and Delete
            // still counts the item as done.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
                Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
        }

        static void RecycleDirectory(string path)
        {
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
                Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
        }
    }
}

/*
 * Copy, cut and paste of files and folders through the Windows clipboard, as Explorer does it: a
 * file-drop list with "Preferred DropEffect" (copy, or move for a cut). Paste copies or moves the
 * dropped files and folders into a folder. Uses the WPF clipboard (UI thread only).
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;

using NLog;

namespace IoLib
{
    public static class ClipboardOperation
    {
        static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Explorer's clipboard format name; it holds the drop effect as four bytes beside the
        /// file-drop list.
        /// </summary>
        const string PreferredDropEffect = "Preferred DropEffect";

        // DROPEFFECT_COPY = 1, DROPEFFECT_MOVE = 2, DROPEFFECT_LINK = 4 (Explorerはコピーに COPY|LINK を置く)
        const int DropEffectCopy = 1 | 4;
        const int DropEffectMove = 2;

        /// <summary>
        /// ファイル・フォルダをクリップボードへコピーする。
        /// </summary>
        public static void Copy(string[] files)
        {
            // Writes the value 5 (copy plus link). Paste treats anything without the move bit as a
            // copy.
            SetFiles(files, DropEffectCopy);
        }

        /// <summary>
        /// ファイル・フォルダをクリップボードへ切り取る(貼り付けで移動する)。
        /// </summary>
        public static void Move(string[] files)
        {
            // Writes the value 2. Paste sees the move bit, moves the items and then empties the
            // clipboard.
            SetFiles(files, DropEffectMove);
        }

        /// <summary>
        /// クリップボードのファイル・フォルダをdestinationFolderへ貼り付ける。切り取りなら移動し、クリップボードを空にする。
        /// </summary>
        public static void Paste(string destinationFolder)
        {
            try
            {
                // Nothing on the clipboard, or no file list, means nothing to paste and no error
                // to log.
                if (!Clipboard.ContainsFileDropList())
                    return;
                var files = Clipboard.GetFileDropList().Cast<string>().ToArray();
                var isMove = false;
                // A missing drop effect, or a stream shorter than an int, counts as a copy.
                if (Clipboard.GetData(PreferredDropEffect) is MemoryStream stream && stream.Length >= 4)
                {
                    var effect = new BinaryReader(stream).ReadInt32();
                    // Only bit 2 decides. For example, 5 (copy plus link) gives a copy, while 2 or
                    // 3 give a move.
                    isMove = (effect & DropEffectMove) != 0;
                }

                if (isMove)
                {
                    FileOperation.Move(files, destinationFolder);
                    // Clearing after a move means a second paste does not try to move files that
                    // are no longer at their source paths.
                    Clipboard.Clear();
                }
                else
                    CopyTo(files, destinationFolder);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "貼り付けできません: " + destinationFolder);
            }
        }

        /// <summary>
        /// The drop effect is stored as the int's bytes in a MemoryStream, which is the form Paste
        /// reads back. Passing true keeps the data on the clipboard after the program exits.
        /// </summary>
        static void SetFiles(string[] files, int dropEffect)
        {
            var list = new StringCollection();
            list.AddRange(files);
            var data = new DataObject();
            data.SetFileDropList(list);
            data.SetData(PreferredDropEffect, new MemoryStream(BitConverter.GetBytes(dropEffect)));
            Clipboard.SetDataObject(data, true);
        }

        /// <summary>
        /// コピーする。同名があるときは「名前 - コピー」「名前 - コピー (2)」…にする。
        /// </summary>
        static void CopyTo(string[] files, string destinationFolder)
        {
            foreach (var source in files)
            {
                try
                {
                    // A folder keeps its whole name as the base, so a folder "dir.v1" becomes
                    // "dir.v1 - コピー", not "dir - コピー.v1".
                    var destination = UniqueName(destinationFolder, Path.GetFileName(source), Directory.Exists(source));
                    if (Directory.Exists(source))
                        FileOperation.CopyDirectory(source, destination);
                    else if (File.Exists(source))
                        File.Copy(source, destination);
                }
                catch (Exception ex)
                {
                    // A failed item is logged and the loop goes on with the rest.
                    _logger.Error(ex, "コピーできません: " + source);
                }
            }
        }

        /// <summary>
        /// Example: if "a.txt" exists, the result is "a - コピー.txt". If that exists too, it is "a -
        /// コピー (2).txt", then "(3)" and so on. The loop only ends when it finds a name used by
        /// neither a file nor a folder.
        /// </summary>
        static string UniqueName(string folder, string name, bool isFolder)
        {
            var destination = Path.Combine(folder, name);
            if (!File.Exists(destination) && !Directory.Exists(destination))
                return destination;
            var body = isFolder ? name : Path.GetFileNameWithoutExtension(name);
            var extension = isFolder ? "" : Path.GetExtension(name);
            for (var n = 1; ; n++)
            {
                destination = Path.Combine(folder, body + " - コピー" + (n == 1 ? "" : " (" + n + ")") + extension);
                if (!File.Exists(destination) && !Directory.Exists(destination))
                    return destination;
            }
        }
    }
}

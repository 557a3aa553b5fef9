/*
 * Adds string and sequence extensions: a case-insensitive archive-extension check against four
 * fixed extensions, and a ForEach that runs an action on each element.
 */
using System;
using System.Linq;
using System.IO;

namespace MagatheriumTwo
{
    static class StringExtentions
    {
        static readonly string[] _arc = { ".zip", ".rar", ".cab", ".lzh" };
        public static bool IsArchive(this String filename)
        {
            // GetExtension includes the dot and returns an empty string when there is no
            // extension, so a name without an extension gives false.
            var ext = Path.GetExtension(filename).ToLower();
            return _arc.Any(x => x == ext);
        }

        /// <summary>
        /// 各要素にactionを実行する。
        /// </summary>
        public static void ForEach<T>(this System.Collections.Generic.IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}

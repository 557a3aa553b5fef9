/*
 * Caches small shell thumbnails for every known folder, keyed by parsing name, and falls back to
 * the large stock folder icon for any other path. The static constructor fills the cache once, and
 * GetIcon only reads from it.
 */
namespace MagatheriumTwo.Models {

	using Microsoft.WindowsAPICodePack.Shell;

	using NLog;

	using System;
	using System.Collections.Generic;
	using System.Windows.Media.Imaging;

	internal static class FolderIcons {

		#region フィールド

		static Dictionary<string, BitmapSource> _cache = new Dictionary<string, BitmapSource>();
		static BitmapSource folderIcon;
		static Logger _logger = LogManager.GetCurrentClassLogger();

		static FolderIcons() {
			try {
				foreach (var kf in KnownFolders.All) {
					var so = (ShellObject)kf;
					if (so != null && !string.IsNullOrWhiteSpace(so.ParsingName)
						&& !_cache.ContainsKey(so.ParsingName)) {
						so.Thumbnail.FormatOption = ShellThumbnailFormatOption.Default;
						so.Thumbnail.RetrievalOption = ShellThumbnailRetrievalOption.Default;
						var x = so.Thumbnail.SmallBitmapSource;
						_cache.Add(so.ParsingName, so.Thumbnail.SmallBitmapSource);
					}
				}
				var si = new StockIcons().Folder;
				si.CurrentSize = StockIconSize.Large;
				folderIcon = si.BitmapSource;
			} catch (Exception e) {
				// An exception stops filling partway, and if it comes before folderIcon is
				// assigned, GetIcon returns null for uncached names.
				_logger.Error(e);
			}
		}

		#endregion

		#region メソッド

		public static BitmapSource GetIcon(string ParsingName) {
			if (_cache.ContainsKey(ParsingName)) {
				return _cache[ParsingName];
			} else {
				return folderIcon;
			}
		}

		#endregion
	}
}

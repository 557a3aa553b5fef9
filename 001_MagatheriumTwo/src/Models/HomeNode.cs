/*
 * A folder node for the configured home folder, always labelled "Home" with a fixed small icon.
 */
using MagatheriumTwo.Constant;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace MagatheriumTwo.Models
{
	internal class HomeNode : FolderNode
	{
		public HomeNode()
		{
			string targetFolder = CommonSetting.HomeFolder;

			// If the folder is missing, Create is skipped and only the label is set.
			if (Directory.Exists(targetFolder))
			{
				Create((ShellContainer)ShellObject.FromParsingName(targetFolder), null, FOLDER_STYLE.Home);
			}
			Text = "Home";
		}
		public override BitmapSource Icon
		{
			get { return new BitmapImage(new Uri("/Images/Small/Home.png", UriKind.RelativeOrAbsolute)); }
		}
	}
}

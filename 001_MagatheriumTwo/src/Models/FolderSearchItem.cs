/*
 * Holds a folder's title and full path, as returned by GetSearchItems.
 */
namespace MagatheriumTwo.Models
{
	internal class FolderSearchItem
	{
		#region Properties

		public string Fullname
		{
			get;
			set;
		}

		public string Title
		{
			get;
			set;
		}

		#endregion Properties
	}
}

/*
 * A plain record of one saved bookmark row as read from the table.
 */
namespace MagatheriumTwo.BookmarkBar
{
    internal class BookmarkItem
    {
        #region Properties

        public string DisplayName { get; set; }
        public string FullName { get; set; }
        public int Order { get; set; }

        #endregion Properties
    }
}

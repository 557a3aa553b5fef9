/*
 * Holds one playlist entry that is sent to the video service through SetPlaylist. The thumbnail is
 * excluded from serialization, so the receiving side has no Image until SetImage is called there.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System.Windows.Media.Imaging;

namespace EvlaNix
{
    public class VhPlaylistItem
    {
        public double AspectRate { set; get; }

        public string Duration { set; get; }

        public string FullName { set; get; }

        [System.Runtime.Serialization.IgnoreDataMember]
        public BitmapSource Image { set; get; }

        public bool IsSelected { set; get; }

        public double No { set; get; }

        public string Number { set; get; }

        public double Part { set; get; }

        public string Subtitle { set; get; }

        public string Title { set; get; }

        public void SetImage()
        {
            // The shell object is disposed when the method exits, so the bitmap is copied into
            // Image before that happens. On a null result, Image keeps its previous value.
            using var file = ShellObject.FromParsingName(FullName);

            if (file == null)
            {
                return;
            }

            Image = file.Thumbnail.LargeBitmapSource;
        }
    }
}

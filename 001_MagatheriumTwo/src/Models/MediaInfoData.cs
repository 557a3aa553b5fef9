/*
 * Reads frame size, duration, video bit rate, display aspect ratio and container details of one
 * media file into public properties, and derives a suggested file extension from them. All
 * instances share one static native wrapper and three static name-to-index tables. The constructor
 * therefore holds a static lock while it creates the wrapper if needed, opens the file, builds the
 * tables and reads each value through GetData. GetData turns a parameter name into its index from
 * the tables and asks the wrapper about the first stream of that kind. NewExtension is recomputed
 * on every read from the stored properties.
 */
using System;
using System.IO;
using EvlaNix;
using NLog;
using System.Collections.Generic;
using System.Globalization;

namespace MagatheriumTwo.Models
{
    public class MediaInfoData : IDisposable
    {
        /// <summary>
        /// Shared by every instance and created lazily in InitMediainfo; it reports on whichever
        /// file was opened last, so each read must stay under lcmi together with the Open call
        /// before it.
        /// </summary>
        private static IMediaInfoWrapper mediainfo;
        /// <summary>
        /// These name-to-index tables for audio, general and video parameters are built by
        /// ReeadMediainfoIndex and shared by all instances, so a table filled from one file serves
        /// every later file.
        /// </summary>
        private static Dictionary<string, int> _audio = null;
        private static Dictionary<string, int> _general = null;
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Dictionary<string, int> _video = null;
        /// <summary>
        /// Static lock held for the whole constructor, so only one instance at a time opens a file
        /// on the shared wrapper, builds tables or reads values.
        /// </summary>
        private static object lcmi = new object();
        /// <summary>
        /// Leaves every property at its default and FullName null, so the instance carries no media
        /// data and NewExtension gives "".
        /// </summary>
        public MediaInfoData()
        {
        }

        public MediaInfoData(string fullname) : this()
        {
            lock (MediaInfoData.lcmi)
            {
                FullName = fullname;
                Folder = Path.GetDirectoryName(fullname);
                // InitMediainfo runs before the try, so exceptions from creating the wrapper or
                // building the tables leave the constructor instead of being logged; examples are
                // a native library that cannot be loaded or a repeated parameter name.
                InitMediainfo();
                try
                {
                    // InitMediainfo has already opened this file, before the tables were built.
                    ReadMedia();
                }
                catch (Exception ex)
                {
                    // Failures in the reads are only logged; values read before the
                    // failure are kept and the rest stay at their defaults.
                    _logger.Error(ex);
                }
            }
        }
        ~MediaInfoData()
        {
            Dispose(false);
        }
        public double AspectRate { get; set; }

        public string AspectRateString { get; set; }

        public uint BitRate { get; set; }

        public TimeSpan Duration { get; set; }

        public string Extension { get; set; }

        public string Folder { get; set; }

        public string FormatExtensions { get; set; }

        public string FrameHeight { get; set; }

        public string FrameWidth { get; set; }

        public string FullName { get; set; }

        public string InternetMediaType { get; set; }

        /// <summary>
        /// Returns an extension with a leading dot, or "" for no suggestion, and the first matching
        /// rule wins. Example: there is no cache and the media type is unrecognised, Extension is
        /// "avi" and FormatExtensions is "mkv mk3d mka"; avi is not found in the list, so the first
        /// entry gives ".mkv".
        /// </summary>
        public string NewExtension
        {
            get
            {
                string newExtension = "";
                // A non-empty NewExtentionCache overrides every other rule.
                if (!string.IsNullOrEmpty(this.NewExtentionCache) && this.NewExtentionCache.Length > 0)
                {
                    newExtension = this.NewExtentionCache;
                }
                else if (this.InternetMediaType == "video/mp4")
                {
                    newExtension = ".mp4";
                }
                else if (this.InternetMediaType == "application/x-shockwave-flash")
                {
                    newExtension = ".flv";
                }
                else if (this.Extension == null || this.FormatExtensions == null)
                {
                    newExtension = "";
                }
                else
                {
                    // Only the text before the first slash is kept, and it is written back to
                    // Extension, so reading this property changes that stored value: "mpg/mpeg"
                    // becomes "mpg".
                    if (this.Extension.Contains("/"))
                    {
                        string[] parts = this.Extension.Split(new char[] { '/' });
                        this.Extension = parts[0].Trim();
                    }
                    // IndexOf is a case-sensitive substring search, so "mp" counts as found in
                    // "mp4 m4v". The length check is needed because IndexOf of an empty string
                    // returns 0, which would otherwise count as a match.
                    if (this.FormatExtensions.IndexOf(this.Extension) < 0 || this.Extension.Length == 0)
                    {
                        // && binds tighter than ||, so a format list containing m2ts yields .mp4
                        // whatever the extension, while mov in the list yields .mp4 only when the
                        // extension is mp4.
                        if (this.Extension == "mp4" && this.FormatExtensions.IndexOf("mov") >= 0 || this.FormatExtensions.IndexOf("m2ts") >= 0)
                        {
                            newExtension = ".mp4";
                        }
                        else if (this.FormatExtensions.IndexOf(' ') >= 0)
                        {
                            string[] formats = this.FormatExtensions.Split(new char[] { ' ' });
                            newExtension = string.Concat(".", formats[0].ToLower());
                        }
                        else
                        {
                            newExtension = string.Concat(".", this.FormatExtensions.ToLower());
                        }
                    }
                    else
                    {
                        return string.Concat(".", this.Extension.ToLower());
                    }
                }
                // An empty FormatExtensions yields just "."; that case is turned into "" here.
                if (newExtension.Trim() == ".")
                {
                    return "";
                }
                return newExtension;
            }
        }

        private bool disposedValue;
        /// <summary>
        /// When non-empty, NewExtension returns this value unchanged.
        /// </summary>
        public string NewExtentionCache = "";
        private object openlc = new object();
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes, disposes and clears the static wrapper. Because it is shared, this affects every
        /// instance, and the next constructor call creates a new wrapper in InitMediainfo. The
        /// finalizer reaches this path too; disposedValue makes repeat calls on one instance do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                lock (MediaInfoData.lcmi)
                {
                    if (MediaInfoData.mediainfo != null)
                    {
                        MediaInfoData.mediainfo.Close();
                        MediaInfoData.mediainfo.Dispose();
                        MediaInfoData.mediainfo = null;
                    }
                }
                this.disposedValue = true;
            }
        }

        private void DoOpen()
        {
            lock (this.openlc)
            {
                try
                {
                    MediaInfoData.mediainfo.Open(this.FullName);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Gives the text value of the named parameter for stream number 0 of the kind; kinds other
        /// than Video and Audio use the general table. An unknown name gives "". A null table,
        /// which happens when InitMediainfo skipped ReeadMediainfoIndex because the file did not
        /// exist, throws inside the try and also gives "".
        /// </summary>
        private string GetData(IMediaInfoWrapper mediainfo, StreamKind kind, string id)
        {
            string value;
            try
            {
                switch (kind)
                {
                    case StreamKind.Video:
                        {
                            if (!MediaInfoData._video.ContainsKey(id))
                            {
                                return "";
                            }
                            value = mediainfo.Get(kind, 0, MediaInfoData._video[id], InfoKind.Text);
                            break;
                        }
                    case StreamKind.Audio:
                        {
                            if (!MediaInfoData._audio.ContainsKey(id))
                            {
                                return "";
                            }
                            value = mediainfo.Get(kind, 0, MediaInfoData._audio[id], InfoKind.Text);
                            break;
                        }
                    default:
                        {
                            if (!MediaInfoData._general.ContainsKey(id))
                            {
                                return "";
                            }
                            value = mediainfo.Get(kind, 0, MediaInfoData._general[id], InfoKind.Text);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "";
            }
            return value;
        }

        /// <summary>
        /// Creates the wrapper only when none exists, choosing the build that matches the process
        /// pointer size, and then opens the file on it, so a wrapper kept from an earlier instance
        /// also reports on this file. The index tables are checked and filled only when the file
        /// exists on disk.
        /// </summary>
        private void InitMediainfo()
        {
            if (MediaInfoData.mediainfo == null)
            {
                if (this.Is64Bit())
                {
                    MediaInfoData.mediainfo = new MediaInfo64Wrapper();
                }
                else
                {
                    MediaInfoData.mediainfo = new MediaInfo32Wrapper();
                }
            }
            if (this.FullName.Length > 0)
            {
                this.DoOpen();
            }
            if (this.FullName.Length > 0 && File.Exists(this.FullName))
            {
                this.ReeadMediainfoIndex();
            }
        }

        private bool Is64Bit()
        {
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one.
            return IntPtr.Size == 8;
        }

        private void mi_GetAspectRate()
        {
            double aspectRate;
            string data = this.GetData(MediaInfoData.mediainfo, StreamKind.Video, "DisplayAspectRatio");
            // Parsed with the invariant culture, as the library writes a dot; text that does not
            // parse gives 0, while AspectRateString keeps the library's own text form.
            this.AspectRate = (double.TryParse(data, NumberStyles.Float, CultureInfo.InvariantCulture, out aspectRate) ? aspectRate : 0);
            this.AspectRateString = this.GetData(MediaInfoData.mediainfo, StreamKind.Video, "DisplayAspectRatio/String");
        }

        private void mi_GetBitrate()
        {
            string data = this.GetData(mediainfo, StreamKind.Video, "BitRate");
            if (data.Length == 0)
            {
                data = "0";
            }
            // When several values are separated by "/", only the first is kept: "1500000 /
            // 2000000" gives "1500000".
            if (data.Contains("/"))
            {
                data = data.Substring(0, data.IndexOf('/')).Trim();
            }
            // Text that is not a whole non-negative number throws here, which skips the remaining
            // steps of ReadMedia; the constructor logs the exception.
            this.BitRate = uint.Parse(data);
        }

        private void mi_GetDuration()
        {
            double milliseconds;
            // The value is taken as milliseconds: "5400000" gives 1 h 30 min, and empty or
            // unparsable text gives TimeSpan.Zero.
            string data = this.GetData(mediainfo, StreamKind.General, "Duration");
            if (data.Length == 0)
            {
                data = "0";
            }
            if (double.TryParse(data, NumberStyles.Float, CultureInfo.InvariantCulture, out milliseconds))
            {
                this.Duration = TimeSpan.FromMilliseconds(milliseconds);
                return;
            }
            this.Duration = TimeSpan.Zero;
        }

        private void mi_GetExtension()
        {
            // These three values are the inputs NewExtension works from.
            this.InternetMediaType = this.GetData(MediaInfoData.mediainfo, StreamKind.General, "InternetMediaType");
            this.Extension = this.GetData(MediaInfoData.mediainfo, StreamKind.General, "FileExtension");
            this.FormatExtensions = this.GetData(MediaInfoData.mediainfo, StreamKind.General, "Format/Extensions");
        }

        private void mi_GetSize()
        {
            // Width and height are kept as text; TrimSp drops everything from the first space on,
            // and an empty result becomes "0".
            this.FrameWidth = this.TrimSp(this.GetData(MediaInfoData.mediainfo, StreamKind.Video, "Width"));
            if (this.FrameWidth.Length == 0)
            {
                this.FrameWidth = "0";
            }
            this.FrameHeight = this.TrimSp(this.GetData(MediaInfoData.mediainfo, StreamKind.Video, "Height"));
            if (this.FrameHeight.Length == 0)
            {
                this.FrameHeight = "0";
            }
        }

        private void ReadMedia()
        {
            // The steps run inside the constructor's try, so an exception in one leaves the later
            // properties unset; a failing bit-rate parse, for example, leaves the extension data
            // and the aspect ratio empty.
            this.mi_GetSize();
            this.mi_GetDuration();
            this.mi_GetBitrate();
            this.mi_GetExtension();
            this.mi_GetAspectRate();
        }

        /// <summary>
        /// A table that is null, or was left empty by an earlier file that lacked that stream kind,
        /// is built again, so a file without audio does not stop a later file from filling the
        /// audio table.
        /// </summary>
        private void ReeadMediainfoIndex()
        {
            if (MediaInfoData._general != null && MediaInfoData._general.Count == 0)
            {
                MediaInfoData._general = null;
            }
            if (MediaInfoData._video != null && MediaInfoData._video.Count == 0)
            {
                MediaInfoData._video = null;
            }
            if (MediaInfoData._audio != null && MediaInfoData._audio.Count == 0)
            {
                MediaInfoData._audio = null;
            }
            if (MediaInfoData._general == null)
            {
                MediaInfoData._general = new Dictionary<string, int>();
                // Parameter index 0 is read as text and parsed as the number of parameters for the
                // kind; each index below that number is then read back as a name. Dictionary.Add
                // throws on a repeated name, and int.Parse throws on non-numeric text.
                string count = MediaInfoData.mediainfo.Get(StreamKind.General, 0, 0, InfoKind.Text);
                if (!string.IsNullOrWhiteSpace(count))
                {
                    for (int i = 0; i < int.Parse(count); i++)
                    {
                        string name = MediaInfoData.mediainfo.Get(StreamKind.General, 0, i, InfoKind.Name);
                        MediaInfoData._general.Add(name, i);
                    }
                }
            }
            if (MediaInfoData._video == null)
            {
                MediaInfoData._video = new Dictionary<string, int>();
                string count = MediaInfoData.mediainfo.Get(StreamKind.Video, 0, 0, InfoKind.Text);
                if (!string.IsNullOrWhiteSpace(count) && count.Length > 0)
                {
                    for (int j = 0; j < int.Parse(count); j++)
                    {
                        string name = MediaInfoData.mediainfo.Get(StreamKind.Video, 0, j, InfoKind.Name);
                        MediaInfoData._video.Add(name, j);
                    }
                }
            }
            if (MediaInfoData._audio == null)
            {
                MediaInfoData._audio = new Dictionary<string, int>();
                string count = MediaInfoData.mediainfo.Get(StreamKind.Audio, 0, 0, InfoKind.Text);
                if (!string.IsNullOrWhiteSpace(count) && count.Length > 0)
                {
                    for (int k = 0; k < int.Parse(count); k++)
                    {
                        string name = MediaInfoData.mediainfo.Get(StreamKind.Audio, 0, k, InfoKind.Name);
                        MediaInfoData._audio.Add(name, k);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the text before the first space, or else the trimmed text: "720 pixels" gives
        /// "720".
        /// </summary>
        private string TrimSp(string s)
        {
            if (s.Trim().IndexOf(" ") >= 0)
            {
                return s.Substring(0, s.IndexOf(" "));
            }
            return s.Trim();
        }
    }
}

/*
 * Holds one queued thumbnail job: the file plus the aspect ratio and duration that size the frame
 * and choose its time, both derived from the file's metadata when FileItem is assigned.
 */
using System;

namespace MagatheriumTwo.Models
{
    internal class ThumbnailUpdateItem
    {
        private int Delay
        {
            get;
            set;
        }

        private FileItem _FileItem;
        public ThumbnailUpdateItem()
        {
            Delay = 0;
            Aspect = 1.7777777777777777;
            Duration = TimeSpan.FromMinutes(3);
        }

        public double Aspect
        {
            get;
            set;
        }

        public TimeSpan Duration
        {
            get;
            set;
        }

        public FileItem FileItem
        {
            get { return _FileItem; }
            set
            {
                if (_FileItem != value)
                {
                    _FileItem = value;
                    Aspect = 1.7777777777777777;
                    // Either "W:H" or a bare ratio is accepted: "4:3" gives 1.333 and "2.35" gives
                    // 2.35, while "16:9", blank or unparsable text, a zero denominator, or a bare
                    // value outside 0 to 3 keeps 16:9.
                    if (_FileItem.AspectRate.Trim() != "16:9" && _FileItem.AspectRate.Trim() != "")
                    {
                        string[] v = (_FileItem.AspectRate).Trim().Split(':');
                        double r, s;
                        if (v.Length == 2 && double.TryParse(v[0], out r) && double.TryParse(v[1], out s))
                        {
                            if (s > 0)
                            {
                                Aspect = r / s;
                            }
                        }
                        double a;
                        if (v.Length == 1 && double.TryParse(v[0], out a) && a > 0 && a < 3)
                        {
                            Aspect = a;
                        }
                    }
                    // A zero duration leaves Duration as it was, three minutes unless set
                    // otherwise.
                    if (_FileItem.Duration != TimeSpan.Zero)
                    {
                        Duration = _FileItem.Duration;
                    }
                }
            }
        }
    }
}

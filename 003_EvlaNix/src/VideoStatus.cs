/*
 * Holds a snapshot of playback state that is passed by GetStatus and StatusChanged, with display
 * strings built from its time spans.
 */
using System;

namespace EvlaNix
{
    public class VideoStatus
    {
        public TimeSpan Duration { set; get; }

        public string DurationString
        {
            get
            {
                // Hours appear only from one hour up, so 1:05:30 formats as 01:05:30 while 45
                // minutes 7 seconds formats as 45:07.
                if (Duration >= TimeSpan.FromHours(1))
                {
                    return Duration.ToString("hh\\:mm\\:ss");
                }
                else
                {
                    return Duration.ToString("mm\\:ss");
                }
            }
        }

        public string File { set; get; }

        public string Fullname { set; get; }

        public bool IsPlaying { set; get; }

        public TimeSpan Time { set; get; }

        /// <summary>
        /// Uses the same one-hour rule as DurationString, applied to the current position.
        /// </summary>
        public string TimeString
        {
            get
            {
                if (Time >= TimeSpan.FromHours(1))
                {
                    return Time.ToString("hh\\:mm\\:ss");
                }
                else
                {
                    return Time.ToString("mm\\:ss");
                }
            }
        }

        public double Volume { set; get; }
    }
}

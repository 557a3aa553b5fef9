/*
 * Tests MediaInfoData by swapping its static media-info wrapper for an in-memory fake through
 * reflection, so no native library and no real media content is needed. The fake answers parameter
 * queries from per-file "name=value" lists. The cached static tables are reset so that
 * MediaInfoData rebuilds its parameter lists from the fake.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using EvlaNix;
using MagatheriumTwo.Models;
using Xunit;

namespace Magatherium.Tests
{
    public class MediaInfoDataTests
    {
        /// <summary>Answers for the file last opened, from "name=value" lists per stream kind.</summary>
        sealed class FakeMediaInfo : IMediaInfoWrapper
        {
            /// <summary>
            /// Keyed by the full path passed to Open.
            /// </summary>
            public readonly Dictionary<string, Dictionary<StreamKind, string[]>> Files = new Dictionary<string, Dictionary<StreamKind, string[]>>();
            /// <summary>
            /// Open sets this and Close leaves it as it is, so queries keep answering for the last
            /// opened file.
            /// </summary>
            string _open;

            public int Open(string FileName) { _open = FileName; return 1; }
            public void Close() { }
            public void Dispose() { }

            public string Get(StreamKind StreamKind, int StreamNumber, int Parameter, InfoKind KindOfInfo)
            {
                if (_open == null || !Files[_open].TryGetValue(StreamKind, out var values)) return "";
                // Parameter 0 is a synthetic "Count=" entry equal to the list length plus one, and
                // parameter i maps to values[i-1]. For example, {"Width=1280","Height=720"} gives
                // Count=3, Width at 1 and Height at 2, and any parameter of 3 or more returns "".
                var pairs = new[] { "Count=" + (values.Length + 1) }.Concat(values).ToArray();
                if (Parameter >= pairs.Length) return "";
                var pair = pairs[Parameter].Split('=');
                // InfoKind.Name returns the text before '=', and any other kind returns the text
                // after it.
                return KindOfInfo == InfoKind.Name ? pair[0] : pair[1];
            }
        }

        static FakeMediaInfo UseFakeMediaInfo()
        {
            var fake = new FakeMediaInfo();
            // The three static table fields are nulled so that tables cached by an earlier test
            // are built again against this fake.
            foreach (var name in new[] { "_general", "_video", "_audio" })
                typeof(MediaInfoData).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(MediaInfoData).GetField("mediainfo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, fake);
            return fake;
        }

        static string CreateFile(string name)
        {
            var fullname = Path.Combine(TestFolder.Create(), name);
            File.WriteAllText(fullname, "");
            return fullname;
        }

        [Fact]
        public void AVideoReadAfterAFileWithoutVideoGetsItsFrameSize()
        {
            var audio = CreateFile("song.m4a");
            var video = CreateFile("movie.mp4");
            var fake = UseFakeMediaInfo();
            fake.Files[audio] = new Dictionary<StreamKind, string[]> { [StreamKind.Audio] = new[] { "BitRate=128000" } };
            fake.Files[video] = new Dictionary<StreamKind, string[]> { [StreamKind.Video] = new[] { "Width=1280", "Height=720" } };

            // The audio-only file is opened first on purpose. It has no video list, and the test
            // expects that not to stop the later video file from getting its width.
            using (var first = new MediaInfoData(audio))
            using (var second = new MediaInfoData(video))
            {
                Assert.Equal("1280", second.FrameWidth);
            }
        }

        [Fact]
        public void AspectRatioIsReadTheSameInACommaDecimalCulture()
        {
            var video = CreateFile("movie.mp4");
            var fake = UseFakeMediaInfo();
            fake.Files[video] = new Dictionary<StreamKind, string[]> { [StreamKind.Video] = new[] { "DisplayAspectRatio=1.778" } };
            var culture = CultureInfo.CurrentCulture;
            // German formatting uses a comma as the decimal separator, so "1.778" read with the
            // current culture would be misparsed. The test expects the value to come out as 1.778
            // anyway.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var data = new MediaInfoData(video))
                {
                    Assert.Equal(1.778, data.AspectRate);
                }
            }
            finally
            {
                // Restoring the culture in finally keeps a failed assertion from leaving de-DE set
                // for later tests on this thread.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}

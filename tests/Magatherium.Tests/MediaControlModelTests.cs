/*
 * Exercises MediaControlModel's neighbor lookup in an episode list, its saving of the playback
 * position into a FolderProperty, and its stopping when a path touches what is playing. Each test
 * instance points FolderProperty at the temporary SQLite database first, because the resume test
 * builds FolderProperty objects.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MagatheriumTwo.Models;
using Xunit;

namespace Magatherium.Tests
{
    public class MediaControlModelTests
    {
        public MediaControlModelTests()
        {
            // UseTestDatabase returns early after its first call, so every instance shares one
            // database file.
            TestFolder.UseTestDatabase();
        }

        [Theory]
        [InlineData("02.mp4", 1, "03.mp4")]
        [InlineData("02.mp4", -1, "01.mp4")]
        [InlineData("03.mp4", 1, null)]
        [InlineData("01.mp4", -1, null)]
        [InlineData("other.mp4", 1, null)]
        public void NextAndPreviousFollowTheEpisodeOrder(string current, int step, string expected)
        {
            var files = new[] { "/v/show/01.mp4", "/v/show/02.mp4", "/v/show/03.mp4" };

            // Worked case: "02.mp4" with step -1 should give "/v/show/01.mp4". Stepping past
            // either end, or starting from a file not in the list, is expected to give null rather
            // than wrap around.
            var next = MediaControlModel.GetNeighbor(files, "/v/show/" + current, step);

            Assert.Equal(expected == null ? null : "/v/show/" + expected, next);
        }

        [Fact]
        public void ResumePointIsWrittenIntoThePlayingFoldersProperty()
        {
            var folder = TestFolder.Create();
            var file = Path.Combine(folder, "show 05.mp4");
            var model = new MediaControlModel { NowPlaying = file, Time = TimeSpan.FromSeconds(95) };
            var property = new FolderProperty(folder, () => { });
            var saved = 0;
            model.ResumePointSaved += (s, e) => saved++;

            model.SaveResumePoint(property);
            // This second save targets a fresh folder that does not hold the playing file. The
            // test expects it to leave the first property unchanged and raise no event, so saved
            // stays at 1.
            model.SaveResumePoint(new FolderProperty(TestFolder.Create(), () => { }));

            Assert.Equal(file, property.ResumeFile);
            Assert.Equal(TimeSpan.FromSeconds(95), property.ResumeSpan);
            // LastPlayTime is checked against the clock with a one-minute margin, not for an exact
            // value.
            Assert.True(DateTime.Now - property.LastPlayTime < TimeSpan.FromMinutes(1));
            Assert.Equal(1, saved);
        }

        [Theory]
        [InlineData("/v/show/05.mp4", true)]
        [InlineData("/v/show", true)]
        [InlineData("/v/show/06.mp4", false)]
        [InlineData("/v/sh", false)]
        public async Task StopIfPlayingStopsOnlyForThePlayingFileOrAFolderAboveIt(string path, bool stops)
        {
            var model = new MediaControlModel { NowPlaying = "/v/show/05.mp4" };

            await model.StopIfPlaying(path);

            // "/v/sh" is a string prefix of the playing path but not a folder above it, so it must
            // not stop playback. A stop is expected to set NowPlaying to the empty string, not to
            // null.
            Assert.Equal(stops ? "" : "/v/show/05.mp4", model.NowPlaying);
        }
    }
}

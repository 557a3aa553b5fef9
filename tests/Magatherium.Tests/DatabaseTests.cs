/*
 * Integration tests that run against the test database chosen by TestFolder.UseTestDatabase, which
 * the constructor calls before each test because xUnit builds a fresh instance per test. The
 * folder-property tests edit through the object from FolderPropertyManager.Get, flush, and then
 * read back through a newly constructed FolderProperty, so the asserts never look at the instance
 * that was edited. Two of them set FolderName to null before a flush and restore it for a second
 * flush, checking that earlier or concurrent edits are not lost. The last test round-trips a
 * bookmark row through BookmarkTable.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MagatheriumTwo.BookmarkBar;
using MagatheriumTwo.Models;
using Xunit;

namespace Magatherium.Tests
{
    public class DatabaseTests
    {
        public DatabaseTests()
        {
            TestFolder.UseTestDatabase();
        }

        [Fact]
        public async Task FolderPropertyEditsAreWrittenByTheManagerAndReadBack()
        {
            var folder = TestFolder.Create();
            var property = await FolderPropertyManager.Get(folder);
            property.NgWord = "[HD]";
            property.WikiAddress = "https://example.org/wiki/Show";
            property.ResumeSpan = TimeSpan.FromMinutes(12);
            property.AddSubtitle(1, "始まり");
            property.AddSubtitle(2, "旅立ち");
            await FolderPropertyManager.Flush();

            var read = new FolderProperty(folder, () => { });

            Assert.Equal("[HD]", read.NgWord);
            Assert.Equal("https://example.org/wiki/Show", read.WikiAddress);
            Assert.Equal(TimeSpan.FromMinutes(12), read.ResumeSpan);
            // Both subtitles were added, but only episode 2 is checked.
            Assert.Equal("旅立ち", read.GetSubtitle(2));
        }

        [Fact]
        public async Task AFailedProfileSaveKeepsTheStoredRow()
        {
            var folder = TestFolder.Create();
            var property = await FolderPropertyManager.Get(folder);
            property.NgWord = "[HD]";
            await FolderPropertyManager.Flush();

            property.FolderName = null;
            await FolderPropertyManager.Flush();
            // This reader is built while FolderName is still null, and the test expects it to see
            // the NgWord that the first flush stored.
            var read = new FolderProperty(folder, () => { });
            property.FolderName = "Show";
            await FolderPropertyManager.Flush();

            Assert.Equal("[HD]", read.NgWord);
        }

        [Fact]
        public async Task AnEditRolledBackWithAFailedSaveIsWrittenLater()
        {
            var saved = await FolderPropertyManager.Get(TestFolder.Create());
            var failing = await FolderPropertyManager.Get(TestFolder.Create());
            saved.NgWord = "[HD]";
            // Both entries are pending in the same flush, and one of them has a null FolderName;
            // the assert below expects the NgWord of the other entry to be stored once the second
            // flush has run.
            failing.FolderName = null;
            await FolderPropertyManager.Flush();
            failing.FolderName = "Show";
            await FolderPropertyManager.Flush();

            Assert.Equal("[HD]", new FolderProperty(saved.Folder, () => { }).NgWord);
        }

        [Fact]
        public void BookmarkTableKeepsUpdatesUntilRemoved()
        {
            var fullname = Path.Combine(TestFolder.Create(), "bookmarked");

            BookmarkTable.Update(fullname, "Show", 3);
            try
            {
                var saved = BookmarkTable.Get().Single(x => x.FullName == fullname);
                Assert.Equal("Show", saved.DisplayName);
                Assert.Equal(3, saved.Order);
            }
            finally
            {
                // Removal sits in finally, so a failed assert still takes the row out of the
                // shared bookmark table; the assert after this block then checks that Remove
                // worked.
                BookmarkTable.Remove(fullname);
            }
            Assert.DoesNotContain(BookmarkTable.Get(), x => x.FullName == fullname);
        }
    }
}

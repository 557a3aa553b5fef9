/*
 * Round-trips the static CommonSetting through an XML file and exercises FileOperation's move,
 * rename and directory copy on temporary folders. Settings are global static state, so SettingFile
 * is redirected first to make the save land in a temporary folder.
 */
using System.IO;
using IoLib;
using MagatheriumTwo;
using MagatheriumTwo.Constant;
using Xunit;

namespace Magatherium.Tests
{
    public class SettingAndFileOperationTests
    {
        [Fact]
        public void CommonSettingSavedIsLoadedBack()
        {
            CommonSetting.SettingFile = Path.Combine(TestFolder.Create(), "setting.xml");
            CommonSetting.HomeFolder = "/videos";
            CommonSetting.VideoModule = VIDEO_MODULE.MediaElement;
            CommonSetting.Volume = 42;
            CommonSetting.二重起動禁止 = true;
            CommonSetting.Save();

            // Each field is changed to a different value before Load, so each assertion shows the
            // value came back from the file rather than staying in memory.
            CommonSetting.HomeFolder = "";
            CommonSetting.VideoModule = VIDEO_MODULE.DirectShow;
            CommonSetting.Volume = 0;
            CommonSetting.二重起動禁止 = false;
            CommonSetting.Load();

            Assert.Equal("/videos", CommonSetting.HomeFolder);
            Assert.Equal(VIDEO_MODULE.MediaElement, CommonSetting.VideoModule);
            Assert.Equal(42, CommonSetting.Volume);
            Assert.True(CommonSetting.二重起動禁止);
        }

        [Fact]
        public void FileOperationMovesAndRenamesFilesAndFolders()
        {
            var root = TestFolder.Create();
            var file = Path.Combine(root, "a.mp4");
            var folder = Path.Combine(root, "season");
            var target = Path.Combine(root, "target");
            File.WriteAllText(file, "x");
            Directory.CreateDirectory(Path.Combine(folder, "inner"));
            Directory.CreateDirectory(target);

            // A file and a folder move in one call, and the folder's subfolder moves with it.
            Assert.True(FileOperation.Move(new[] { file, folder }, target));
            Assert.True(File.Exists(Path.Combine(target, "a.mp4")));
            Assert.True(Directory.Exists(Path.Combine(target, "season", "inner")));

            Assert.True(FileOperation.Rename(Path.Combine(target, "a.mp4"), "b.mp4"));
            // Rename takes a bare new name rather than a path, and the item stays in its parent
            // folder.
            Assert.True(FileOperation.Rename(Path.Combine(target, "season"), "season2"));
            Assert.True(File.Exists(Path.Combine(target, "b.mp4")));
            Assert.True(Directory.Exists(Path.Combine(target, "season2", "inner")));
        }

        [Fact]
        public void CopyDirectoryRefusesItselfAndAFolderInside()
        {
            var folder = Path.Combine(TestFolder.Create(), "season");
            Directory.CreateDirectory(Path.Combine(folder, "inner"));

            // Copying a folder into a path inside itself, or onto itself, is expected to throw
            // IOException. The check after these calls expects neither attempt to have added
            // anything to the folder.
            Assert.Throws<IOException>(() => FileOperation.CopyDirectory(folder, Path.Combine(folder, "season")));
            Assert.Throws<IOException>(() => FileOperation.CopyDirectory(folder, folder));
            Assert.Equal(new[] { Path.Combine(folder, "inner") }, Directory.GetFileSystemEntries(folder));

            // A sibling destination is accepted and receives the subfolder.
            FileOperation.CopyDirectory(folder, folder + " - コピー");
            Assert.True(Directory.Exists(Path.Combine(folder + " - コピー", "inner")));
        }

        [Fact]
        public void FileOperationMoveKeepsAnExistingNameAtTheDestination()
        {
            var root = TestFolder.Create();
            var target = Path.Combine(root, "target");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(root, "a.mp4"), "new");
            File.WriteAllText(Path.Combine(target, "a.mp4"), "old");

            // Move is expected to report false when a same-named file already exists at the
            // target. The old target content must stay, and the source file must not be removed.
            Assert.False(FileOperation.Move(new[] { Path.Combine(root, "a.mp4") }, target));
            Assert.Equal("old", File.ReadAllText(Path.Combine(target, "a.mp4")));
            Assert.True(File.Exists(Path.Combine(root, "a.mp4")));
        }
    }
}

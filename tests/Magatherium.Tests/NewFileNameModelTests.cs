/*
 * Tests for NewFileNameModel: reading episode numbers from recorded file names and building "タイトル
 * 第NN話 『サブタイトル』" new names from the folder's FolderProperty.
 */
using System.IO;
using MagatheriumTwo;
using MagatheriumTwo.Models;
using Xunit;
using static MagatheriumTwo.Models.NewFileNameModel;

namespace Magatherium.Tests
{
    public class NewFileNameModelTests
    {
        /// <summary>
        /// A fresh temporary folder per test instance, under which the show folder path is built.
        /// </summary>
        readonly string Root;

        public NewFileNameModelTests()
        {
            // FolderProperty reads its table from SQLite: the test database
            TestFolder.UseTestDatabase();
            Root = TestFolder.Create();
            // SubtitleDecoration is a static setting. The expected names in this class, with the
            // subtitle wrapped in 『』, are written against the value 2.
            CommonSetting.SubtitleDecoration = 2;
        }

        FolderProperty CreateFolder()
        {
            // Subtitles are stored for 1 to 4, 12 and 13 only, so episodes 7 and 8 used below have
            // none stored.
            var fp = new FolderProperty(Path.Combine(Root, "テストアニメ"), () => { });
            fp.SetSubtitle(1, "始まりの朝");
            fp.SetSubtitle(2, "約束");
            fp.SetSubtitle(3, "嵐");
            fp.SetSubtitle(4, "分かれ道");
            fp.SetSubtitle(12, "決戦");
            fp.SetSubtitle(13, "終幕");
            return fp;
        }

        static NewFileNameModel Read(string filename, FolderProperty fp, bool is分割 = false, SUBTITLE_COMMAND command = SUBTITLE_COMMAND.NORMAL)
        {
            bool hasHundred = false;
            // The ref flag for three-digit numbering is discarded here. The folder argument falls
            // back to "" when no property is given.
            return new NewFileNameModel(filename, Path.GetExtension(filename), fp?.Folder ?? "", is分割, command, fp, ref hasHundred);
        }

        [Theory]
        [InlineData("テストアニメ 第1話.mp4", 1, -1, "テストアニメ 第01話 『始まりの朝』")]
        [InlineData("テストアニメ　＃２　[字].mp4", 2, -1, "テストアニメ 第02話 『約束』")]
        [InlineData("[Group] テストアニメ - 12-13 [1080p].mp4", 12, 13, "テストアニメ 第12-13話 『決戦／終幕』")]
        [InlineData("テストアニメ 予告.mp4", -1, -1, "")]
        public void FolderFilesGetTitleNumberAndSubtitle(string filename, double number, double second, string newName)
        {
            var fp = CreateFolder();

            var model = Read(filename, fp);

            Assert.Equal(number, model.EpisodeNumber);
            Assert.Equal(second, model.SecondNumber);
            Assert.Equal(newName, model.NewName);
            // Round trip: reading the produced name back in must give the same name, so applying a
            // rename twice changes nothing more. For the third row, "12-13" is read as a range
            // with subtitles joined by "／", while "1080p" is not taken as an episode number.
            if (newName.Length > 0)
                Assert.Equal(newName, Read(newName + ".mp4", fp).NewName);
        }

        [Theory]
        [InlineData("", 7)]
        [InlineData("テレ東7", 3)]
        public void NgWordsAreRemovedBeforeTheNumberIsRead(string ngWord, double number)
        {
            var fp = CreateFolder();
            fp.NgWord = ngWord;

            // With no NG word, the "7" in "テレ東7" is read first and gives 7. Removing "テレ東7" leaves
            // "03", which gives 3.
            Assert.Equal(number, Read("テストアニメ テレ東7 03.mp4", fp).EpisodeNumber);
        }

        [Theory]
        [InlineData("テストアニメ 第99話.mp4", false, "テストアニメ 第99話", false)]
        [InlineData("テストアニメ 第100話.mp4", false, "テストアニメ 第100話", true)]
        [InlineData("テストアニメ 第5話.mp4", true, "テストアニメ 第005話", false)]
        public void HundredEpisodesUseThreeDigits(string filename, bool 百話, string newName, bool hasHundred)
        {
            var fp = new FolderProperty(Path.Combine(Root, "テストアニメ"), () => { });
            fp.百話 = 百話;
            bool hundred = false;

            // A fresh property has no subtitles, so these names have no 『』 part. Episode 99 stays
            // two digits and leaves the flag false. Episode 100 needs three digits and sets the
            // flag. With 百話 on, even episode 5 is padded to "005".
            var model = new NewFileNameModel(filename, ".mp4", fp.Folder, false, SUBTITLE_COMMAND.NORMAL, fp, ref hundred);

            Assert.Equal(newName, model.NewName);
            Assert.Equal(hasHundred, hundred);
        }

        [Theory]
        [InlineData("テストアニメ 第7話 「嵐の夜」[字].mp4", SUBTITLE_COMMAND.NORMAL, "", "テストアニメ 第07話")]
        [InlineData("テストアニメ 第7話 「嵐の夜」[字].mp4", SUBTITLE_COMMAND.TRIMING, "嵐の夜", "テストアニメ 第07話 『嵐の夜』")]
        [InlineData("テストアニメ 第8話 「その一言」.mp4", SUBTITLE_COMMAND.TRIMING, "その一言", "テストアニメ 第08話 『その一言』")]
        public void TrimingKeepsTheSubtitleOfTheName(string filename, SUBTITLE_COMMAND command, string subtitle, string newName)
        {
            // Episodes 7 and 8 have no stored subtitle. NORMAL drops the 「」 text from the name,
            // while TRIMING takes it as the subtitle and wraps it in 『』. The trailing "[字]" is not
            // included.
            var model = Read(filename, CreateFolder(), command: command);

            Assert.Equal(subtitle, model.SubTitle);
            Assert.Equal(newName, model.NewName);
        }

        [Theory]
        [InlineData("テストアニメ 第4話 前編.mp4", 1.0, "テストアニメ 第04話Part1 『分かれ道』")]
        [InlineData("テストアニメ 第4話 Part2.mp4", 2.0, "テストアニメ 第04話Part2 『分かれ道』")]
        [InlineData("テストアニメ 第4話.mp4", 0.0, "テストアニメ 第04話 『分かれ道』")]
        public void SplitFilesReadTheirPart(string filename, double part, string newName)
        {
            var fp = CreateFolder();

            // With is分割 set, "前編" is expected to read as part 1 and "Part2" as part 2. No marker
            // gives part 0 and no "Part" suffix in the new name.
            var split = Read(filename, fp, is分割: true);

            Assert.Equal((double?)part, split.Part);
            Assert.Equal(newName, split.NewName);
            Assert.Null(Read(filename, fp).Part);
            // Without is分割, Part stays null, but the episode number is still read as 4.
            Assert.Equal(4, Read(filename, fp).EpisodeNumber);
        }

        [Fact]
        public void NoFolderPropertyOrExcludedFolderGivesNoNewName()
        {
            var excluded = CreateFolder();
            excluded.Exclusion = true;

            // Without a property there is no new name. An excluded folder also gets none, although
            // its episode number is still read.
            Assert.Equal("", Read("テストアニメ 第1話.mp4", null).NewName);
            Assert.Equal("", Read("テストアニメ 第1話.mp4", excluded).NewName);
            Assert.Equal(1, Read("テストアニメ 第1話.mp4", excluded).EpisodeNumber);
        }
    }
}

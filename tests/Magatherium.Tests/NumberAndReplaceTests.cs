/*
 * Checks number parsing from ASCII, full-width and kanji numerals, and the find/replace history
 * kept by ReplaceItemCollection.
 */
using System.Linq;
using EvlaNix;
using MagatheriumTwo.Models;
using Xunit;

namespace Magatherium.Tests
{
    public class NumberAndReplaceTests
    {
        [Theory]
        [InlineData("12", 12)]
        [InlineData("１２", 12)]
        [InlineData("１．５", 1.5)]
        [InlineData("十二", 12)]
        [InlineData("二十三", 23)]
        [InlineData("二〇一五", 2015)]
        [InlineData("話", -1)]
        public void MultibyteToNumberReadsAsciiFullWidthAndKanjiNumerals(string text, double expected)
        {
            // "二〇一五" is read digit by digit as 2015, while "二十三" uses 十 as a multiplier to give
            // 23. Text with no numeral gives -1.
            Assert.Equal(expected, MultibyteToNumber.ToDouble(text));
        }

        [Fact]
        public void MultibyteToNumberFindsEachNumberOfATableCell()
        {
            var numbers = MultibyteToNumber.GetNumbers("第十二話・１３話 (14)");

            Assert.Equal(new[] { 12.0, 13, 14 }, numbers.Cast<System.Text.RegularExpressions.Match>().Select(x => MultibyteToNumber.ToDouble(x.Value)));
        }

        [Fact]
        public void ReplaceHistoryKeepsNewestFirstAndMarksWhatTheFolderMatches()
        {
            var history = new ReplaceItemCollection();
            history.UpdateItem("[HD]", "", false);
            history.UpdateItem("_", " ", false);
            // Re-adding "[HD]" updates its replacement and moves it to the front instead of adding
            // a duplicate, so two items remain.
            history.UpdateItem("[HD]", "(HD)", false);

            Assert.Equal(new[] { "[HD]", "_" }, history.Items.Select(x => x.FindString));
            Assert.Equal("(HD)", history.Items[0].ReplaceString);

            history.CheckReplace(new[] { "show_01", "show 02" });

            // Only "_" occurs in the given names, so only the second item is marked.
            Assert.False(history.Items[0].IsMatch);
            Assert.True(history.Items[1].IsMatch);
        }
    }
}

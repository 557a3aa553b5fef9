/*
 * Checks time formatting in VideoStatus and MyTools.FormattingString: minutes and seconds below
 * one hour, with hours added from one hour on.
 */
using System;
using EvlaNix;
using Xunit;

namespace Magatherium.Tests
{
    public class VideoStatusTests
    {
        [Theory]
        [InlineData(125, "02:05")]
        [InlineData(3725, "01:02:05")]
        public void TimeAndDurationStringsSwitchToHoursAtOneHour(int seconds, string expected)
        {
            // 125 s is 2 min 5 s, giving "02:05", and 3725 s is 1 h 2 min 5 s, giving "01:02:05".
            // Time and Duration get the same value so that both strings can be compared to one
            // expected text.
            var status = new VideoStatus { Time = TimeSpan.FromSeconds(seconds), Duration = TimeSpan.FromSeconds(seconds) };

            Assert.Equal(expected, status.TimeString);
            Assert.Equal(expected, status.DurationString);
        }

        [Theory]
        [InlineData(125, "02:05")]
        [InlineData(3725, "01:02:05")]
        public void FormattingStringSeparatesEveryFieldWithAColon(int seconds, string expected)
        {
            Assert.Equal(expected, EvdetecVideoHost.MyTools.FormattingString(TimeSpan.FromSeconds(seconds)));
        }
    }
}

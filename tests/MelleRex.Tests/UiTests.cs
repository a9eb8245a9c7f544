/*
 * Checks Ui's byte-size and duration text against fixed cases, including the edges where the unit
 * changes.
 */
using System;
using MideRen;
using Xunit;

namespace MelleRex.Tests
{
    public class UiTests
    {
        /// <summary>
        /// 1024 bytes gives "1.0 KB" but 10240 gives "10 KB", so a decimal shows only below ten
        /// units. 1024^5 bytes stays "1024 TB", so TB is the largest unit.
        /// </summary>
        [Theory]
        [InlineData(1023L, "1023 B")]
        [InlineData(1024L, "1.0 KB")]
        [InlineData(10240L, "10 KB")]
        [InlineData(5000000000L, "4.7 GB")]
        [InlineData(1125899906842624L, "1024 TB")]
        public void SizePicksUnitAndDecimals(long bytes, string text)
        {
            Assert.Equal(text, Ui.Size(bytes));
        }

        [Theory]
        [InlineData(59, "59초")]
        [InlineData(60, "1분 0초")]
        [InlineData(3599, "59분 59초")]
        [InlineData(3725, "1시간 2분")]
        [InlineData(86399, "23시간 59분")]
        [InlineData(90061, "1일 1시간")]
        public void FormatDurationShowsTwoLargestUnits(int seconds, string text)
        {
            Assert.Equal(text, Ui.FormatDuration(TimeSpan.FromSeconds(seconds)));
        }
    }
}

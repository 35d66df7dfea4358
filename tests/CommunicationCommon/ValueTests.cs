/*
 * Tests that TimeScheduleValue equality includes the timestamp. Two values with the same id and
 * frames, read an hour apart, match only through EqualsIgnoreTimestamp, while == holds once the
 * timestamp also matches.
 */
using System;
using Communication.Common.Api.Requests;
using Communication.Common.Values.Concrete;
using Xunit;

namespace Visualization.Tests.CommunicationCommon
{
    public class ValueTests
    {
        [Fact]
        public void TimeSchedulesReadAtDifferentTimesAreEqualOnlyIgnoringTheTimestamp()
        {
            var frames = new AbstractTimeFrame[] { new TimeFrameLegacy(360, 1320, true) };
            var first = new TimeScheduleValue("ts", new DateTime(2024, 1, 1, 8, 0, 0), frames, true);
            var later = new TimeScheduleValue("ts", new DateTime(2024, 1, 1, 9, 0, 0), frames, true);

            Assert.True(first.EqualsIgnoreTimestamp(later));
            Assert.False(first.Equals(later));
            Assert.False(first == later);
            Assert.True(first == new TimeScheduleValue("ts", first.Timestamp, frames, true));
        }
    }
}

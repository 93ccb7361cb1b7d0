/*
 * Checks ClockSync's offset and round trip between PC and box clocks. Each Add takes a send time,
 * a receive time and the box's time. The sample with the lowest round trip is kept, but only
 * within a window of recent samples.
 */
using PC2TV.Core;
using Xunit;

namespace PC2TV.Tests;

public class ClockSyncTests
{
    [Fact]
    public void TheLowestRoundTripSetsTheOffset()
    {
        var clock = new ClockSync();
        // Round trip 1040 - 1000 = 40, and offset 5020 - (1000 + 40 / 2) = 4000. The second sample
        // has a round trip of 400 and an offset of 4300, so it loses.
        clock.Add(1000, 1040, 5020);
        clock.Add(2000, 2400, 6500);
        Assert.Equal(4000, clock.Offset);
        Assert.Equal(40, clock.Rtt);
        Assert.Equal(5000, clock.ToBox(1000));
        Assert.Equal(1000, clock.ToPc(5000));
    }

    [Fact]
    public void ImpossibleRoundTripsAreIgnoredAndOldSamplesExpire()
    {
        var clock = new ClockSync();
        // A reply before its request (a negative round trip) and a 2500 ms round trip are both
        // dropped, so no sample is held.
        clock.Add(1000, 990, 9000);
        clock.Add(1000, 3500, 9000);
        Assert.False(clock.HasSample);
        // Round trip 10 and offset 5005 - 1005 = 4000, the best sample so far.
        clock.Add(1000, 1010, 5005);
        // Twelve later samples push the best one out of the window.
        for (var i = 0; i < 12; i++) clock.Add(2000, 2040, 7020);
        // Each later sample has a round trip of 40 and an offset of 7020 - 2020 = 5000.
        Assert.Equal((40, 5000), (clock.Rtt, clock.Offset));
    }
}

/*
 * Estimates the offset between the box clock and the PC clock from ping round trips, and converts
 * timestamps between the two clocks.
 */
namespace PC2TV.Core;

/// <summary>NTP-style estimate of the box clock vs PC clock from ping/pong.</summary>
public sealed class ClockSync {
    readonly List<(long Rtt, long Offset)> samples = [];

    // the lowest-rtt sample of the window wins: a pong delayed in the network is
    // assumed symmetric and skews both hand clocks equally
    public long Offset { get; private set; }
    public long Rtt { get; private set; }
    public int Samples => samples.Count;
    public bool HasSample => samples.Count > 0;

    public void Add(long sentPc, long receivedPc, long boxTime) {
        var rtt = receivedPc - sentPc;
        if (rtt < 0 || rtt > 2000) return;
        // For example, sent 1000, received 1040 and box 5020 give an rtt of 40 and an offset of
        // 5020 - 1020 = 4000, so ToBox(1000) is 5000. Round trips below 0 or above 2000 are
        // ignored, and the window keeps the last 12 samples.
        samples.Add((rtt, boxTime - (sentPc + rtt / 2)));
        if (samples.Count > 12) samples.RemoveAt(0);
        var best = samples.MinBy(s => s.Rtt);
        Rtt = best.Rtt;
        Offset = best.Offset;
    }

    /// <summary>
    /// Clears the window but leaves Offset and Rtt at their last values.
    /// </summary>
    public void Reset() => samples.Clear();
    public long ToBox(long pc) => pc + Offset;
    public long ToPc(long box) => box - Offset;
}

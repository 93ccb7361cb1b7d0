/*
 * Holds everything the group knows about one receiver: its connection client, its clock estimate,
 * its last reported playback state, and the sync bookkeeping that Group reads and writes. Group
 * sets the internal fields, while the box only forwards sends and disposal to its client.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace PC2TV.Core;

public sealed class Box : IDisposable
{
    public TvDevice Device { get; internal set; }
    public string Name { get; internal set; }
    public JsonObject Caps { get; internal set; }
    public int? MaxHeight { get; internal set; }
    public JsonObject State { get; internal set; }
    public bool IsConnected => Client.IsConnected;
    public string Lang { get; internal set; } = "ru";

    public TvClient Client { get; } = new();
    public ClockSync Clock { get; } = new();
    /// Pings awaiting a reply. Replies are matched by id, not order, because a
    /// pong's arrival time must pair with its own departure time.
    internal readonly Dictionary<long, long> Pings = new();
    /// <summary>
    /// PC time of the last ping sent; Tick compares it with the ping interval.
    /// </summary>
    internal long LastPingPc;
    /// <summary>
    /// PC arrival time of State, used to extrapolate position when the clock has no sample.
    /// </summary>
    internal long StateReceivedPc;
    internal double Speed = 1;
    /// <summary>
    /// Smoothed position error in ms against the group timeline; null when unmeasured.
    /// </summary>
    internal double? Drift;
    /// <summary>
    /// Drift is not measured before this PC time.
    /// </summary>
    internal long SettledAfterPc;
    /// <summary>
    /// Set on connect so that the first state report decides whether to rejoin.
    /// </summary>
    internal bool CheckJoin;
    /// Already watched the file this group is ending; don't rejoin it.
    internal bool Closed;
    /// Server-side hold injected for a late joiner; starts short and grows while
    /// frames keep missing the mark (a slow box decodes later, not earlier).
    internal long ResyncLead = 3000;
    /// Non-zero while this box is mid-rejoin; its ready is for that seq, not ours.
    internal int ResyncSeq;
    internal long ResyncPosition;
    /// <summary>
    /// Kept so that Release can detach these exact delegate instances.
    /// </summary>
    internal System.Action<JsonObject, long> OnClientMessage;
    internal System.Action<bool> OnClientConnection;

    public Box(TvDevice device)
    {
        Device = device;
        Name = device.Name;
    }

    /// <summary>
    /// Rounded to whole milliseconds, e.g. 12.6 gives 13.
    /// </summary>
    public int? DriftMs => Drift is { } d ? (int)Math.Round(d) : null;
    public void Send(JsonObject message) => Client.Send(message);
    public void Dispose() => Client.Dispose();
}

/*
 * Keeps receivers on one shared timeline: position basePosition at PC time basePc, advancing with
 * the PC clock while masterPlaying. A group of one only forwards commands. With two or more, a
 * load or seek becomes an Op that waits for a ready with the matching seq from every box, or for a
 * deadline, and then starts all boxes at one clock-timed moment. Client events and the 500 ms Tick
 * are marshalled through post; Tick pings boxes to feed their ClockSync and times out ops. Each
 * state report drives drift measurement, which nudges the rate or triggers a timed resync, and
 * late or foreign boxes rejoin through the same timed path.
 */
using System.Text.Json.Nodes;

namespace PC2TV.Core;

/// Keeps several receivers showing the same thing. A group of one behaves
/// as before. Group is independent of any UI; the caller pumps its callbacks
/// onto the main thread and calls Dispose.
public sealed class Group : IDisposable
{
    /// <summary>
    /// Optional per-box rewrite of outgoing media messages; Own sends the original when this is
    /// unset or returns null.
    /// </summary>
    public Func<Box, JsonObject, JsonObject> ForBox { get; set; }

    private JsonObject Own(Box b, JsonObject message) => ForBox?.Invoke(b, message) ?? message;

    public IReadOnlyList<Box> Boxes => boxes;
    /// <summary>
    /// Null only when the group has no boxes.
    /// </summary>
    public Box Primary
    {
        get
        {
            // The first connected member with a state; otherwise one that is connected.
            var best = boxes.FirstOrDefault(b => b.IsConnected && b.State != null);
            return best ?? boxes.FirstOrDefault(b => b.IsConnected) ?? boxes.FirstOrDefault();
        }
    }
    public string MediaId { get; private set; }
    /// <summary>
    /// True for two or more members, whether or not anything is loaded.
    /// </summary>
    public bool Synced => boxes.Count > 1;

    public int? MaxDriftMs
    {
        get
        {
            // Null when single, paused or mid-op; otherwise the largest absolute drift among
            // playing boxes, e.g. drifts of -40 and 25 give 40.
            if (!Synced || !masterPlaying || op != null) return null;
            var values = boxes.Where(b => b.State != null && Protocol.Str(b.State, "state") == "playing" && b.DriftMs != null)
                              .Select(b => Math.Abs(b.DriftMs!.Value)).ToList();
            return values.Count > 0 ? values.Max() : null;
        }
    }

    public event Action<Box, JsonObject> Message;
    public event Action<Box> Connected;
    public event Action Changed;
    /// A voice phrase in the operator's language (hotkeys express movie time).
    public event Action<string> Hint;
    /// <summary>
    /// Announces a remote request to every other box in its own language, and to the operator
    /// through Hint; the requester gets no hint.
    /// </summary>
    private void Announce(Box from, string key, string time)
    {
        foreach (var b in boxes.Where(b => b != from))
            b.Send(new JsonObject { ["type"] = "hint", ["text"] = from.Name + ": " + Loc.In(b.Lang, key, time) });
        Hint?.Invoke(from.Name + ": " + Loc.In(Loc.Lang, key, time));
    }

    private readonly List<Box> boxes = new();
    /// <summary>
    /// Client events and Tick all run through this, so their handlers touch group state on the
    /// caller's chosen thread.
    /// </summary>
    private readonly Action<Action> post;
    private readonly System.Threading.Timer timer;
    private long pingId;
    /// <summary>
    /// Incremented for every synced load, seek and resync; ready replies are matched against it.
    /// </summary>
    private int seq;
    private JsonObject load;
    /// <summary>
    /// With basePosition and basePc this forms the timeline that Expected extrapolates.
    /// </summary>
    private bool masterPlaying;
    private long basePosition;
    private long basePc;
    /// <summary>
    /// Pending load or seek; while set, Play and Pause only change its Play flag.
    /// </summary>
    private Op op;

    public Group(Action<Action> post)
    {
        this.post = post;
        // First tick after 500 ms, then every 500 ms; the tick is posted rather than run on the
        // timer thread.
        timer = new System.Threading.Timer(_ => post(Tick), null, 500, 500);
    }

    public Box Add(TvDevice device)
    {
        var box = new Box(device);
        Attach(box);
        // Adopt the existing timeline before the new box's first ping, or that ping
        // would mistake a still-loading box for one already showing the film.
        if (boxes.Count == 1 && load != null) AdoptTimeline(boxes[0]);
        boxes.Add(box);
        box.Client.Connect(device);
        // The new box is not connected yet; OnConnection sends membership again once it is.
        SendMembership();
        Changed?.Invoke();
        return box;
    }

    /// <summary>
    /// Unlike Add, takes a box that already has a client and does not reconnect it; if it is
    /// connected and the group is synced, it joins the current media at once.
    /// </summary>
    public void Adopt(Box box)
    {
        Attach(box);
        if (boxes.Count == 1 && load != null) AdoptTimeline(boxes[0]);
        boxes.Add(box);
        SendMembership();
        if (Synced && box.IsConnected) Join(box);
        Changed?.Invoke();
    }

    public void Release(Box box)
    {
        box.Client.Message -= box.OnClientMessage;
        box.Client.ConnectionChanged -= box.OnClientConnection;
        // Let a box mid-rejoin and one the op is waiting on carry on alone; left
        // in either list, the op never completes and resync only handles the other.
        if (box.ResyncSeq != 0 || (op?.Waiting.Contains(box) ?? false))
        {
            // Only when the group is or was about to be playing; it starts immediately from the
            // op's target or the current timeline position.
            if (op?.Play ?? masterPlaying)
                box.Send(new JsonObject { ["type"] = "start",
                                          ["positionMs"] = op?.Position ?? Expected(Protocol.NowMs), ["delayMs"] = 0 });
        }
        boxes.Remove(box);
        StopWaitingFor(box);
        box.ResyncSeq = 0;
        NormalSpeed(box);
        OwnPace();
        SendMembership();
        Changed?.Invoke();
    }

    /// The last member to leave takes its sync settings with it - a device that
    /// reconnects alone must not keep running slowed down, still corrected.
    private void OwnPace()
    {
        if (Synced) return;
        foreach (var b in boxes) NormalSpeed(b);
    }

    private static void NormalSpeed(Box b)
    {
        // A rate command is sent only when the box was actually off 1; the drift estimate is
        // dropped either way.
        if (b.Speed != 1) b.Send(new JsonObject { ["type"] = "rate", ["speed"] = 1.0 });
        b.Speed = 1;
        b.Drift = null;
    }

    /// Detached handlers keep queuing their closure long after Release - thousands
    /// of spent closures ahead of Current would each cost a millisecond.
    private void Attach(Box box)
    {
        // Stored on the box so that Release can detach these instances; OnMessage and OnConnection
        // also ignore boxes no longer listed.
        box.OnClientMessage = (m, received) => post(() => OnMessage(box, m, received));
        box.OnClientConnection = connected => post(() => OnConnection(box, connected));
        box.Client.Message += box.OnClientMessage;
        box.Client.ConnectionChanged += box.OnClientConnection;
    }

    /// <summary>
    /// Unlike Release, stops the box and disposes it; its handlers stay attached but are ignored
    /// once it leaves the list.
    /// </summary>
    public void Remove(Box box)
    {
        if (box.State != null) box.Send(Protocol.Command("stop"));
        boxes.Remove(box);
        StopWaitingFor(box);
        // Dispose after the client has had time to send the stop.
        Task.Delay(300).ContinueWith(_ => box.Dispose());
        OwnPace();
        SendMembership();
        Changed?.Invoke();
    }

    /// The currently loaded media; null when nothing is showing. This is what a
    /// newly added member joins to.
    public JsonObject Current => load;

    /// Takes the current media over from another group without reloading it.
    public void Continue(JsonObject message)
    {
        // Nothing is sent and basePosition is kept, so the timeline reads frozen at its last
        // position.
        load = message;
        MediaId = Protocol.Str(message, "mediaId");
        op = null;
        masterPlaying = false;
    }

    public void Move(Box box, TvDevice device)
    {
        // The reconnect later raises OnConnection, which sets CheckJoin to recheck what the box is
        // showing.
        box.Device = device;
        box.Client.Connect(device);
    }

    public void Load(JsonObject message)
    {
        load = message;
        MediaId = Protocol.Str(message, "mediaId");
        op = null;
        // Every member starts from scratch: no state, normal speed, no pending rejoin.
        foreach (var b in boxes) Reset(b);
        var startMs = Protocol.Long(message, "startMs");

        if (!Synced)
        {
            // One target: hand it the media untouched, exactly as a direct
            // connection would.
            masterPlaying = false;
            basePosition = startMs;
            basePc = Protocol.NowMs;
            foreach (var b in boxes) b.Send(Own(b, Protocol.Clone(message)));
            return;
        }

        masterPlaying = false;
        basePosition = startMs;
        basePc = Protocol.NowMs;

        // Waits up to 25 s for a ready with this seq from every connected box, then starts all at
        // startMs, since Play is true. A box connecting later is reached through CheckJoin.
        var id = ++seq;
        var reachable = boxes.Where(b => b.IsConnected).ToList();
        op = new Op
        {
            Seq = id,
            Position = startMs,
            Play = true,
            Waiting = reachable.ToHashSet(),
            Deadline = Protocol.NowMs + 25000,
        };
        foreach (var b in reachable)
            b.Send(Own(b, LoadFor(startMs, id)));
    }

    /// Reloads one switched-aside box at a position, grouped or not.
    public void Reload(Box b, long positionMs)
    {
        if (load == null || !boxes.Contains(b)) return;
        if (Synced) { Join(b); return; }
        Reset(b);
        var message = Protocol.Clone(load);
        message["startMs"] = positionMs;
        b.Send(Own(b, message));
    }

    /// Plays everywhere. During a load this only queues it, so that every
    /// receiver can begin together when the last one reports ready.
    public void Play()
    {
        if (!Synced) { SendAll(Protocol.Command("play")); return; }
        if (op != null) { op.Play = true; return; }
        // Already playing or nothing loaded: nothing to do; otherwise it starts from the frozen
        // basePosition.
        if (masterPlaying || load == null) return;
        // After the end it starts again from the top.
        StartAll(AllEnded ? 0 : basePosition, null);
    }

    public void Pause()
    {
        if (!Synced) { SendAll(Protocol.Command("pause")); return; }
        if (op != null) { op.Play = false; return; }
        if (!masterPlaying) return;
        // Freezes 100 ms ahead of now, e.g. 60000 becomes 60100. No op is created, so the readies
        // that follow match nothing and OnReady ignores them while paused.
        var position = Math.Max(0, Expected(Protocol.NowMs + 100));
        masterPlaying = false;
        basePosition = position;
        basePc = Protocol.NowMs;
        var id = ++seq;
        foreach (var b in Active)
        {
            b.ResyncSeq = 0;    // a waiting rejoiner must not hold play for everyone
            b.Send(SyncSeek(position, id));
        }
    }

    public void Toggle()
    {
        if (!Synced) { SendAll(Protocol.Command("toggle")); return; }
        // Decides from the intended state, so a toggle during a pending load flips its Play flag.
        if (op?.Play ?? masterPlaying) Pause();
        else Play();
    }

    /// Where the group is going: while a load is still pending the callers must
    /// decide from this, not from what the settled pair says.
    public bool WillPlay => op?.Play ?? masterPlaying;

    public void SeekTo(long position)
    {
        if (!Synced) { SendAll(new JsonObject { ["type"] = "seek", ["positionMs"] = position }); return; }
        if (load == null) return;
        // One fan-out per call: re-seeking an in-flight seek would hand every
        // box a fresh seq and let their answers cross.
        var wasPlaying = op?.Play ?? masterPlaying;
        position = Math.Max(0, position);
        masterPlaying = false;
        basePosition = position;
        basePc = Protocol.NowMs;
        var id = ++seq;
        // Only boxes that have reported state are waited on; a box still loading is left to its
        // own join path.
        var active = Active.ToList();
        // Before any box has reported, as right after a load, the pending op takes the new
        // position: the loading boxes' readies still complete it, and a new op would wait on none.
        if (active.Count == 0 && op != null) { op.Position = position; return; }
        op = new Op
        {
            Seq = id,
            Position = position,
            Play = wasPlaying,
            Waiting = active.ToHashSet(),
            Deadline = Protocol.NowMs + 10000,
        };
        foreach (var b in active)
        {
            b.ResyncSeq = 0;    // a rejoiner mid-flight holding play would stall the seek
            b.Send(SyncSeek(position, id));
        }
        // With nobody to wait for, it completes now rather than at the deadline.
        if (active.Count == 0) CompleteOp();
    }

    public void SeekBy(long delta)
    {
        if (!Synced) { SendAll(new JsonObject { ["type"] = "seekBy", ["deltaMs"] = delta }); return; }
        // Relative to the group clock, e.g. 90000 with +10000 seeks to 100000; a negative result
        // is clamped to 0 by SeekTo.
        SeekTo(Expected(Protocol.NowMs) + delta);
    }

    public void Stop()
    {
        SendAll(Protocol.Command("stop"));
        op = null;
        masterPlaying = false;
        // With load null, Play, Join and Resync do nothing until the next Load or Continue.
        load = null;
    }

    /// Fan-out of an unsynced control. Each receiver handles it itself and
    /// answers with its own play state, which a group of one cannot do.
    public void SendAll(JsonObject message)
    {
        foreach (var b in boxes) b.Send(Protocol.Clone(message));
    }

    public long PositionMs
    {
        get
        {
            if (!Synced)
            {
                var b = Primary;
                // A lone box is read from its own report; a group uses the shared timeline, which
                // differs from each box by its drift.
                return b?.State == null ? 0 : Position(b, Protocol.NowMs);
            }
            return Expected(Protocol.NowMs);
        }
    }

    /// <summary>
    /// Boxes that can be commanded: connected and showing the current media.
    /// </summary>
    private IEnumerable<Box> Active => boxes.Where(b => b.IsConnected && b.State != null);

    /// <summary>Every box showing the current media has reported its end.</summary>
    private bool AllEnded => Active.Any() && Active.All(b => Protocol.Str(b.State, "state") == "ended");

    /// <summary>
    /// Before basePc, as with a start scheduled ahead, it stays at basePosition. With base 5000 at
    /// PC 1000, PC 1500 gives 5500 and PC 900 gives 5000.
    /// </summary>
    private long Expected(long pc)
    {
        if (!masterPlaying) return basePosition;
        return basePosition + Math.Max(0, pc - basePc);
    }

    /// <summary>
    /// Extrapolates the box's last report at its own speed, e.g. 10000 ms reported at PC 2000 with
    /// speed 1.02 reads 10102 at PC 2100. The report time is sampledAt converted by ClockSync, or
    /// the arrival time when there is no clock sample.
    /// </summary>
    private static long Position(Box b, long pc)
    {
        var s = b.State;
        var reported = Protocol.Long(s, "positionMs");
        if (Protocol.Str(s, "state") != "playing") return reported;
        var reportedAtPc = b.Clock.HasSample ? b.Clock.ToPc(Protocol.Long(s, "sampledAt")) : b.StateReceivedPc;
        return reported + (long)((pc - reportedAtPc) * Protocol.Double(s, "speed", 1));
    }

    /// <summary>
    /// The copy carries the seq that OnReady will match the reply against.
    /// </summary>
    private JsonObject LoadFor(long startMs, int seq)
    {
        var message = Protocol.Clone(load);
        message["startMs"] = startMs;
        message["sync"] = true;
        message["seq"] = seq;
        return message;
    }

    private static JsonObject SyncSeek(long position, int seq)
    {
        return new JsonObject { ["type"] = "syncSeek", ["positionMs"] = position, ["seq"] = seq };
    }

    private static void Reset(Box b)
    {
        b.State = null;
        b.Closed = false;
        b.Speed = 1;
        b.Drift = null;
        b.ResyncSeq = 0;
        // 3000 ms is the normal resync lead; a join raises it to 6000.
        b.ResyncLead = 3000;
    }

    /// Adopts the timeline of a connected device that is showing a file on its
    /// own, so a newcomer joins without reloading it. Anything not yet showing is
    /// reset and handled by the normal join path.
    private void AdoptTimeline(Box b)
    {
        var now = Protocol.NowMs;
        basePc = now;
        if (b.State == null)
        {
            masterPlaying = false;
            basePosition = load == null ? 0 : Protocol.Long(load, "startMs");
            return;
        }
        // The newcomer inherits the lone box's extrapolated position and play state as the
        // group's.
        basePosition = Position(b, now);
        masterPlaying = Protocol.Str(b.State, "state") == "playing";
        b.SettledAfterPc = now + 2500;  // just adopted; measure after it has settled
    }

    private void StartAll(long position, HashSet<Box> skip)
    {
        var targets = Active.Where(b => skip == null || !skip.Contains(b)).ToList();
        // Covers the slowest round trip plus a 350 ms margin, e.g. RTTs of 40 and 120 give 470 ms.
        // Skip excludes boxes that never reported ready.
        var delay = 350 + (targets.Count == 0 ? 0 : targets.Max(b => b.Clock.Rtt));
        var pcTime = Protocol.NowMs + delay;

        masterPlaying = true;
        basePosition = position;
        basePc = pcTime;

        foreach (var b in targets) Start(b, pcTime, position, delay);
    }

    private static void Start(Box b, long pcTime, long position, long delay)
    {
        b.Speed = 1;
        b.Drift = null;
        // Drift is not measured until 2.5 s after the start.
        b.SettledAfterPc = pcTime + 2500;
        var message = new JsonObject { ["type"] = "start", ["positionMs"] = position, ["delayMs"] = delay };
        // With a clock sample the box gets the moment in its own clock; otherwise it has only
        // delayMs.
        if (b.Clock.HasSample) message["atMs"] = b.Clock.ToBox(pcTime);
        b.Send(message);
    }

    private void CompleteOp()
    {
        // Runs on the last ready or on Tick's deadline; boxes still in Waiting are left out of the
        // start.
        var op = this.op;
        this.op = null;
        if (op.Play) StartAll(op.Position, op.Waiting);
        else
        {
            // Everybody that kept up is frozen at the same position; a late
            // joiner seeks to it when it reports, the same way a pause does.
            masterPlaying = false;
            basePosition = op.Position;
            basePc = Protocol.NowMs;
        }
    }

    /// <summary>
    /// A box that leaves or drops is no longer waited on; the op goes on without it, and starts at
    /// once if it was waiting for that box alone.
    /// </summary>
    private void StopWaitingFor(Box b)
    {
        if (op != null && op.Waiting.Remove(b) && op.Waiting.Count == 0) CompleteOp();
    }

    public void Rejoin(Box b)
    {
        if (boxes.Contains(b) && b.IsConnected) Join(b);
    }

    private void Join(Box b)
    {
        if (load == null) return;
        Reset(b);

        if (!Synced) { b.Send(Own(b, Protocol.Clone(load))); return; }

        if (op != null)
        {
            // Let the current load decide it; it now waits for this box too.
            op.Waiting.Add(b);
            b.Send(Own(b, LoadFor(op.Position, op.Seq)));
            return;
        }

        // When the group is paused, the box is loaded at the frozen position under a new seq. Its
        // ready then finds no op and no play, so nothing more happens.
        if (!masterPlaying)
        {
            b.Send(Own(b, LoadFor(basePosition, ++seq)));
            return;
        }

        // Timed to land on the clock: file and buffering both make an untimed
        // start depend on how fast that one box is.
        var id = ++seq;
        // E.g. with the timeline at 120000 the box loads at 126000, and FinishResync starts it
        // when the timeline reaches that position.
        b.ResyncSeq = id;
        b.ResyncLead = 6000;
        b.ResyncPosition = Expected(Protocol.NowMs + b.ResyncLead);
        b.Send(Own(b, LoadFor(b.ResyncPosition, id)));
    }

    /// Timed like the join: a plain seek lands wherever the box's file and
    /// buffering put it, which differ from the group's by however long they do.
    private void Resync(Box b)
    {
        if (load == null) return;
        var id = ++seq;
        b.ResyncSeq = id;
        // Uses the lead FinishResync may have grown, whereas Join starts at 6000.
        b.ResyncPosition = Expected(Protocol.NowMs + b.ResyncLead);
        b.Drift = null;
        b.Speed = 1;
        b.Send(SyncSeek(b.ResyncPosition, id));
    }

    private void FinishResync(Box b)
    {
        b.ResyncSeq = 0;
        if (!masterPlaying)
        {
            // The group paused meanwhile, so the box is aligned to the frozen position instead.
            b.Send(SyncSeek(basePosition, ++seq));
            return;
        }
        // PC time when the timeline reaches the loaded position, e.g. base 100000 at PC 50000 and
        // target 106000 give PC 56000.
        var pcAt = basePc + (b.ResyncPosition - basePosition);
        var now = Protocol.NowMs;
        // A box that rejoined with no lead to spare can only be late; try again
        // with a longer lead.
        if (pcAt - now < 150 + b.Clock.Rtt)
        {
            // The lead grows 3000, 6000, 12000, then is capped at 20000.
            b.ResyncLead = Math.Min(b.ResyncLead * 2, 20000);
            Resync(b);
            return;
        }
        b.ResyncLead = 3000;
        Start(b, pcAt, b.ResyncPosition, pcAt - now);
    }

    private void CheckDrift(Box b)
    {
        var s = b.State;
        var now = Protocol.NowMs;
        // Outside steady synced play, drift is treated as unknown, not zero.
        if (!Synced || !masterPlaying || op != null || b.ResyncSeq != 0)
        {
            b.Drift = null;
            return;
        }
        if (now < b.SettledAfterPc || Protocol.Str(s, "state") != "playing") return;
        if (!b.Clock.HasSample) return;

        var measured = Position(b, now) - Expected(now);
        // Exponential smoothing, e.g. a previous 100 and a new 50 give 80.
        b.Drift = b.Drift is { } d ? d * 0.6 + measured * 0.4 : measured;
        var drift = b.Drift.Value;
        var passthrough = Protocol.Bool(s, "passthrough");

        // A single sample over 700 ms off, or smoothed drift over 200 ms under passthrough,
        // resyncs instead of nudging.
        if (Math.Abs(measured) > 700 || (passthrough && Math.Abs(drift) > 200))
        {
            Resync(b);
            return;
        }
        if (passthrough) return;    // no rate control against a native player

        // A rate proportional to drift, e.g. 60 ms ahead gives 0.98, clamped to ±3 %; below 20 ms
        // it returns to 1.
        var speed = Math.Abs(drift) < 20 ? 1 : Math.Clamp(1 - drift / 3000, 0.97, 1.03);
        // Changes under 0.004 are skipped, but a return to exactly 1 is always sent.
        if (Math.Abs(speed - b.Speed) < 0.004 && !(speed == 1 && b.Speed != 1)) return;
        b.Speed = speed;
        b.Send(new JsonObject { ["type"] = "rate", ["speed"] = Math.Round(speed, 3) });
    }

    private void OnConnection(Box b, bool connected)
    {
        if (!boxes.Contains(b)) return;
        if (connected)
        {
            // Clock samples and outstanding pings from before the connection are discarded; the
            // ping below starts fresh samples.
            b.Clock.Reset();
            b.Pings.Clear();
            b.CheckJoin = load != null && !b.Closed;
            SendMembership();
            Ping(b, Protocol.NowMs);
            Connected?.Invoke(b);
        }
        else
        {
            // A disconnected box leaves Active and is no longer waited on.
            b.State = null;
            StopWaitingFor(b);
        }
        Changed?.Invoke();
    }

    private void OnMessage(Box b, JsonObject m, long received)
    {
        if (!boxes.Contains(b)) return;
        switch (Protocol.Str(m, "type"))
        {
            case "pong":
                // Pongs whose id was never sent or was evicted are dropped.
                if (b.Pings.Remove(Protocol.Long(m, "id"), out var sent))
                    b.Clock.Add(sent, received, Protocol.Long(m, "tv"));
                return;
            case "welcome":
            {
                var name = Protocol.Str(m, "name");
                if (!string.IsNullOrEmpty(name)) b.Name = name;
                b.Caps = m["caps"] as JsonObject;
                var lang = Protocol.Str(m, "lang");
                b.Lang = !string.IsNullOrEmpty(lang) ? Loc.Pick(lang) : "ru";
                var height = (int)Protocol.Long(m, "maxHeight");
                b.MaxHeight = height > 0 ? height : null;
                SendMembership();
                break;
            }
            case "limits":
            {
                var height = (int)Protocol.Long(m, "maxHeight");
                b.MaxHeight = height > 0 ? height : null;
                break;
            }
            case "state":
                OnState(b, m, received);
                break;
            case "ready":
                // Readies for other media are ignored, as are stale ones.
                if (Protocol.Str(m, "mediaId") == MediaId) OnReady(b, (int)Protocol.Long(m, "seq"));
                return;
            // Only when synced; a lone box's requests fall through to Message.
            case "request" when Synced && Protocol.Str(m, "action") is "play" or "pause" or "toggle" or "seek":
                if (Protocol.Str(m, "mediaId") == MediaId) OnRequest(b, m);
                return;
        }
        Message?.Invoke(b, m);
    }

    private void OnState(Box b, JsonObject m, long received)
    {
        var media = Protocol.Str(m, "mediaId");
        if (b.CheckJoin)
        {
            b.CheckJoin = false;
            // On the first state after connecting, a box showing other media is loaded into the
            // group.
            if (load != null && media != MediaId) Join(b);
        }
        // A box that had the group's media and now reports other media is marked Closed, so the
        // next connect does not rejoin it.
        if (b.State != null && media != MediaId) b.Closed = true;
        b.State = media != null && media == MediaId ? m : null;
        b.StateReceivedPc = received;
        if (b.State != null) CheckDrift(b);
        // Once every box has ended, the timeline stops where they did instead of running on; a
        // report from before a start's moment still tells of the end before it.
        if (Synced && masterPlaying && op == null && received >= basePc && AllEnded)
        {
            masterPlaying = false;
            basePosition = Protocol.Long(m, "positionMs");
            basePc = Protocol.NowMs;
        }
    }

    private void OnReady(Box b, int s)
    {
        if (op != null && s == op.Seq)
        {
            op.Waiting.Remove(b);
            if (op.Waiting.Count == 0) CompleteOp();
            return;
        }
        // A rejoin started behind the master held rate and is still waiting.
        if (s != 0 && s == b.ResyncSeq) { FinishResync(b); return; }
        // Any other ready while the group plays, such as one for a load sent while paused, is
        // realigned by a timed resync.
        if (masterPlaying && op == null && b.State != null) Resync(b);
    }

    private void OnRequest(Box from, JsonObject m)
    {
        string key;
        string time = "";
        switch (Protocol.Str(m, "action"))
        {
            case "play":
                Play();
                key = "Sync.Play";
                break;
            case "pause":
                Pause();
                key = "Sync.Pause";
                break;
            case "toggle":
                // The key is read before Toggle, because Toggle flips WillPlay.
                key = WillPlay ? "Sync.Pause" : "Sync.Play";
                Toggle();
                break;
            default:
                var position = Protocol.Long(m, "positionMs");
                SeekTo(position);
                key = "Sync.Seek";
                time = Protocol.FormatTime(position);
                break;
        }
        Announce(from, key, time);
    }

    private void SendMembership()
    {
        foreach (var d in boxes)
        {
            // Rebuilt per box because a JsonNode can belong to only one parent.
            var names = new JsonArray(boxes.Select(x => (JsonNode)x.Name).ToArray());
            d.Send(new JsonObject { ["type"] = "sync", ["members"] = names });
        }
    }

    private void Ping(Box b, long now)
    {
        var id = ++pingId;
        // Cleared periodically: a hot loop can be starved past their answers.
        if (b.Pings.Count > 20) b.Pings.Clear();
        b.Pings[id] = now;
        b.LastPingPc = now;
        b.Send(new JsonObject { ["type"] = "ping", ["id"] = id });
    }

    private void Tick()
    {
        var now = Protocol.NowMs;
        foreach (var b in boxes)
        {
            if (!b.IsConnected) continue;
            // Pings every 300 ms until the clock has six samples, then every 3 s.
            var interval = b.Clock.Samples < 6 ? 300 : 3000;
            if (now - b.LastPingPc >= interval) Ping(b, now);
        }
        // An op that timed out starts with the boxes that did report.
        if (op != null && now > op.Deadline) CompleteOp();
    }

    public void Dispose()
    {
        // The timer stops first; boxes are then disposed without a stop.
        timer.Dispose();
        foreach (var b in boxes) b.Dispose();
        boxes.Clear();
    }

    /// <summary>
    /// A pending load or seek: the seq readies must carry, the target position, whether to play
    /// afterwards, the boxes not yet ready, and the PC time after which Tick completes it anyway.
    /// </summary>
    private sealed class Op
    {
        public required int Seq;
        public required long Position;
        public required bool Play;
        public required HashSet<Box> Waiting;
        public required long Deadline;
    }
}

/*
 * Stand-in for one TV's receiver app. It serves the PC's WebSocket (a plain TCP listener doing the
 * upgrade itself), pairs with tokens it issues, answers pings from its own clock, fetches what a
 * load names from the PC's media server and plays it on a model timeline: a base position at a
 * base moment of its clock, moving at the set speed while playing. It reports state on every change
 * and every second while playing. Its remote (Request, Browse, Open, Limits) sends what a TV's
 * remote would. One lock guards everything, so tests can poll it from any thread.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace PC2TV.Stubs;

/// <summary>One stand-in TV: its WebSocket server, playback model and what it was told.</summary>
public sealed class StandInTv
{
    private static readonly HttpClient http = new();
    private static readonly string[] Aspects = ["fit", "fill", "stretch"];
    private const string DefaultCaps = """{"video":["video/avc","video/hevc"],"hdr":["HDR10","HLG"],"styles":["standard","vivid","movie"]}""";

    private readonly object gate = new();
    private readonly TcpListener listener;
    private readonly Timer ticker;
    private readonly CancellationTokenSource cts = new();
    private readonly string lang;
    private readonly JsonObject caps;
    private readonly string[] audioLabels;
    private readonly HashSet<string> issued = [];
    private readonly List<JsonObject> received = [], browseAnswers = [];
    private readonly List<string> hints = [];
    private readonly List<(string Label, string Text)> subtitleTexts = [];
    private List<string> members = [];
    private List<string> subtitleLabels = [];
    private WebSocket? socket;
    private Channel<string>? outbox;
    private IPAddress? pcAddress;
    private int mediaPort, maxHeight, loadSeq, startSeq;
    private string? mediaKey, loadUrl, error;
    private long basePosition, baseClock, durationMs;

    /// <summary>The program prints each message through this; the tests leave it null.</summary>
    internal Action<string>? Log;

    public string Id { get; } public string Name { get; } public int Port { get; }
    public bool Connected { get { lock (gate) return socket?.State == WebSocketState.Open; } }
    public int Hellos { get; private set; }
    public string? HelloToken { get; private set; } public string? IssuedToken { get; private set; }
    public string? MediaId { get; private set; } public string State { get; private set; } = "idle";
    public long PositionMs { get { lock (gate) return PositionAt(Clock); } }
    public double Speed { get; private set; } = 1;
    public int Volume { get; private set; } = 50; public bool Muted { get; private set; }
    public string Aspect { get; private set; } = Aspects[0]; public string? Style { get; private set; }
    public string? AudioId { get; private set; } public string? SubtitleId { get; private set; }
    public string? Url { get; private set; } public byte[]? Fetched { get; private set; }
    public string? Title { get; private set; } public string? Reason { get; private set; }
    public IReadOnlyList<(string Label, string Text)> SubtitleTexts { get { lock (gate) return subtitleTexts.ToArray(); } }
    public IReadOnlyList<string> Hints { get { lock (gate) return hints.ToArray(); } }
    public IReadOnlyList<string> Members { get { lock (gate) return members.ToArray(); } }
    public long? StartedAtTv { get; private set; }
    /// <summary>Monotonic milliseconds, a million ahead of the PC's counter, so the PC's clock sync has an offset to find.</summary>
    public long Clock => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency) + 1_000_000;
    public string? FailOriginals { get; set; }
    public IReadOnlyList<JsonObject> Received { get { lock (gate) return received.ToArray(); } }
    public IReadOnlyList<JsonObject> BrowseAnswers { get { lock (gate) return browseAnswers.ToArray(); } }

    internal StandInTv(TvOptions o)
    {
        Name = o.Name;
        Id = o.Id ?? Regex.Replace(o.Name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        lang = o.Lang;
        maxHeight = o.MaxHeight;
        caps = (JsonObject)JsonNode.Parse(o.CapsJson ?? DefaultCaps)!;
        Style = (caps["styles"] as JsonArray)?.FirstOrDefault()?.GetValue<string>();
        audioLabels = o.AudioTracks ?? ["Audio 1"];
        listener = new TcpListener(Receiver.Address, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        ticker = new Timer(_ => Tick(), null, 1000, 1000);
        _ = AcceptLoop();
    }

    // ---- the WebSocket side ----

    private async Task AcceptLoop()
    {
        try { while (true) _ = Serve(await listener.AcceptTcpClientAsync(cts.Token)); }
        catch { }  // stopped by DisposeAsync
    }

    /// <summary>Answers the HTTP upgrade by hand, then reads messages until the socket closes.</summary>
    private async Task Serve(TcpClient client)
    {
        using var tcp = client;
        var stream = client.GetStream();
        var request = new StringBuilder();
        var one = new byte[1];
        // Byte by byte, so nothing after the request's blank line is consumed.
        while (!request.ToString().EndsWith("\r\n\r\n") && request.Length < 8192)
        {
            if (await stream.ReadAsync(one) == 0) return;
            request.Append((char)one[0]);
        }
        var key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        var ws = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
        var queue = Channel.CreateUnbounded<string>();
        WebSocket? old;
        lock (gate)
        {
            // The newest connection is the PC's; an older one is left over from a dropped link.
            old = socket;
            socket = ws;
            outbox = queue;
            var ip = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            pcAddress = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
        }
        old?.Abort();
        _ = SendLoop(ws, queue.Reader);
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, cts.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                JsonObject? m = null;
                try { m = JsonNode.Parse(text) as JsonObject; } catch { }
                if (m != null) lock (gate) Handle(m);
            }
        }
        catch { }  // a dropped link ends the session like a close
        finally
        {
            queue.Writer.TryComplete();
            lock (gate) if (socket == ws) { socket = null; outbox = null; }
            ws.Abort();
        }
    }

    /// <summary>One writer per socket keeps the messages in the order they were queued.</summary>
    private static async Task SendLoop(WebSocket ws, ChannelReader<string> reader)
    {
        try
        {
            await foreach (var text in reader.ReadAllAsync())
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch { }  // the receive side notices the dead socket
    }

    /// <summary>Queues a message to the PC; without a PC it is dropped.</summary>
    private void Send(JsonObject m)
    {
        lock (gate)
        {
            var text = m.ToJsonString();
            Log?.Invoke($"{Name} -> {text}");
            outbox?.Writer.TryWrite(text);
        }
    }

    // ---- messages from the PC (called under the lock) ----

    private void Handle(JsonObject m)
    {
        received.Add(m);
        Log?.Invoke($"{Name} <- {m.ToJsonString()}");
        var now = Clock;
        switch (Str(m, "type"))
        {
            case "hello":
                Hellos++;
                HelloToken = Str(m, "token");
                mediaPort = (int)Long(m["media"], "port");
                mediaKey = Str(m["media"], "key");
                var welcome = new JsonObject { ["type"] = "welcome", ["name"] = Name, ["lang"] = lang, ["maxHeight"] = maxHeight, ["caps"] = caps.DeepClone() };
                // A hello without a token this TV issued is a new pairing.
                if (HelloToken is null || !issued.Contains(HelloToken))
                {
                    IssuedToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    issued.Add(IssuedToken);
                    welcome["token"] = IssuedToken;
                }
                Send(welcome);
                SendState();
                return;
            case "ping":
                Send(new JsonObject { ["type"] = "pong", ["id"] = Long(m, "id"), ["tv"] = now });
                return;
            case "hint": hints.Add(Str(m, "text") ?? ""); return;
            case "sync": members = (m["members"] as JsonArray)?.Select(n => n?.ToString() ?? "").ToList() ?? []; return;
            case "browse": browseAnswers.Add(m); return;
            case "load": Load(m, now); return;
            case "start":
            {
                if (MediaId is null) return;
                var at = m.ContainsKey("atMs") ? Long(m, "atMs") : now + Long(m, "delayMs");
                _ = StartAt(at, Long(m, "positionMs"), ++startSeq);
                return;
            }
            case "play": startSeq++; if (State is "paused" or "ended") Play(State == "ended" ? 0 : basePosition, now); break;
            case "pause": startSeq++; if (State == "playing") Pause(now); break;
            case "toggle":
                startSeq++;
                if (State == "playing") Pause(now);
                else if (State is "paused" or "ended") Play(State == "ended" ? 0 : basePosition, now);
                break;
            case "stop": Stopped(); break;
            case "seek": Seek(Long(m, "positionMs"), now); break;
            case "seekBy": Seek(PositionAt(now) + Long(m, "deltaMs"), now); break;
            case "syncSeek":
            {
                startSeq++;
                if (State == "playing") Pause(now);
                var (media, seq) = (MediaId, Long(m, "seq"));
                var refetch = Seek(Long(m, "positionMs"), now);
                SendState();
                // Ready only once a transcoded stream has come again from the new position.
                _ = refetch.ContinueWith(_ => Send(new JsonObject { ["type"] = "ready", ["mediaId"] = media, ["seq"] = seq }));
                return;
            }
            case "rate":
                basePosition = PositionAt(now);
                baseClock = now;
                Speed = Double(m, "speed", 1);
                break;
            case "volumeUp": Volume = Math.Min(100, Volume + 5); break;
            case "volumeDown": Volume = Math.Max(0, Volume - 5); break;
            case "mute": Muted = !Muted; break;
            case "aspect": Aspect = Aspects[(Array.IndexOf(Aspects, Aspect) + 1) % Aspects.Length]; break;
            case "audio": AudioId = Str(m, "id"); break;
            case "subtitles": SubtitleId = Str(m, "id"); break;
            case "style":
                var style = Str(m, "style");
                if ((caps["styles"] as JsonArray)?.Any(s => s?.ToString() == style) == true) Style = style;
                break;
            default: return;
        }
        SendState();
    }

    private void Stopped()
    {
        startSeq++; loadSeq++;
        MediaId = Title = Reason = loadUrl = error = null;
        State = "idle";
        basePosition = durationMs = 0;
        subtitleLabels = [];
    }

    private void Load(JsonObject m, long now)
    {
        var seq = ++loadSeq;
        startSeq++;
        MediaId = Str(m, "mediaId");
        Title = Str(m, "title");
        Reason = Str(m, "reason");
        loadUrl = Str(m, "url");
        durationMs = Long(m, "durationMs");
        basePosition = Long(m, "startMs");
        baseClock = now;
        Speed = 1;
        State = "buffering";
        error = null;
        Fetched = null;
        AudioId = "a0";
        SubtitleId = null;
        subtitleTexts.Clear();
        var subs = (m["subtitles"] as JsonArray ?? []).Select(s => (Label: Str(s, "label") ?? "", Url: Str(s, "url") ?? "")).ToList();
        subtitleLabels = subs.Select(s => s.Label).ToList();
        SendState();
        var media = loadUrl ?? "";
        _ = Task.Run(async () =>
        {
            try
            {
                if (FailOriginals is { } fail && media.StartsWith("/media/")) throw new Exception(fail);
                // A transcoded stream starts where the load does.
                await Fetch(media.StartsWith("/tx/") && Long(m, "startMs") > 0 ? media + "&t=" + Long(m, "startMs") : media, seq);
                foreach (var (label, url) in subs)
                {
                    try
                    {
                        var text = Encoding.UTF8.GetString(await http.GetByteArrayAsync(Absolute(url)));
                        lock (gate) if (seq == loadSeq) subtitleTexts.Add((label, text));
                    }
                    catch { }  // a TV plays on without a subtitle it cannot fetch
                }
            }
            catch (Exception e)
            {
                Fail(e.Message, seq);
                return;
            }
            lock (gate)
            {
                if (seq != loadSeq) return;
                basePosition = Long(m, "startMs");
                baseClock = Clock;
                State = Bool(m, "sync") ? "paused" : "playing";
                SendState();
                if (Bool(m, "sync")) Send(new JsonObject { ["type"] = "ready", ["mediaId"] = MediaId, ["seq"] = Long(m, "seq") });
            }
        });
    }

    /// <summary>Fetches a media URL: an original whole, a transcoded stream until it ends or about
    /// 1 MiB has come (it must open as Matroska). Throws with the HTTP failure.</summary>
    private async Task Fetch(string url, int seq)
    {
        var absolute = Absolute(url);
        lock (gate) if (seq == loadSeq) Url = absolute;
        using var response = await http.GetAsync(absolute, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync();
        var bytes = new MemoryStream();
        var tx = url.StartsWith("/tx/");
        var buffer = new byte[81920];
        int n;
        while ((!tx || bytes.Length < 1 << 20) && (n = await body.ReadAsync(buffer)) > 0) bytes.Write(buffer, 0, n);
        var data = bytes.ToArray();
        if (tx && !data.AsSpan().StartsWith(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 })) throw new Exception("The transcoded stream is not Matroska");
        lock (gate) if (seq == loadSeq) Fetched = data;
    }

    private string Absolute(string url)
    {
        lock (gate)
        {
            if (!Regex.IsMatch(url, @"[?&]k=")) url += (url.Contains('?') ? "&" : "?") + "k=" + mediaKey;
            return $"http://{pcAddress}:{mediaPort}{url}";
        }
    }

    private void Fail(string text, int seq)
    {
        lock (gate)
        {
            if (seq != loadSeq) return;
            State = "error";
            error = text;
            SendState();
        }
    }

    private async Task StartAt(long at, long position, int seq)
    {
        var wait = at - Clock;
        if (wait > 50) await Task.Delay((int)wait - 50);
        // The last milliseconds are spun, so two TVs told one moment start within a millisecond.
        while (Clock < at) Thread.Yield();
        lock (gate)
        {
            if (seq != startSeq) return;
            StartedAtTv = Clock;
            Speed = 1;
            // As of the moment asked for, so a late start is already further along.
            Play(position, at);
            SendState();
        }
    }

    private void Play(long position, long at) => (basePosition, baseClock, State) = (position, at, "playing");

    private void Pause(long now) => (basePosition, baseClock, State) = (PositionAt(now), now, "paused");

    /// <summary>Moves the timeline; a transcoded stream is fetched again from there (the task ends when it has come).</summary>
    private Task Seek(long position, long now)
    {
        if (MediaId is null) return Task.CompletedTask;
        basePosition = Math.Max(0, durationMs > 0 ? Math.Min(position, durationMs) : position);
        baseClock = now;
        if (State == "ended") State = "paused";
        if (loadUrl is null || !loadUrl.StartsWith("/tx/")) return Task.CompletedTask;
        var url = Regex.Replace(loadUrl, @"&t=\d+", "") + "&t=" + basePosition;
        var seq = loadSeq;
        return Task.Run(async () =>
        {
            try { await Fetch(url, seq); }
            catch (Exception e) { Fail(e.Message, seq); }
        });
    }

    private long PositionAt(long now)
    {
        if (State != "playing") return basePosition;
        // Here the position comes from the clock alone: the base position plus the time since the
        // base moment, times the speed. It does not depend on how much media was fetched, where a
        // TV's player can only advance as far as the media it has received.
        var position = basePosition + (long)((now - baseClock) * Speed);
        return durationMs > 0 ? Math.Min(position, durationMs) : position;
    }

    /// <summary>Every second while playing: the end of the media, else a state report.</summary>
    private void Tick()
    {
        lock (gate)
        {
            if (State != "playing") return;
            var now = Clock;
            if (durationMs > 0 && PositionAt(now) >= durationMs)
            {
                basePosition = durationMs;
                State = "ended";
            }
            SendState();
        }
    }

    private void SendState()
    {
        var now = Clock;
        var state = new JsonObject
        {
            ["type"] = "state", ["mediaId"] = MediaId, ["state"] = State, ["positionMs"] = PositionAt(now), ["sampledAt"] = now,
            ["speed"] = Speed, ["passthrough"] = false, ["durationMs"] = durationMs,
            ["audio"] = new JsonArray(audioLabels.Select((l, i) => (JsonNode)Track("a" + i, l, AudioId)).ToArray()),
            ["subtitles"] = new JsonArray(subtitleLabels.Select((l, i) => (JsonNode)Track("s" + i, l, SubtitleId)).ToArray()),
            ["style"] = Style, ["volume"] = Volume, ["muted"] = Muted, ["aspect"] = Aspect,
        };
        if (error != null) state["error"] = error;
        Send(state);
    }

    private static JsonObject Track(string id, string label, string? selected) =>
        new() { ["id"] = id, ["label"] = label, ["selected"] = id == selected };

    // ---- the remote ----

    public void Request(string action, long positionMs = 0)
    {
        lock (gate)
            Send(new JsonObject { ["type"] = "request", ["action"] = action, ["mediaId"] = MediaId,
                                  ["positionMs"] = action == "seek" ? positionMs : PositionAt(Clock) });
    }

    /// <summary>The TV's own stop button: it leaves the media without the PC.</summary>
    public void StopLocally()
    {
        lock (gate)
        {
            Stopped();
            SendState();
        }
    }

    public void Browse(string? folderId = null, string? path = null)
    {
        var m = new JsonObject { ["type"] = "browse" };
        if (folderId != null) m["folderId"] = folderId;
        if (path != null) m["path"] = path;
        Send(m);
    }

    public void Open(string mediaId) => Send(new JsonObject { ["type"] = "open", ["mediaId"] = mediaId });

    public void Limits(int maxHeight)
    {
        lock (gate) this.maxHeight = maxHeight;
        Send(new JsonObject { ["type"] = "limits", ["maxHeight"] = maxHeight });
    }

    // ---- for the tests ----

    public async Task<JsonObject> WaitFor(string type, Func<JsonObject, bool>? match = null, int timeoutMs = 10000)
    {
        var until = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            var hit = Received.FirstOrDefault(m => Str(m, "type") == type && (match?.Invoke(m) ?? true));
            if (hit != null) return hit;
            if (Environment.TickCount64 > until) throw new TimeoutException($"no '{type}' message came; {Describe()}");
            await Task.Delay(20);
        }
    }

    public async Task WaitUntil(Func<StandInTv, bool> condition, int timeoutMs = 10000)
    {
        var until = Environment.TickCount64 + timeoutMs;
        while (!condition(this))
        {
            if (Environment.TickCount64 > until) throw new TimeoutException("the condition did not come true; " + Describe());
            await Task.Delay(20);
        }
    }

    private string Describe()
    {
        lock (gate)
            return $"TV {Name}: connected {Connected}, hellos {Hellos}, media {MediaId}, state {State}{(error is null ? "" : $" ({error})")}, " +
                   $"position {PositionAt(Clock)}, speed {Speed}, url {Url}, received: {string.Join(", ", received.Select(m => Str(m, "type")))}";
    }

    internal async ValueTask DisposeAsync()
    {
        cts.Cancel();
        listener.Stop();
        await ticker.DisposeAsync();
        lock (gate) socket?.Abort();
    }

    // ---- lenient readers: a missing or mistyped member reads as its neutral value ----

    internal static string? Str(JsonNode? n, string name) => n?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static long Long(JsonNode? n, string name) =>
        n?[name] is JsonValue v ? v.TryGetValue<long>(out var l) ? l : v.TryGetValue<double>(out var d) ? (long)d : 0 : 0;

    private static double Double(JsonNode? n, string name, double fallback) =>
        n?[name] is JsonValue v && v.TryGetValue<double>(out var d) ? d : fallback;

    private static bool Bool(JsonNode? n, string name) => n?[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}

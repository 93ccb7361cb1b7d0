/*
 * Joins the core into what the window drives: it starts the media server, discovery and the saved
 * TVs, keeps the TVs in use in one group (together) or in a group each (apart), sends the controls
 * to the group the window controls, and turns what the TVs report into the state the window shows.
 * Client events, discovery replies and timer ticks all come through the post its creator hands in,
 * as Group's do, so every member runs on that one thread; Changed asks the window to show the
 * state again. Opening files, history, transcoding, the folder list and the catalog live in
 * Caster.Files.cs.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace PC2TV.Core;

/// <summary>How the window shows the info text.</summary>
public enum InfoLevel { Normal, Warning, Error }

/// <summary>The window's work that needs no WPF: devices, groups, files, commands and what the TVs report.</summary>
public sealed partial class Caster : IAsyncDisposable
{
    private readonly Action<Action> post;
    /// <summary>
    /// Together there is one group; apart, one a TV. The window controls <see cref="current"/>.
    /// </summary>
    private readonly List<Group> groups = new();
    private Group? current;
    /// <summary>Saved and found TVs by id.</summary>
    private readonly Dictionary<string, TvDevice> known = new();
    private Discovery? discovery;
    private System.Threading.Timer? searchTimer;

    public AppSettings Settings { get; }
    public MediaServer Media { get; } = new();

    /// <summary>Something the window shows has changed.</summary>
    public event Action? Changed;

    public string Info { get; private set; } = "";
    public InfoLevel InfoLevel { get; private set; }

    public Caster(Action<Action> post)
    {
        this.post = post;
        Settings = AppSettings.Load();
    }

    /// <summary>Starts serving, connects the saved TVs and looks for others.</summary>
    public async Task StartAsync()
    {
        await Media.StartAsync();
        PcIdentity.Id = Settings.PcId;
        PcIdentity.MediaKey = Media.Key;
        PcIdentity.MediaPort = Media.Port;
        PcIdentity.TokenFor = id => Settings.Tokens.GetValueOrDefault(id);
        Transcoding.Failed += OnTranscodeFailed;
        await Do(() =>
        {
            foreach (var saved in Settings.Devices)
            {
                var device = Named(saved.ToDevice());
                known[device.Id] = device;
                Use(device);
            }
            Settings.Save();
            discovery = new Discovery();
            discovery.Found += device => post(() => OnFound(device));
            // A TV switched on later, or one that moved, answers only a later probe.
            searchTimer = new System.Threading.Timer(_ => post(Search), null, 0, 15000);
            Changed?.Invoke();
        });
        encoders = await Ffmpeg.EncodersAsync();
    }

    /// <summary>Runs an action through post and completes when it has run.</summary>
    private Task Do(Action action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        post(() =>
        {
            try { action(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }

    // ---------- TVs ----------

    /// <summary>Probes for TVs now.</summary>
    public void Search() => discovery?.Search();

    public IReadOnlyList<TvDevice> Known => known.Values.ToList();

    /// <summary>The TVs in use, across all groups.</summary>
    public IReadOnlyList<Box> Boxes => groups.SelectMany(g => g.Boxes).ToList();

    public bool InUse(string id) => BoxOf(id) != null;

    /// <summary>Puts a TV in use or drops it, and keeps the saved TVs in step.</summary>
    public void SetInUse(TvDevice device, bool use)
    {
        var box = BoxOf(device.Id);
        if (use && box == null)
        {
            Use(device);
            if (!Settings.Devices.Any(d => d.Id == device.Id))
                Settings.Devices.Add(new SavedDevice { Id = device.Id, Name = device.Name, Address = device.Address, Port = device.Port });
        }
        else if (!use && box != null)
        {
            var group = GroupOf(box)!;
            group.Remove(box);
            Forget(box);
            // Apart, the TV's own group goes with it; the last group stays for the next TV.
            if (group.Boxes.Count == 0 && groups.Count > 1)
            {
                groups.Remove(group);
                group.Dispose();
                if (current == group) current = groups[0];
            }
            Settings.Devices.RemoveAll(d => d.Id == device.Id);
        }
        Settings.Save();
        Changed?.Invoke();
    }

    /// <summary>Apart, the window controls the group of the TV chosen last.</summary>
    public void Choose(string id)
    {
        if (BoxOf(id) is { } box) current = GroupOf(box);
        Changed?.Invoke();
    }

    private void Use(TvDevice device)
    {
        var group = Settings.Apart ? groups.FirstOrDefault(g => g.Boxes.Count == 0) ?? NewGroup() : Together();
        group.Add(device);
        current ??= group;
    }

    private Group Together() => groups.FirstOrDefault() ?? (current = NewGroup());

    private Group NewGroup()
    {
        var group = new Group(post) { ForBox = ForBox };
        group.Message += (box, message) => OnMessage(group, box, message);
        group.Changed += () => Changed?.Invoke();
        group.Hint += text => Say(text);
        groups.Add(group);
        return group;
    }

    private Box? BoxOf(string id) => groups.SelectMany(g => g.Boxes).FirstOrDefault(b => b.Device.Id == id);

    private Group? GroupOf(Box box) => groups.FirstOrDefault(g => g.Boxes.Contains(box));

    private static TvDevice Named(TvDevice device) =>
        device.Name.Length > 0 ? device : device with { Name = Loc.T("Box.DefaultName") };

    private void OnFound(TvDevice found)
    {
        var device = Named(found);
        known[device.Id] = device;
        // A saved TV that answers from a new address is moved there, and the address is saved.
        var saved = Settings.Devices.FirstOrDefault(d => d.Id == device.Id);
        if (saved != null && (saved.Address != device.Address || saved.Port != device.Port))
        {
            saved.Address = device.Address;
            saved.Port = device.Port;
            if (BoxOf(device.Id) is { } box) GroupOf(box)!.Move(box, device);
            Settings.Save();
        }
        Changed?.Invoke();
    }

    /// <summary>A TV named by its name or id, in any case: one in use first, then a known one.</summary>
    private TvDevice? Find(string tv) =>
        Boxes.FirstOrDefault(b => Is(b.Device.Id, tv) || Is(b.Name, tv))?.Device
        ?? known.Values.FirstOrDefault(d => Is(d.Id, tv) || Is(d.Name, tv));

    private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>"Bedroom, Kitchen", or the no-TV text.</summary>
    public string DevicesText => Boxes.Count > 0 ? string.Join(", ", Boxes.Select(b => b.Name)) : Loc.T("Devices.None");

    public bool AnyConnected => Boxes.Any(b => b.IsConnected);

    // ---------- What the TVs send ----------

    private void OnMessage(Group group, Box box, JsonObject message)
    {
        switch (Protocol.Str(message, "type"))
        {
            case "welcome":
                // The TV's pairing token goes out with every later hello.
                if (Protocol.Str(message, "token") is { Length: > 0 } token)
                    Settings.Tokens[box.Device.Id] = token;
                if (Settings.Devices.FirstOrDefault(d => d.Id == box.Device.Id) is { } saved) saved.Name = box.Name;
                Settings.Save();
                if (stylesDue.Remove(box.Device.Id, out var due)) box.Send(Style(due));
                break;
            case "limits":
                OnLimits(group, box);
                break;
            case "state":
                OnState(group, box, message);
                break;
            case "request":
                OnRequest(group, message);
                break;
            case "browse":
                Browse(box, message);
                break;
            case "open":
                OpenFromCatalog(group, box, message);
                break;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// A TV's remote: next and previous always come here; play, pause, toggle and seek only from a
    /// TV alone in its group, as a group handles its members' own.
    /// </summary>
    private void OnRequest(Group group, JsonObject message)
    {
        switch (Protocol.Str(message, "action"))
        {
            case "next": Step(group, 1); break;
            case "prev": Step(group, -1); break;
            case "play": group.Play(); break;
            case "pause": group.Pause(); break;
            case "toggle": group.Toggle(); break;
            case "seek": group.SeekTo(Protocol.Long(message, "positionMs")); break;
        }
    }

    private void Say(string text, InfoLevel level = InfoLevel.Normal)
    {
        Info = text;
        InfoLevel = level;
        Changed?.Invoke();
    }

    // ---------- Control ----------

    public void Toggle() => current?.Toggle();
    public void Play() => current?.Play();
    public void Pause() => current?.Pause();
    public void Stop() => current?.Stop();
    public void SeekTo(long positionMs) => current?.SeekTo(positionMs);
    public void SeekBy(long deltaMs) => current?.SeekBy(deltaMs);
    public void Next() => Step(current, 1);
    public void Prev() => Step(current, -1);
    public void VolumeUp() => Send(Protocol.Command("volumeUp"));
    public void VolumeDown() => Send(Protocol.Command("volumeDown"));
    public void Mute() => Send(Protocol.Command("mute"));
    public void Aspect() => Send(Protocol.Command("aspect"));
    public void SetAudio(string id) => Send(new JsonObject { ["type"] = "audio", ["id"] = id });
    /// <summary>A subtitle track, or none for null.</summary>
    public void SetSubtitles(string? id) => Send(new JsonObject { ["type"] = "subtitles", ["id"] = id });
    public void SetStyle(string style) => Send(Style(style));

    private void Send(JsonObject message) => current?.SendAll(message);

    private static JsonObject Style(string style) => new() { ["type"] = "style", ["style"] = style };

    /// <summary>Styles for TVs in use that have not yet welcomed, by TV id: each goes out at its welcome.</summary>
    private readonly Dictionary<string, string> stylesDue = new();

    /// <summary>
    /// The style to the TV named, or to every TV in use when none is. It runs through post, so a
    /// TV that an open just before puts in use is there, and a TV still connecting gets it once
    /// it has welcomed.
    /// </summary>
    public void SetTvStyle(string? tv, string style) => post(() =>
    {
        var device = tv == null ? null : Find(tv);
        if (tv != null && (device == null || BoxOf(device.Id) == null))
        {
            Say(Loc.T("Error.UnknownTv", tv), InfoLevel.Error);
            return;
        }
        foreach (var box in Boxes.Where(b => device == null || b.Device.Id == device.Id))
            if (box.IsConnected && box.Caps != null) box.Send(Style(style));
            else stylesDue[box.Device.Id] = style;
    });

    /// <summary>Every connected TV that is not showing its group's file is brought back to it.</summary>
    public void Sync()
    {
        foreach (var group in groups.Where(g => g.Current != null))
            foreach (var box in group.Boxes.Where(b => b.IsConnected && b.State == null).ToList())
                group.Rejoin(box);
    }

    // ---------- Together or apart ----------

    public bool Apart => Settings.Apart;

    /// <summary>
    /// Switches keeping what plays: apart, every TV but the first leaves its group and continues
    /// the same media in a group of its own; together, every TV joins the group the window controls.
    /// </summary>
    public void SetApart(bool apart)
    {
        if (apart == Settings.Apart) return;
        Settings.Apart = apart;
        if (apart)
        {
            foreach (var group in groups.ToList())
                foreach (var box in group.Boxes.Skip(1).ToList())
                {
                    var media = group.Current;
                    group.Release(box);
                    var own = NewGroup();
                    if (media != null) own.Continue(Protocol.Clone(media));
                    own.Adopt(box);
                }
        }
        else
        {
            var target = current ?? Together();
            foreach (var group in groups.Where(g => g != target).ToList())
            {
                foreach (var box in group.Boxes.ToList())
                {
                    group.Release(box);
                    target.Adopt(box);
                }
                groups.Remove(group);
                group.Dispose();
            }
            current = target;
        }
        Settings.Save();
        Changed?.Invoke();
    }

    // ---------- What the window shows ----------

    private JsonObject? State => current?.Primary?.State;

    public long PositionMs => current?.PositionMs ?? 0;

    public long DurationMs => Protocol.Long(State, "durationMs") is > 0 and var ms ? ms : Protocol.Long(current?.Current, "durationMs");

    /// <summary>The receiver's state: idle, buffering, playing, paused, ended or error.</summary>
    public string PlayState => Protocol.Str(State, "state") ?? "idle";

    /// <summary>A group decides from where it is going, a lone TV from what it reports.</summary>
    public bool IsPlaying => current is { Synced: true } group ? group.WillPlay : PlayState == "playing";

    /// <summary>How many TVs play, in any group: the PC is kept awake while any does.</summary>
    public int Playing => Boxes.Count(b => Protocol.Str(b.State, "state") == "playing");

    public bool AnyPlaying => Playing > 0;

    public bool Synced => current?.Synced ?? false;

    public int? DriftMs => current?.MaxDriftMs;

    public IReadOnlyList<Track> AudioTracks => Tracks("audio");

    public IReadOnlyList<Track> SubtitleTracks => Tracks("subtitles");

    private IReadOnlyList<Track> Tracks(string kind) => State?[kind] is JsonArray list
        ? list.OfType<JsonObject>().Select(t => new Track(Protocol.Str(t, "id") ?? "", Protocol.Str(t, "label") ?? "", Protocol.Bool(t, "selected"))).ToList()
        : [];

    /// <summary>The picture styles the TV offers, and the one it shows.</summary>
    public IReadOnlyList<string> Styles => current?.Primary?.Caps?["styles"] is JsonArray list
        ? list.Select(s => s?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToList()
        : [];

    public string? TvStyle => Protocol.Str(State, "style");

    public async ValueTask DisposeAsync()
    {
        Transcoding.Failed -= OnTranscodeFailed;
        searchTimer?.Dispose();
        discovery?.Dispose();
        foreach (var group in groups) group.Dispose();
        groups.Clear();
        Settings.Save();
        await Media.DisposeAsync();
    }
}

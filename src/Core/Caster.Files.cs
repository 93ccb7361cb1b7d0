/*
 * Caster's files: opening a file on a group (media id, subtitle files, the resume point, the probe
 * and the load message), the per-TV rewrite of each load (subtitle labels in the TV's language and,
 * where the TV cannot play the file, a transcode), the retry of a TV that fails the original, the
 * watch history, previous and next, the folder list and the TV catalog's answers.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace PC2TV.Core;

/// <summary>A row of the folder list, with its watched mark and percent.</summary>
public sealed record FolderItem(LibraryEntry Entry, bool Watched, int Percent);

public sealed partial class Caster
{
    /// <summary>
    /// What was opened under a media id: the file, its subtitle files with their URLs, the probe,
    /// the HDR flavour and the folder's videos for previous and next, listed once at the open.
    /// </summary>
    private sealed record Opened(string Path, List<(SubtitleFile File, string Url)> Subtitles, MediaFormat? Format, string? Hdr, List<string> Siblings);

    private readonly Dictionary<string, Opened> opened = new();
    private IReadOnlyList<string> encoders = [];
    /// <summary>A TV's own failure text, which Decide takes as the forced reason.</summary>
    private readonly Dictionary<Box, string> forced = new();
    /// <summary>TVs whose last load was a transcode, and the height limit each load was decided for.</summary>
    private readonly HashSet<Box> transcoded = new();
    private readonly Dictionary<Box, int?> decidedFor = new();
    private DateTime historySaved;

    /// <summary>A TV needs a transcode and there is no FFmpeg: the menu offers the download.</summary>
    public bool FfmpegMissing { get; private set; }

    public Task OpenFile(string path) => OpenIn(current ?? Together(), path);

    /// <summary>The TV named plays the file: a known TV not in use is put in use first.</summary>
    public async Task OpenFileOn(string tv, string path)
    {
        Group? group = null;
        await Do(() =>
        {
            if (Find(tv) is not { } device)
            {
                Say(Loc.T("Error.UnknownTv", tv), InfoLevel.Error);
                return;
            }
            if (BoxOf(device.Id) == null) SetInUse(device, true);
            current = group = GroupOf(BoxOf(device.Id)!);
        });
        if (group != null) await OpenIn(group, path);
    }

    private async Task OpenIn(Group group, string path)
    {
        path = Path.GetFullPath(path);
        if (!File.Exists(path))
        {
            await Do(() => Say(Loc.T("Error.NoFile", Path.GetFileName(path)), InfoLevel.Error));
            return;
        }
        var format = await Transcoding.ProbeAsync(path);
        // The HDR scan reads the file's ends, so it stays off the window's thread.
        var hdr = await Task.Run(() => MediaProbe.Hdr(path));
        await Do(() => Load(group, path, format, hdr));
    }

    private void Load(Group group, string path, MediaFormat? format, string? hdr)
    {
        // The same file always gets the same id, here and in the catalog.
        var id = Catalog.MediaId(path);
        var subtitles = Subtitles.FindFor(path)
            .Select(s => (s, Media.RegisterSubtitle(Subtitles.ReadAsUtf8(s.Path), s.Mime))).ToList();
        opened[id] = new Opened(path, subtitles, format, hdr, Playlist.Siblings(path));
        foreach (var box in group.Boxes) Forget(box);
        // A finished file starts again from the top.
        var watch = Settings.Watch(path);
        var load = new JsonObject
        {
            ["type"] = "load",
            ["mediaId"] = id,
            ["startMs"] = watch is { Finished: false } ? watch.PositionMs : 0,
            ["url"] = Media.Register(path, id),
            ["title"] = Path.GetFileNameWithoutExtension(path),
            ["durationMs"] = format?.DurationMs ?? 0,
            ["subtitles"] = SubtitleList(subtitles, Loc.Lang),
        };
        current = group;
        ShowFolder(Path.GetDirectoryName(path)!);
        Say("");
        group.Load(load);
        Changed?.Invoke();
    }

    private static JsonArray SubtitleList(List<(SubtitleFile File, string Url)> subtitles, string lang) =>
        new(subtitles.Select(s => (JsonNode)new JsonObject
        {
            ["url"] = s.Url, ["label"] = s.File.Label(lang), ["lang"] = s.File.Language, ["mime"] = s.File.Mime,
        }).ToArray());

    /// <summary>
    /// Each TV's copy of a load: subtitle labels in its language, and a transcode URL with its
    /// reason where Decide finds the TV cannot play the file as it is.
    /// </summary>
    private JsonObject ForBox(Box box, JsonObject message)
    {
        if (!opened.TryGetValue(Protocol.Str(message, "mediaId") ?? "", out var file)) return message;
        message["subtitles"] = SubtitleList(file.Subtitles, box.Lang);
        decidedFor[box] = box.MaxHeight;
        var plan = file.Format is null ? null
            : Transcoding.Decide(file.Format, box.Caps, box.MaxHeight, forced.GetValueOrDefault(box), encoders);
        if (plan is null)
        {
            transcoded.Remove(box);
            Transcoding.Forget(box.Device.Id);
            return message;
        }
        transcoded.Add(box);
        message["url"] = Media.RegisterTranscode(box.Device.Id, file.Path, file.Format!, plan);
        message["reason"] = plan.Reason(box.Lang);
        Transcoding.Note($"{file.Path} for {box.Name}: {plan.Reason("en")} ({plan.Encoder}, height {plan.Height})");
        Say(Loc.T("Info.Transcoding", plan.Reason(Loc.Lang), Transcoding.EncoderName(plan.Encoder, Loc.Lang)));
        return message;
    }

    /// <summary>A TV leaves or gets another file: its transcode and failure go.</summary>
    private void Forget(Box box)
    {
        forced.Remove(box);
        transcoded.Remove(box);
        Transcoding.Forget(box.Device.Id);
    }

    /// <summary>A height limit that differs from the one the TV's load was decided for decides again.</summary>
    private void OnLimits(Group group, Box box)
    {
        if (group.Current != null && decidedFor.TryGetValue(box, out var height) && height != box.MaxHeight)
            group.Reload(box, Protocol.Long(box.State, "positionMs"));
    }

    private void OnState(Group group, Box box, JsonObject message)
    {
        if (!opened.TryGetValue(Protocol.Str(message, "mediaId") ?? "", out var file)) return;
        var state = Protocol.Str(message, "state");
        if (state == "error" && !transcoded.Contains(box)) Retry(group, box, file, Protocol.Str(message, "error") ?? "");
        if (state is not ("playing" or "paused" or "ended")) return;
        // The file's place, kept for resuming and the watched marks.
        var key = AppSettings.Key(file.Path);
        if (!Settings.History.TryGetValue(key, out var watch)) Settings.History[key] = watch = new WatchEntry();
        var finished = state == "ended";
        var changed = watch.Finished != finished;
        watch.PositionMs = Protocol.Long(message, "positionMs");
        if (Protocol.Long(message, "durationMs") is > 0 and var duration) watch.DurationMs = duration;
        watch.Finished = finished;
        watch.At = DateTime.Now;
        // Saved when it ends and otherwise now and then, not on every report.
        if (changed || DateTime.Now - historySaved > TimeSpan.FromSeconds(15))
        {
            historySaved = DateTime.Now;
            Settings.Save();
            folderItems = null;
        }
    }

    /// <summary>A TV that fails the original is reloaded at its place with a transcode.</summary>
    private void Retry(Group group, Box box, Opened file, string error)
    {
        if (file.Format is null || Ffmpeg.Exe is null || encoders.Count == 0)
        {
            FfmpegMissing = Ffmpeg.Exe is null;
            Say(Loc.T(FfmpegMissing ? "Info.NoFfmpeg" : "Info.CannotConvert", box.Name), InfoLevel.Warning);
            return;
        }
        forced[box] = error;
        Transcoding.Note($"{file.Path} failed on {box.Name}: {error}");
        group.Reload(box, Protocol.Long(box.State, "positionMs"));
    }

    private void OnTranscodeFailed(string session, string errors) =>
        post(() => Say(Loc.T("Info.TranscodeFailed", errors.Split('\n')[0]), InfoLevel.Error));

    /// <summary>Fetches FFmpeg, with the progress in the info text, and detects the encoders again.</summary>
    public async Task DownloadFfmpegAsync(CancellationToken cancel = default)
    {
        var progress = new Progress<double>(done => post(() => Say(Loc.T("Info.FfmpegDownloading", (int)(done * 100)))));
        try
        {
            await Ffmpeg.DownloadAsync(progress, cancel);
            encoders = await Ffmpeg.EncodersAsync();
            await Do(() => { FfmpegMissing = false; Say(Loc.T("Info.FfmpegReady")); });
        }
        catch (Exception e)
        {
            await Do(() => Say(Loc.T("Info.FfmpegFailed", e.Message), InfoLevel.Error));
        }
    }

    // ---------- The current file ----------

    private Opened? CurrentOpened => current?.MediaId is { } id ? opened.GetValueOrDefault(id) : null;

    public string? CurrentFile => CurrentOpened?.Path;

    public string Title => CurrentFile is { } path ? Path.GetFileNameWithoutExtension(path) : "";

    public string? FileName => CurrentFile is { } path ? Path.GetFileName(path) : null;

    /// <summary>The name of the folder the file is in.</summary>
    public string? Folder => CurrentFile is { } path ? Path.GetFileName(Path.GetDirectoryName(path)) : null;

    /// <summary>"HEVC 10-bit · 3840×2160 · MATROSKA", or the file's extension without a probe.</summary>
    public string Format => CurrentOpened is not { } file ? ""
        : file.Format is { Video: { } v } f
            ? $"{v.Codec.ToUpperInvariant()}{(v.TenBit ? " 10-bit" : "")} · {v.Width}×{v.Height} · {f.Container.Split(',')[0].ToUpperInvariant()}"
            : Path.GetExtension(file.Path).TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// The facts behind the badges: 4K from the frame size the receiver reports (else the probe's),
    /// the HDR flavour (HDR10, HLG, DV) and the codec.
    /// </summary>
    public IReadOnlyList<string> Facts
    {
        get
        {
            if (CurrentOpened is not { } file) return [];
            var facts = new List<string>();
            var width = Protocol.Long(State, "width") is > 0 and var w ? w : file.Format?.Video?.Width ?? 0;
            var height = Protocol.Long(State, "height") is > 0 and var h ? h : file.Format?.Video?.Height ?? 0;
            if (width >= 3840 || height >= 2160) facts.Add("4K");
            if (file.Hdr != null) facts.Add(file.Hdr == "Dolby Vision" ? "DV" : file.Hdr);
            if (file.Format?.Video is { } video) facts.Add(video.Codec.ToUpperInvariant());
            return facts;
        }
    }

    public bool CanPrev => Sibling(current, -1) != null;

    public bool CanNext => Sibling(current, 1) != null;

    private string? Sibling(Group? group, int step)
    {
        if (group?.MediaId is not { } id || !opened.TryGetValue(id, out var file)) return null;
        var at = file.Siblings.FindIndex(f => Is(f, file.Path));
        return at >= 0 && at + step >= 0 && at + step < file.Siblings.Count ? file.Siblings[at + step] : null;
    }

    private void Step(Group? group, int step)
    {
        if (Sibling(group, step) is { } path) _ = OpenIn(group!, path);
    }

    // ---------- The folder list ----------

    private string? folder;
    private IReadOnlyList<FolderItem>? folderItems;

    /// <summary>The folder shown: the current file's, or one chosen; null once cleared.</summary>
    public string? FolderShown => folder;

    public IReadOnlyList<FolderItem> FolderItems => folderItems ??= folder is null ? []
        : MediaLibrary.List(folder).Select(e => Settings.Watch(e.FullPath) is { } w && !e.IsDirectory
            ? new FolderItem(e, w.Finished, w.Percent) : new FolderItem(e, false, 0)).ToList();

    /// <summary>The playing file when it is in the folder shown, else the one last watched there.</summary>
    public string? CurrentItem
    {
        get
        {
            var mark = CurrentFile is { } path && folder != null && Is(Path.GetDirectoryName(path)!, folder)
                ? path : folder is null ? null : Settings.LastWatchedIn(folder);
            return FolderItems.FirstOrDefault(i => mark != null && Is(i.Entry.FullPath, mark))?.Entry.FullPath;
        }
    }

    public bool CanUp => folder != null && Path.GetDirectoryName(folder) != null;

    public void Up()
    {
        if (CanUp) ShowFolder(Path.GetDirectoryName(folder!)!);
    }

    private void ShowFolder(string dir)
    {
        folder = dir;
        folderItems = null;
        Changed?.Invoke();
    }

    /// <summary>A folder chosen is shown, and joins the libraries unless one already holds it.</summary>
    public void ChooseFolder(string dir)
    {
        dir = Path.GetFullPath(dir);
        if (!Settings.Libraries.Any(l => MediaLibrary.Contains(l.Path, dir)))
        {
            Settings.Libraries.Add(new LibraryFolder { Path = dir, Name = Catalog.DefaultName(dir) });
            Settings.Save();
        }
        ShowFolder(dir);
    }

    /// <summary>A folder is entered; a video is opened.</summary>
    public Task OpenItem(string path)
    {
        if (Directory.Exists(path)) ShowFolder(path);
        else return OpenFile(path);
        return Task.CompletedTask;
    }

    /// <summary>The list empties until a folder or file is opened.</summary>
    public void ClearFolder()
    {
        folder = null;
        folderItems = null;
        Changed?.Invoke();
    }

    // ---------- The TV catalog ----------

    private Catalog? catalog;
    private Catalog TheCatalog => catalog ??= new Catalog(Settings);

    /// <summary>The file behind a media id the catalog or a load handed out, for its thumbnail.</summary>
    public string? FileFor(string mediaId) => opened.GetValueOrDefault(mediaId)?.Path ?? TheCatalog.Entry(mediaId)?.FullPath;

    /// <summary>
    /// Answers a TV's browse: the library folders, or one folder's subfolders and videos; a path
    /// outside the library gets an error and nothing else.
    /// </summary>
    private void Browse(Box box, JsonObject message)
    {
        var folderId = Protocol.Str(message, "folderId");
        var path = Protocol.Str(message, "path") ?? "";
        var answer = new JsonObject { ["type"] = "browse", ["folderId"] = folderId, ["path"] = path };
        var items = folderId is null ? TheCatalog.Folders() : TheCatalog.List(folderId, path);
        if (items != null) answer["items"] = items;
        else answer["error"] = Loc.In(box.Lang, "Catalog.Refused");
        box.Send(answer);
    }

    /// <summary>A video from a browse answer plays on the TV that asked, in its group.</summary>
    private void OpenFromCatalog(Group group, Box box, JsonObject message)
    {
        if (TheCatalog.Entry(Protocol.Str(message, "mediaId") ?? "") is { } entry) _ = OpenIn(group, entry.FullPath);
        else box.Send(new JsonObject { ["type"] = "hint", ["text"] = Loc.In(box.Lang, "Catalog.Refused") });
    }
}

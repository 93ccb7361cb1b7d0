/*
 * Caster against stand-in TVs, one test a job: TVs, opening files, the controls, together and
 * apart, discovery, restarts and the folder list.
 */
using System.Text;
using PC2TV.Core;
using PC2TV.Stubs;
using Xunit;

namespace PC2TV.Tests;

public class CasterTests
{
    /// <summary>
    /// About 200 KB of text: the stand-in plays whatever it fetched, and FFmpeg finds no stream in
    /// it, as it could now and then in random bytes, which would make Caster convert the file.
    /// </summary>
    static string Film(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        // Each line is the name plus " is not a video\n". For "Holiday.mkv" that is 27 characters,
        // and 27 × 8000 = 216,000 bytes.
        File.WriteAllText(path, string.Concat(Enumerable.Repeat(name + " is not a video\n", 8000)));
        return path;
    }

    [Fact]
    public async Task AnOpenedFilePlaysOnTheTv()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"));
        var tv = rig.Tvs["Bedroom"];
        var film = Film(new TempDir().Path, "Holiday.mkv");
        await rig.Open(c => c.OpenFile(film));
        await tv.WaitUntil(t => t.State == "playing");
        // The bytes the TV fetched match the file exactly, so it was served unconverted.
        Assert.Equal(File.ReadAllBytes(film), tv.Fetched);
        Assert.Equal("Holiday", tv.Title);
        // Until polls the condition, blocking on each rig.Get. A position above 0 shows the
        // window's time is moving, not just the state.
        await TestEnv.Until(() => rig.Get(c => c.PlayState == "playing" && c.IsPlaying && c.PositionMs > 0).Result, "the window follows");
        Assert.Equal("Holiday", await rig.Get(c => c.Title));
        Assert.Equal("Bedroom", await rig.Get(c => c.DevicesText));
    }

    [Fact]
    public async Task AFileStartsWhereItWasLeftUnlessFinished()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"));
        var tv = rig.Tvs["Bedroom"];
        var dir = new TempDir().Path;
        var left = Film(dir, "Left.mkv");
        var done = Film(dir, "Done.mkv");
        await rig.Do(c =>
        {
            // History is keyed by AppSettings.Key of the path and is filled before any file is
            // opened. Left stopped at 600,000 of 900,000 ms; Done is marked finished.
            c.Settings.History[AppSettings.Key(left)] = new WatchEntry { PositionMs = 600_000, DurationMs = 900_000 };
            c.Settings.History[AppSettings.Key(done)] = new WatchEntry { PositionMs = 900_000, DurationMs = 900_000, Finished = true };
        });
        await rig.Open(c => c.OpenFile(left));
        Assert.Equal(600_000, (await tv.WaitFor("load", m => (string?)m["title"] == "Left"))["startMs"]!.GetValue<long>());
        await rig.Open(c => c.OpenFile(done));
        // A finished entry starts from 0 instead of its saved 900,000.
        Assert.Equal(0, (await tv.WaitFor("load", m => (string?)m["title"] == "Done"))["startMs"]!.GetValue<long>());
        // The place it reaches is kept for the next time.
        await tv.WaitUntil(t => t.State == "playing");
        // Playing Done again clears its finished flag and records the new position.
        await TestEnv.Until(() => rig.Get(c => c.Settings.Watch(done) is { Finished: false, PositionMs: > 0 }).Result, "history follows");
    }

    [Fact]
    public async Task ASubtitleFileBesideTheFilmReachesTheTvAsUtf8WithItsLabel()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Kitchen", Lang: "de"));
        var tv = rig.Tvs["Kitchen"];
        var dir = new TempDir().Path;
        var film = Film(dir, "Film.mkv");
        // The subtitle is stored as Windows-1251 Cyrillic bytes. The TV must get the same text
        // back as UTF-8, so it has to be decoded and re-encoded on the way.
        File.WriteAllBytes(Path.Combine(dir, "Film.rus.srt"), Encoding.GetEncoding(1251).GetBytes("1\n00:00:01,000 --> 00:00:02,000\nПривет\n"));
        await rig.Open(c => c.OpenFile(film));
        await tv.WaitUntil(t => t.SubtitleTexts.Count == 1);
        // The label is built from the part between film name and extension ("rus") plus the
        // format.
        Assert.Equal(("rus (SRT)", "1\n00:00:01,000 --> 00:00:02,000\nПривет\n"), tv.SubtitleTexts[0]);
        var subtitle = (await tv.WaitFor("load"))["subtitles"]![0]!;
        // The three-letter "rus" is sent as "ru", even though this TV is set to "de".
        Assert.Equal("ru", (string?)subtitle["lang"]);
    }

    [Fact]
    public async Task EachCommandReachesTheTvAndComesBackInItsState()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom", AudioTracks: ["English", "Deutsch"]));
        var tv = rig.Tvs["Bedroom"];
        var dir = new TempDir().Path;
        File.WriteAllText(Path.Combine(dir, "Film.en.srt"), "1\n00:00:01,000 --> 00:00:02,000\nHi\n");
        await rig.Open(c => c.OpenFile(Film(dir, "Film.mkv")));
        await tv.WaitUntil(t => t.State == "playing");

        await rig.Do(c => c.Pause());
        await TestEnv.Until(() => rig.Get(c => c.PlayState == "paused" && !c.IsPlaying).Result, "paused");
        await rig.Do(c => c.SeekTo(60_000));
        await tv.WaitUntil(t => t.PositionMs >= 60_000);
        await rig.Do(c => c.SeekBy(-10_000));
        // 60,000 minus 10,000 gives 50,000. The range tolerates small drift but excludes staying
        // at 60,000.
        await tv.WaitUntil(t => t.PositionMs is >= 50_000 and < 60_000);
        await rig.Do(c => c.Toggle());
        await tv.WaitUntil(t => t.State == "playing");
        await rig.Do(c => { c.VolumeUp(); c.VolumeUp(); c.VolumeDown(); c.Mute(); c.Aspect(); c.SetStyle("vivid"); });
        await tv.WaitUntil(t => t.Volume == 55 && t.Muted && t.Style == "vivid" && t.Aspect != "fit");
        var tracks = await rig.Get(c => c.AudioTracks);
        Assert.Equal(["English", "Deutsch"], tracks.Select(t => t.Label));
        await rig.Do(c => c.SetAudio(tracks[1].Id));
        var subtitle = (await rig.Get(c => c.SubtitleTracks)).Single();
        await rig.Do(c => c.SetSubtitles(subtitle.Id));
        // The selections are read back from the Caster's track lists, so this confirms the TV's
        // state returned to the PC, not only that commands were sent.
        await TestEnv.Until(() => rig.Get(c => c.AudioTracks[1].Selected && c.SubtitleTracks[0].Selected && c.TvStyle == "vivid").Result, "tracks come back");
        // Null turns subtitles off on the TV.
        await rig.Do(c => c.SetSubtitles(null));
        await tv.WaitUntil(t => t.SubtitleId == null);
        await rig.Do(c => c.Stop());
        await tv.WaitUntil(t => t.State == "idle");
    }

    [Fact]
    public async Task NextAndPreviousFollowTheFolderInLogicalOrder()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"));
        var tv = rig.Tvs["Bedroom"];
        var dir = new TempDir().Path;
        // Plain string order would put "Episode 10" before "Episode 2". notes.txt must be skipped,
        // so Episode 2 has no previous and Episode 10 no next.
        Film(dir, "Episode 10.mkv");
        var second = Film(dir, "Episode 2.mkv");
        Film(dir, "notes.txt");
        await rig.Open(c => c.OpenFile(second));
        await tv.WaitUntil(t => t.Title == "Episode 2");
        Assert.False(await rig.Get(c => c.CanPrev));
        await rig.Do(c => c.Next());
        await tv.WaitUntil(t => t.Title == "Episode 10");
        Assert.False(await rig.Get(c => c.CanNext));
        // The TV's own remote steps the same way.
        tv.Request("prev");
        await tv.WaitUntil(t => t.Title == "Episode 2");
    }

    [Fact]
    public async Task TogetherTheTvsStartAtOneMomentAndARequestIsAnnounced()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"), new TvOptions("Kitchen"));
        var (bedroom, kitchen) = (rig.Tvs["Bedroom"], rig.Tvs["Kitchen"]);
        await rig.Open(c => c.OpenFile(Film(new TempDir().Path, "Film.mkv")));
        await bedroom.WaitUntil(t => t.State == "playing" && t.StartedAtTv != null);
        await kitchen.WaitUntil(t => t.State == "playing" && t.StartedAtTv != null);
        // Both clocks run at the same rate, so how long ago each started tells the moments apart.
        var apart = Math.Abs(bedroom.Clock - bedroom.StartedAtTv!.Value - (kitchen.Clock - kitchen.StartedAtTv!.Value));
        Assert.True(apart < 50, $"started {apart} ms apart");
        // The Bedroom TV is told the Kitchen TV is in its group.
        Assert.Contains("Kitchen", bedroom.Members);

        kitchen.Request("pause");
        // Kitchen's pause stops Bedroom too, and Bedroom gets a hint prefixed with the asking TV's
        // name. The window's Info carries the same prefix.
        await bedroom.WaitUntil(t => t.State == "paused" && t.Hints.Any(h => h.StartsWith("Kitchen: ")));
        Assert.StartsWith("Kitchen: ", await rig.Get(c => c.Info));
    }

    [Fact]
    public async Task TogetherTheEndStopsTheTimeAndPlayStartsBothFromTheTop()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"), new TvOptions("Kitchen"));
        var film = Path.Combine(new TempDir().Path, "Short.mkv");
        // FFmpeg makes a real two-second 128x72 H.264 clip, so the TVs genuinely reach the end.
        // The 30-second limit bounds the encode, and exit code 0 confirms it worked.
        Assert.Equal(0, (await Ffmpeg.Run(Ffmpeg.Exe!, $"-v error -f lavfi -i testsrc=size=128x72:rate=10 -t 2 -c:v libx264 -pix_fmt yuv420p \"{film}\"", TimeSpan.FromSeconds(30))).Code);
        await rig.Open(c => c.OpenFile(film));
        // A longer wait than the default, since the whole clip has to play out.
        foreach (var tv in rig.Tvs.Tvs) await tv.WaitUntil(t => t.State == "ended", 20000);
        await TestEnv.Until(() => rig.Get(c => c.PlayState == "ended" && !c.IsPlaying).Result, "the window shows the end");
        await Task.Delay(500);
        // After a further half second the position has not passed the duration, which shows the
        // clock stopped at the end.
        Assert.True(await rig.Get(c => c.DurationMs > 0 && c.PositionMs <= c.DurationMs), "the time stops at the end");

        await rig.Do(c => c.Toggle());
        foreach (var tv in rig.Tvs.Tvs)
        {
            await tv.WaitUntil(t => t.State == "playing");
            // Play after the end restarts each TV from position 0, as seen in the last start
            // message it received.
            Assert.Equal(0, tv.Received.Last(m => (string?)m["type"] == "start")["positionMs"]!.GetValue<long>());
        }
    }

    [Fact]
    public async Task ApartEachTvKeepsItsOwnFileAndSwitchingKeepsThePlay()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"), new TvOptions("Kitchen"));
        var (bedroom, kitchen) = (rig.Tvs["Bedroom"], rig.Tvs["Kitchen"]);
        var dir = new TempDir().Path;
        await rig.Open(c => c.OpenFile(Film(dir, "Together.mkv")));
        await kitchen.WaitUntil(t => t.State == "playing");
        // Loads are counted before going apart so that any reload caused by the switch would show
        // up.
        var loads = kitchen.Received.Count(m => (string?)m["type"] == "load");

        await rig.Do(c => c.SetApart(true));
        await Task.Delay(1500);
        // After 1.5 s no new load has arrived and Kitchen is still playing, so going apart did not
        // interrupt playback.
        Assert.Equal(loads, kitchen.Received.Count(m => (string?)m["type"] == "load"));
        Assert.Equal("playing", kitchen.State);

        // Addressed as "kitchen", the file still reaches the TV named Kitchen, and Bedroom keeps
        // its own file.
        await rig.Open(c => c.OpenFileOn("kitchen", Film(dir, "Alone.mkv")));
        await kitchen.WaitUntil(t => t.Title == "Alone" && t.State == "playing");
        Assert.Equal("Together", bedroom.Title);
        Assert.Equal("playing", bedroom.State);

        // Together again: Bedroom joins the group the window controls, Kitchen's.
        await rig.Do(c => c.SetApart(false));
        // Rejoining gives Bedroom Kitchen's file and playback, with the longer wait for the load.
        await bedroom.WaitUntil(t => t.Title == "Alone" && t.State == "playing", 20000);
        Assert.Equal("playing", kitchen.State);
    }

    [Fact]
    public async Task SyncBringsBackATvShowingSomethingElse()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"), new TvOptions("Kitchen"));
        var kitchen = rig.Tvs["Kitchen"];
        var dir = new TempDir().Path;
        await rig.Open(c => c.OpenFile(Film(dir, "Film.mkv")));
        await kitchen.WaitUntil(t => t.State == "playing");
        // The media id is kept so that Sync can be shown to bring back the same item.
        var id = kitchen.MediaId!;
        kitchen.StopLocally();
        // The Caster sees the local stop as a box with no state, and only then is Sync called.
        await TestEnv.Until(() => rig.Get(c => c.Boxes.Single(b => b.Name == "Kitchen").State == null).Result, "the PC sees it stop");
        await rig.Do(c => c.Sync());
        await kitchen.WaitUntil(t => t.MediaId == id && t.State == "playing", 20000);
    }

    [Fact]
    public async Task TvsAreFoundPairedAndComeBackAfterARestart()
    {
        // The TVs listen on the real discovery port, and settings start empty, so only discovery
        // can find them.
        TestEnv.FreshSettings();
        await using var tvs = await Receiver.StartAsync(Protocol.DiscoveryPort, new TvOptions("Bedroom"));
        var tv = tvs["Bedroom"];
        using var loop = new Loop();
        // The Caster posts its work to the loop, so its state is read through loop.Get rather than
        // directly.
        var caster = new Caster(loop.Post);
        // Saved at an old port: found by discovery at the new one, it is moved there.
        caster.Settings.Devices.Add(new SavedDevice { Id = tv.Id, Name = tv.Name, Address = "127.0.0.1", Port = 1 });
        caster.Settings.Save();
        await caster.StartAsync();
        await TestEnv.Until(() => loop.Get(() => caster.Known.Any(d => d.Id == tv.Id && d.Port == tv.Port) && caster.AnyConnected).Result, "found and moved");
        await tv.WaitUntil(t => t.IssuedToken != null);
        // The token the TV issued on pairing is kept in settings under the TV's id.
        await TestEnv.Until(() => loop.Get(() => caster.Settings.Tokens.ContainsKey(tv.Id)).Result, "token kept");
        await caster.DisposeAsync();

        // A new Caster loads the settings the first one saved. Its second hello must present the
        // saved token and use the corrected port.
        var again = new Caster(loop.Post);
        await again.StartAsync();
        await tv.WaitUntil(t => t.Hellos == 2 && t.Connected);
        Assert.Equal(tv.IssuedToken, tv.HelloToken);
        Assert.Equal(tv.Port, again.Settings.Devices.Single().Port);
        await again.DisposeAsync();
    }

    [Fact]
    public async Task AStyleSetAtOnceAfterTheStartReachesASavedTv()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"));
        // As App does with --style: the saved TV is still connecting.
        await rig.Restart();
        await rig.Do(c => c.SetTvStyle(null, "vivid"));
        await rig.Tvs["Bedroom"].WaitUntil(t => t.Style == "vivid");
    }

    [Fact]
    public async Task AnUnknownTvPlaysNothing()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"));
        await rig.Open(c => c.OpenFileOn("Garage", Film(new TempDir().Path, "Film.mkv")));
        // An unknown TV name gives an error that names it.
        Assert.Equal(InfoLevel.Error, await rig.Get(c => c.InfoLevel));
        Assert.Contains("Garage", await rig.Get(c => c.Info));
        // A short wait, so a late load to Bedroom would still be caught.
        await Task.Delay(300);
        Assert.DoesNotContain(rig.Tvs["Bedroom"].Received, m => (string?)m["type"] == "load");
    }

    [Fact]
    public async Task TheFolderListShowsEntersGoesUpAndOpens()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"));
        var dir = new TempDir().Path;
        Directory.CreateDirectory(Path.Combine(dir, "Season 1"));
        var inner = Film(Path.Combine(dir, "Season 1"), "Pilot.mkv");
        Film(dir, "b 10.mp4");
        Film(dir, "B 9.mkv");
        await rig.Do(c => c.ChooseFolder(dir));
        // The folder comes first, then files in case-insensitive logical order: 9 before 10. Both
        // .mkv and .mp4 are listed.
        Assert.Equal(["Season 1", "B 9.mkv", "b 10.mp4"], await rig.Get(c => c.FolderItems.Select(i => i.Entry.Name).ToList()));
        // Choosing a folder adds it to the libraries, named after its last path segment.
        Assert.Contains(await rig.Get(c => c.Settings.Libraries), l => l.Path == dir && l.Name == Path.GetFileName(dir));

        // OpenItem on a folder enters it, Up returns to the parent, and ClearFolder empties the
        // list.
        await rig.Do(c => c.OpenItem(Path.Combine(dir, "Season 1")));
        Assert.Equal(["Pilot.mkv"], await rig.Get(c => c.FolderItems.Select(i => i.Entry.Name).ToList()));
        await rig.Do(c => c.Up());
        Assert.Equal(dir, await rig.Get(c => c.FolderShown));
        await rig.Do(c => c.ClearFolder());
        Assert.Empty(await rig.Get(c => c.FolderItems));

        // OpenItem on a file plays it and makes its path the current item, even with no folder
        // shown.
        await rig.Open(c => c.OpenItem(inner));
        await rig.Tvs["Bedroom"].WaitUntil(t => t.Title == "Pilot" && t.State == "playing");
        Assert.Equal(inner, await rig.Get(c => c.CurrentItem));
    }
}

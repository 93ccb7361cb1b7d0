/*
 * Converting what a TV cannot play, through Caster and stand-in TVs, on small files that Debian's
 * FFmpeg makes here.
 */
using PC2TV.Core;
using PC2TV.Stubs;
using Xunit;

namespace PC2TV.Tests;

/// <summary>
/// Each test makes a small HEVC film with FFmpeg and plays it through a Rig, then checks which URL
/// the TV loaded, /media/ for the file and /tx/ for a transcode, along with what it fetched and the
/// reason it was given.
/// </summary>
public class TranscodeTests
{
    /// <summary>
    /// Caps that list AVC as the only video type.
    /// </summary>
    const string AvcOnly = """{"video":["video/avc"],"styles":[]}""";

    /// <summary>Two seconds of 256x144 HEVC in Matroska.</summary>
    static async Task<string> Hevc()
    {
        var path = Path.Combine(new TempDir().Path, "Hevc Film.mkv");
        // A two-second test pattern encoded with libx265. A nonzero exit fails the test with
        // FFmpeg's log.
        var (code, log) = await Ffmpeg.Run(Ffmpeg.Exe!, $"-v error -f lavfi -i testsrc=size=256x144:rate=25 -t 2 -c:v libx265 -preset ultrafast -x265-params log-level=none \"{path}\"", TimeSpan.FromSeconds(30));
        Assert.True(code == 0, log);
        return path;
    }

    static bool IsMatroska(byte[]? bytes) => bytes is [0x1A, 0x45, 0xDF, 0xA3, ..];

    /// <summary>The height of what a TV fetched, by FFmpeg's own report.</summary>
    static async Task<int> Height(byte[] stream)
    {
        var path = Path.Combine(new TempDir().Path, "fetched.mkv");
        await File.WriteAllBytesAsync(path, stream);
        // Writes the fetched bytes to a file, since ProbeAsync reads a path.
        return (await Transcoding.ProbeAsync(path))!.Video!.Height;
    }

    [Fact]
    public async Task ATvWithoutHevcGetsAMatroskaTranscodeAndOneWithItTheFile()
    {
        // Old can play only AVC, while New keeps the default caps.
        await using var rig = await Rig.StartAsync(new TvOptions("Old", CapsJson: AvcOnly), new TvOptions("New"));
        await rig.Do(c => c.SetApart(true));
        var film = await Hevc();
        var (old, @new) = (rig.Tvs["Old"], rig.Tvs["New"]);
        await rig.Open(c => c.OpenFileOn("Old", film));
        await old.WaitUntil(t => t.State == "playing");
        // A TV without HEVC gets a Matroska transcode, and the reason names the codec.
        Assert.Contains("/tx/", old.Url);
        Assert.True(IsMatroska(old.Fetched));
        Assert.Equal(Loc.In("en", "Transcode.Codec", "HEVC"), old.Reason);
        Assert.Contains(Loc.T("Transcode.Cpu"), await rig.Get(c => c.Info));
        await rig.Open(c => c.OpenFileOn("New", film));
        await @new.WaitUntil(t => t.State == "playing");
        // A TV with HEVC gets the original bytes and no reason.
        Assert.Equal(File.ReadAllBytes(film), @new.Fetched);
        Assert.Null(@new.Reason);

        // A seek fetches the stream again from that moment.
        await rig.Do(c => { c.Choose(old.Id); c.SeekTo(1000); });
        await old.WaitUntil(t => t.Url!.Contains("&t=1000") && IsMatroska(t.Fetched));
    }

    [Fact]
    public async Task ATvThatFailsTheOriginalIsReloadedWithATranscode()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"));
        var tv = rig.Tvs["Bedroom"];
        tv.FailOriginals = "Decoder not found.";
        var film = await Hevc();
        await rig.Open(c => c.OpenFile(film));
        await tv.WaitUntil(t => t.Url?.Contains("/tx/") == true && t.State == "playing");
        // The TV's error becomes the reason with its trailing period dropped.
        Assert.Equal("Decoder not found", tv.Reason);
        Assert.True(IsMatroska(tv.Fetched));
    }

    [Fact]
    public async Task AHeightLimitFromTheTvScalesTheTranscode()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"));
        var tv = rig.Tvs["Bedroom"];
        var film = await Hevc();
        await rig.Open(c => c.OpenFile(film));
        // The original plays first, and only the limit sent afterwards forces a transcode.
        await tv.WaitUntil(t => t.State == "playing" && t.Url?.Contains("/media/") == true);
        tv.Limits(72);
        await tv.WaitUntil(t => t.Url?.Contains("/tx/") == true && t.State == "playing");
        // The limit of 72 halves the 144-pixel height.
        Assert.Equal(72, await Height(tv.Fetched!));
        Assert.Equal(Loc.In("en", "Transcode.Cap", 72), tv.Reason);
    }
}

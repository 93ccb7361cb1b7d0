/*
 * Checks transcoding end to end. A real file written by ffmpeg is probed, and Decide is shown to
 * give its reasons for converting, pick an encoder and handle HDR. Arguments is checked for the
 * ffmpeg command line it builds from a plan. Small builders make synthetic streams, formats and TV
 * capability JSON, so each Decide call changes one property against a TV that otherwise plays the
 * file as is.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using PC2TV;
using PC2TV.Core;
using Xunit;

namespace PC2TV.Tests;

public class TranscodingTests
{
    /// <summary>
    /// Builds a video stream at index 0. Its defaults (8-bit 1080p H.264, no HDR transfer) need no
    /// conversion on the Tv capabilities below.
    /// </summary>
    static MediaStream Video(string codec = "h264", string pix = "yuv420p", int w = 1920, int h = 1080, string? hdr = null) =>
        new(0, "Video", codec, null, pix, w, h, 0, hdr, false, false);

    /// <summary>
    /// Wraps the video and any extra streams in a 60-second format; the default Matroska container
    /// is one the Tv accepts.
    /// </summary>
    static MediaFormat Format(MediaStream v, string container = "matroska,webm", params MediaStream[] more) =>
        new(container, 60000, [v, .. more]);

    static JsonObject Caps(string json) => JsonNode.Parse(json)!.AsObject();

    // A TV that plays H.264 and HEVC Main10 up to 1080p and shows HDR10.
    const string Tv = """{"video":["video/avc","video/hevc"],"hdr":["HDR10"],"videoDecoders":[{"mime":"video/hevc","maxWidth":1920,"maxHeight":1080,"profiles":[1,2]}]}""";
    /// <summary>
    /// Encoders offered to Decide; with hevc_nvenc present, a TV that takes HEVC Main10 gets HEVC.
    /// </summary>
    static readonly string[] All = ["h264_nvenc", "hevc_nvenc", "libx264"];

    /// <summary>
    /// Fails the test when Decide returned no plan; otherwise gives the plan's English reason.
    /// </summary>
    static string Why(TranscodePlan? plan) => Assert.IsType<TranscodePlan>(plan).Reason("en");

    [Fact]
    public async Task ProbeReadsFfmpegsReportOfARealFile()
    {
        using var dir = new TempDir();
        dir.Write("s.srt", Encoding.UTF8.GetBytes("1\n00:00:00,000 --> 00:00:00,900\nHi\n"));
        // Needs PC2TV_FFMPEG to name an ffmpeg binary, which writes the sample files below.
        var ffmpeg = Environment.GetEnvironmentVariable("PC2TV_FFMPEG")!;
        var cover = $"-y -f lavfi -i color=c=red:s=16x16 -frames:v 1 \"{dir.Path}/cover.png\"";
        // One second of 128x72 video as 10-bit HEVC tagged PQ and BT.2020, with six-channel AC3
        // audio, an SRT track and the PNG attached, so each field the probe reads has a known
        // value.
        var film = $"-y -f lavfi -i testsrc=s=128x72:d=1:r=10 -f lavfi -i sine=d=1 -i \"{dir.Path}/s.srt\" -attach \"{dir.Path}/cover.png\" " +
            "-metadata:s:t mimetype=image/png -map 0 -map 1 -map 2 -c:v libx265 -preset ultrafast -x265-params log-level=none -pix_fmt yuv420p10le " +
            "-color_trc smpte2084 -color_primaries bt2020 -colorspace bt2020nc -c:a ac3 -ac 6 -metadata:s:a:0 language=eng -c:s srt " +
            $"\"{dir.Path}/film.mkv\"";
        foreach (var args in new[] { cover, film })
            Assert.Equal(0, (await Ffmpeg.Run(ffmpeg, "-hide_banner -loglevel error " + args, TimeSpan.FromSeconds(30))).Code);

        var f = Assert.IsType<MediaFormat>(await Transcoding.ProbeAsync(Path.Combine(dir.Path, "film.mkv")));
        Assert.Equal("matroska,webm", f.Container);
        // Allows 100 ms either side of the one second asked for, since the muxed duration need not
        // be exact.
        Assert.InRange(f.DurationMs, 900, 1100);
        var v = Assert.IsType<MediaStream>(f.Video);
        Assert.Equal((0, "hevc", "Main 10", true, "smpte2084", 128, 72), (v.Index, v.Codec, v.Profile, v.TenBit, v.HdrTransfer, v.Width, v.Height));
        Assert.Equal(6, Assert.Single(f.Audio).Channels);
        Assert.Equal("subrip", Assert.Single(f.Subtitles).Codec);
        // The attached PNG shows up as a separate video stream flagged Cover, apart from f.Video
        // at index 0.
        Assert.Contains(f.Streams, s => s.Kind == "Video" && s.Cover);
        // Error text from ffmpeg, rather than a stream report, parses to null.
        Assert.Null(Transcoding.Parse("film.mkv: Invalid data found when processing input"));
    }

    [Fact]
    public void ReasonsComeInTheirOrder()
    {
        var tv = Caps(Tv);
        // Each case breaks a single rule, taken in turn: container, codec, bit depth for the
        // codec, HDR support, decoder size, then the user's height cap.
        Assert.Equal(Loc.In("en", "Transcode.Container", "ASF"), Why(Transcoding.Decide(Format(Video(), "asf"), tv, null, null, All)));
        Assert.Equal(Loc.In("en", "Transcode.Codec", "VP9"), Why(Transcoding.Decide(Format(Video("vp9")), tv, null, null, All)));
        Assert.Equal(Loc.In("en", "Transcode.Codec", "H.264 " + Loc.In("en", "Transcode.Bits", 10)),
            Why(Transcoding.Decide(Format(Video(pix: "yuv420p10le")), tv, null, null, All)));
        // Dropping profile 2 leaves the HEVC decoder without Main10, so 10-bit HEVC must be
        // converted.
        var main = Caps(Tv.Replace("[1,2]", "[1]"));
        Assert.Equal(Loc.In("en", "Transcode.Codec", "HEVC " + Loc.In("en", "Transcode.Bits", 10)),
            Why(Transcoding.Decide(Format(Video("hevc", "yuv420p10le")), main, null, null, All)));
        Assert.Equal(Loc.In("en", "Transcode.NoHdr"),
            Why(Transcoding.Decide(Format(Video("hevc", "yuv420p10le", hdr: "smpte2084")), Caps(Tv.Replace("\"HDR10\"", "")), null, null, All)));
        // 2160p HEVC exceeds the decoder's 1080 maximum height, so the plan scales down to 1080.
        var big = Transcoding.Decide(Format(Video("hevc", w: 3840, h: 2160)), tv, null, null, All);
        Assert.Equal(Loc.In("en", "Transcode.TooBig", "HEVC", 2160), Why(big));
        Assert.Equal(1080, big!.Height);
        // A 720 cap on a file that otherwise plays as is still yields a plan, scaled to 720.
        var capped = Transcoding.Decide(Format(Video()), tv, 720, null, All);
        Assert.Equal(Loc.In("en", "Transcode.Cap", 720), Why(capped));
        Assert.Equal(720, capped!.Height);
        // A forced reason wins over all, trimmed of its closing dots; one of only dots is generic.
        Assert.Equal("Decoder failed", Why(Transcoding.Decide(Format(Video(), "asf"), tv, null, "Decoder failed. ", All)));
        Assert.Equal(Loc.In("en", "Transcode.BoxFailed"), Why(Transcoding.Decide(Format(Video()), tv, null, " .", All)));
        // With no rule broken and no forced reason, Decide returns null, meaning the file plays as
        // is.
        Assert.Null(Transcoding.Decide(Format(Video()), tv, null, null, All));
        // With no encoders no plan is made, even though the cap asks for one.
        Assert.Null(Transcoding.Decide(Format(Video()), tv, 720, null, []));
    }

    [Fact]
    public void EncoderPrefersHevcOnlyWhenTheTvTakesMain10()
    {
        // The forced reason "x" makes Decide return a plan for a file that needs none, so only the
        // encoder choice is tested.
        string? Pick(string caps, params string[] encoders) => Transcoding.Decide(Format(Video()), Caps(caps), null, "x", encoders)?.Encoder;
        Assert.Equal("hevc_nvenc", Pick(Tv, All));
        Assert.Equal("h264_nvenc", Pick(Tv.Replace("[1,2]", "[1]"), All));
        Assert.Equal("h264_nvenc", Pick("""{"video":["video/avc"]}""", All));
        Assert.Equal("libx264", Pick(Tv, "libx264"));
        // An HEVC-only encoder and a TV without Main10 leave no usable encoder, so there is no
        // plan.
        Assert.Null(Pick(Tv.Replace("[1,2]", "[1]"), "hevc_amf"));
    }

    [Fact]
    public void HdrIsToneMappedUnlessATenBitEncoderAndTheTvKeepIt()
    {
        var pq = Format(Video("hevc", "yuv420p10le", hdr: "smpte2084"));
        // On a TV without HDR10, PQ input is tone mapped and the output carries no HDR.
        var sdrTv = Transcoding.Decide(pq, Caps(Tv.Replace("\"HDR10\"", "")), null, null, ["hevc_nvenc"])!;
        Assert.Equal((true, false), (sdrTv.ToneMap, sdrTv.Hdr));
        // An HDR10 TV with a 10-bit HEVC encoder keeps HDR at 10 bits, with no tone map.
        var hdrTv = Transcoding.Decide(pq, Caps(Tv), null, "x", ["hevc_nvenc"])!;
        Assert.Equal((false, true, true), (hdrTv.ToneMap, hdrTv.Hdr, hdrTv.TenBit));
        // libx264 gives 8-bit output here, so the same HDR TV still gets a tone-mapped SDR stream.
        var eightBit = Transcoding.Decide(pq, Caps(Tv), null, "x", ["libx264"])!;
        Assert.Equal((true, false, false), (eightBit.ToneMap, eightBit.Hdr, eightBit.TenBit));
    }

    [Fact]
    public void ArgumentsCarryThePlan()
    {
        // A 2160p PQ HEVC video with audio and subtitle tracks of different kinds, so Arguments
        // must map, convert, copy and drop tracks.
        var f = Format(Video("hevc", "yuv420p10le", 3840, 2160, "smpte2084"), "matroska,webm",
            new(1, "Audio", "wmapro", null, null, 0, 0, 6, null, false, false),
            new(2, "Audio", "aac", null, null, 0, 0, 2, null, false, false),
            new(3, "Subtitle", "mov_text", null, null, 0, 0, 0, null, false, false),
            new(4, "Subtitle", "eia_608", null, null, 0, 0, 0, null, false, false));
        var culture = CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma, so the -ss 90.5 check proves numbers are
        // written culture-independently; finally restores the culture for other tests.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            // A plan for hevc_nvenc at 1080 with 10-bit HDR kept; the 90500 ms start offset
            // becomes -ss 90.5 placed before -i.
            var hdr = Transcoding.Arguments("in.mkv", f, new(_ => "", "hevc_nvenc", 1080, true, false, true), 90500);
            Assert.Contains("-ss 90.5 -i \"in.mkv\" -map 0:0 -map 0:1 -map 0:2 -map 0:3 -vf \"scale=-2:1080\" ", hdr);
            Assert.Contains("-pix_fmt p010le -color_primaries bt2020 -color_trc smpte2084 -colorspace bt2020nc ", hdr);
            // Six-channel WMA Pro is re-encoded to AC3 at 640k, AAC is copied, and mov_text
            // becomes SRT.
            Assert.Contains("-c:a:0 ac3 -b:a:0 640k -c:a:1 copy -c:s:0 srt ", hdr);
            // The EIA-608 caption track is left out of the stream maps.
            Assert.DoesNotContain("0:4", hdr);
            // Height 0 gives no scale filter, tone mapping adds a hable curve with BT.709 tags,
            // and an offset of 0 leaves out -ss.
            var sdr = Transcoding.Arguments("in.mkv", f, new(_ => "", "libx264", 0, false, true, false), 0);
            Assert.DoesNotContain("-ss", sdr);
            Assert.Contains("tonemap=hable", sdr);
            Assert.DoesNotContain("scale=-2", sdr);
            Assert.Contains("-pix_fmt yuv420p -color_primaries bt709 -color_trc bt709 ", sdr);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}

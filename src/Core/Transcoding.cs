/*
 * Reads FFmpeg's stream report for a video file, decides whether and how the TV needs it
 * re-encoded, and builds the FFmpeg command line that does it. ProbeAsync caches a Parse of
 * FFmpeg's stderr, giving a MediaFormat of container, duration and streams. Decide compares that
 * format with the TV's reported capabilities (the caps JSON) and a user height limit. It returns a
 * TranscodePlan with a localized reason, an encoder and a target height, or null when copying
 * works or no encoder fits. Arguments turns the format and plan into FFmpeg options that write
 * Matroska to stdout.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace PC2TV.Core;

public static partial class Transcoding
{
    /// <summary>
    /// Codec to MIME type, as listed in the caps "video" array and "videoDecoders" entries; a codec
    /// missing here is always reported as unsupported by WhyNot.
    /// </summary>
    static readonly Dictionary<string, string> Mimes = new()
    {
        ["h264"] = "video/avc",
        ["hevc"] = "video/hevc",
        ["vp9"] = "video/x-vnd.on2.vp9",
        ["vp8"] = "video/x-vnd.on2.vp8",
        ["av1"] = "video/av01",
        ["mpeg2video"] = "video/mpeg2",
        ["mpeg4"] = "video/mp4v-es",
        ["h263"] = "video/3gpp",
        ["vc1"] = "video/wvc1",
    };

    /// <summary>
    /// Display names used in the localized reasons; codecs not listed fall back to their raw FFmpeg
    /// name.
    /// </summary>
    static readonly Dictionary<string, string> Names = new()
    {
        ["h264"] = "H.264",
        ["hevc"] = "HEVC",
        ["vp9"] = "VP9",
        ["vp8"] = "VP8",
        ["av1"] = "AV1",
        ["mpeg2video"] = "MPEG-2",
        ["mpeg1video"] = "MPEG-1",
        ["mpeg4"] = "MPEG-4 (DivX/XviD)",
        ["h263"] = "H.263",
        ["vc1"] = "VC-1",
        ["wmv1"] = "WMV 7",
        ["wmv2"] = "WMV 8",
        ["wmv3"] = "WMV 9",
        ["msmpeg4v1"] = "MS MPEG-4",
        ["msmpeg4v2"] = "MS MPEG-4",
        ["msmpeg4v3"] = "DivX 3",
        ["rv10"] = "RealVideo",
        ["rv20"] = "RealVideo",
        ["rv30"] = "RealVideo",
        ["rv40"] = "RealVideo",
        ["mjpeg"] = "Motion JPEG",
        ["prores"] = "ProRes",
        ["dnxhd"] = "DNxHD",
        ["theora"] = "Theora",
        ["flv1"] = "Sorenson",
    };

    // Containers and audio codecs the TV doesn't play as they are.
    static readonly string[] ForeignContainers = ["asf", "rm"], ForeignAudio =
        ["wmav1", "wmav2", "wmapro", "wmavoice", "cook", "ra_144", "ra_288", "sipr", "atrac3", "atrac3p"];

    // Probe results by path, size and modification time.
    static readonly ConcurrentDictionary<string, Task<MediaFormat?>> probes = new();

    /// <summary>
    /// Repeated calls for an unchanged file share one probe task, because the key changes whenever
    /// the file's size or last-write time changes.
    /// </summary>
    public static Task<MediaFormat?> ProbeAsync(string path)
    {
        string key;
        // If the file can't be stat'ed, null is returned at once and nothing is cached.
        try { var fi = new FileInfo(path); key = $"{path.ToLowerInvariant()}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}"; }
        catch { return Task.FromResult<MediaFormat?>(null); }
        // GetOrAdd may run Probe more than once under a race, but every caller gets the one stored
        // task.
        var task = probes.GetOrAdd(key, _ => Probe(path));
        // Don't hold a dead verdict — a transient failure would otherwise stick for the whole session.
        _ = task.ContinueWith(t => { if (t.Result is null) probes.TryRemove(key, out _); }, TaskScheduler.Default);
        return task;
    }

    /// <summary>
    /// Returns null when no FFmpeg executable is found, when the run fails, or when the output
    /// holds no streams.
    /// </summary>
    static async Task<MediaFormat?> Probe(string path)
    {
        var ffmpeg = Ffmpeg.Exe;
        if (ffmpeg is null) return null;
        // With only an input and no output, FFmpeg prints the stream report to stderr and exits,
        // so stderr is what gets parsed; the run is limited to 20 seconds.
        try { var (_, err) = await Ffmpeg.Run(ffmpeg, $"-hide_banner -i \"{path}\"", TimeSpan.FromSeconds(20)); return Parse(err); }
        catch { return null; }
    }

    /// <summary>
    /// StreamLine captures the stream number, the kind and the rest of the line, skipping an
    /// optional bracketed id and parenthesized language tag. Size takes the first 2–5 digit by 2–5
    /// digit pair.
    /// </summary>
    static readonly Regex StreamLine = new("^\\s*Stream #0:(\\d+)(?:\\[[^\\]]*\\])?(?:\\([^)]*\\))?: (Video|Audio|Subtitle|Attachment|Data): (.*)$", RegexOptions.Compiled),
        DurationLine = new("Duration: (\\d+):(\\d+):(\\d+)\\.(\\d+)", RegexOptions.Compiled),
        Size = new(", (\\d{2,5})x(\\d{2,5})", RegexOptions.Compiled);

    /// <summary>
    /// Only input #0 is read. Container is the text between "Input #0, " and ", from '", and
    /// duration comes from the Duration line.
    /// </summary>
    public static MediaFormat? Parse(string text)
    {
        var container = "";
        long durationMs = 0;
        var streams = new List<MediaStream>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("Input #0, "))
            {
                var from = line.IndexOf(", from '", StringComparison.Ordinal);
                // "Input #0, " is 10 characters long, so the container runs from index 10 up to ",
                // from '".
                if (from > 10) container = line[10..from];
                continue;
            }
            // Example: "Duration: 01:02:03.45" gives ((1*60+2)*60+3)*1000 + 0.45*1000 = 3723450
            // ms. The fraction is parsed with the invariant culture so a comma decimal separator
            // can't break it.
            if (DurationLine.Match(line) is { Success: true } d)
                durationMs = ((long.Parse(d.Groups[1].Value) * 60 + long.Parse(d.Groups[2].Value)) * 60 + long.Parse(d.Groups[3].Value)) * 1000 + (long)(double.Parse("0." + d.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture) * 1000);
            else if (StreamLine.Match(line) is { Success: true } m) streams.Add(ParseStream(int.Parse(m.Groups[1].Value), m.Groups[2].Value, m.Groups[3].Value));
        }
        // A report with no stream lines, such as an error for an unreadable file, yields null.
        return streams.Count > 0
            ? new MediaFormat(container, durationMs, streams) : null;
    }

    // codec [(profile)] [(tag)], ...
    static MediaStream ParseStream(int index, string kind, string rest)
    {
        // The codec name is the leading run of letters, digits, '-' and '_'.
        var end = 0;
        while (end < rest.Length && (char.IsLetterOrDigit(rest[end]) || rest[end] is '-' or '_')) end++;
        var codec = rest[..end];
        var cursor = end;
        string? profile = null;
        // Skip codec tags and encoder names; keep the first other parenthesis as the profile.
        while (cursor + 1 < rest.Length && rest[cursor] == ' ' && rest[cursor + 1] == '(')
        {
            // Nested parentheses are handled by Matching; an unclosed one stops the scan and
            // leaves the rest for the field parsing below.
            var close = Matching(rest, cursor + 1);
            if (close < 0) break;
            var inside = rest[(cursor + 2)..close];
            // Parentheses holding a codec tag in FFmpeg's "name / 0x…" form, or an encoder name
            // starting with "lib", are skipped. For example, in "h264 (High) (avc1 / 0x…)" the
            // profile is "High".
            if (!inside.Contains(" / 0x") && !inside.StartsWith("lib") && profile is null) profile = inside;
            cursor = close + 1;
        }
        var parts = rest[cursor..];

        string? pixelFormat = null, transfer = null;
        int width = 0, height = 0, channels = 0;
        // Video fields look like ", yuv420p10le(tv, bt2020nc/bt2020/smpte2084, progressive),
        // 3840x2160, …". The word after the comma is the pixel format, and the parenthesis right
        // after it is kept whole as color info.
        if (kind == "Video" && parts.StartsWith(", "))
        {
            var f = 2;
            while (f < parts.Length && (char.IsLetterOrDigit(parts[f]) || parts[f] == '_')) f++;
            pixelFormat = parts[2..f];
            if (f < parts.Length && parts[f] == '(')
            {
                var close = Matching(parts, f);
                if (close > f) transfer = parts[(f + 1)..close];
            }
            // Without a size match, width and height stay 0.
            if (Size.Match(parts) is { Success: true } s) { width = int.Parse(s.Groups[1].Value); height = int.Parse(s.Groups[2].Value); }
        }
        if (kind == "Audio")
        {
            // Audio fields are sample rate, layout, sample format. For "48000 Hz, 5.1(side), fltp"
            // the layout is "5.1(side)", which the n.m rule turns into 5+1 = 6 channels.
            var fields = parts.Split(", ", StringSplitOptions.RemoveEmptyEntries);
            var layout = fields.Length > 1 ? fields[1] : "";
            // Any layout not recognized here, including a missing one, counts as 2 channels.
            channels = layout switch
            {
                var l when l.StartsWith("mono") => 1,
                var l when l.StartsWith("stereo") => 2,
                var l when l.StartsWith("quad") => 4,
                var l when Regex.Match(l, "^(\\d+)\\.(\\d+)") is { Success: true } m => int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value),
                var l when Regex.Match(l, "^(\\d+) channels") is { Success: true } m => int.Parse(m.Groups[1].Value),
                _ => 2,
            };
        }
        // The HDR transfer is only PQ (smpte2084) or HLG (arib-std-b67), found anywhere in the
        // color info; anything else is treated as SDR.
        var hdr = transfer?.Contains("smpte2084") == true ? "smpte2084" : transfer?.Contains("arib-std-b67") == true ? "arib-std-b67" : null;
        // Interlacing comes from the field-order words FFmpeg writes in the same parenthesis; a
        // stream with no color info is never marked interlaced.
        var interlaced = transfer is not null && (transfer.Contains("top first") || transfer.Contains("bottom first") || transfer.Contains("top coded first") || transfer.Contains("bottom coded first"));
        return new(index, kind, codec, profile, pixelFormat, width, height, channels, hdr, interlaced, rest.Contains("(attached pic)"));
    }

    /// <summary>
    /// Returns the index of the ')' that closes the '(' at open by counting depth, or -1 if it is
    /// never closed.
    /// </summary>
    static int Matching(string s, int open)
    {
        var depth = 0;
        for (var i = open; i < s.Length; i++)
            if (s[i] == '(') depth++;
            else if (s[i] == ')' && --depth == 0) return i;
        return -1;
    }

    // ---------- Deciding ----------

    const int HevcMain10 = 2, Vp9Profile2 = 4, Vp9Profile2Hdr = 4096, Av1Main10 = 2;

    /// <summary>
    /// Reasons are chosen in order: a forced reason first, then WhyNot, then PQ HDR the TV can't
    /// show, then a frame larger than the decoder allows, then the user's height limit. A null
    /// result means play the file as it is, either because nothing needs re-encoding or because no
    /// encoder is available.
    /// </summary>
    public static TranscodePlan? Decide(MediaFormat format, JsonObject? caps, int? maxHeight, string? forced, IReadOnlyList<string> encoders)
    {
        var v = format.Video;
        if (v is null) return null;
        var hdrCodec = v.HdrTransfer is not null;
        var tvHdr = TvHdr(caps);
        // With no "hdr" list in caps the TV is assumed to take HDR. HLG is accepted when the TV
        // lists HLG or HDR10, while PQ needs HDR10.
        var tvTakes = tvHdr is null || (v.HdrTransfer == "arib-std-b67" ? tvHdr.Contains("HLG") || tvHdr.Contains("HDR10") : tvHdr.Contains("HDR10"));

        var words = forced?.TrimEnd('.', ' ');
        // The reason is a function of language so it can be localized later. A forced text that is
        // empty after trimming dots and spaces becomes the generic box-failed message.
        Func<string, string>? reason = forced is null ? WhyNot(format, v, caps)
            : string.IsNullOrEmpty(words) ? lang => Loc.In(lang, "Transcode.BoxFailed") : _ => words;
        if (reason is null && v.HdrTransfer == "smpte2084" && !tvTakes)
            reason = lang => Loc.In(lang, "Transcode.NoHdr");

        var height = v.Height;
        // Cap returns non-null only when the source frame is larger than the decoder's maximum for
        // its own codec.
        if (Mimes.TryGetValue(v.Codec, out var mime) && Cap(caps, mime, v.Width, v.Height) is not null && reason is null)
            reason = lang => Loc.In(lang, "Transcode.TooBig", Names.GetValueOrDefault(v.Codec, v.Codec), height);
        if (maxHeight is > 0 && height > maxHeight && reason is null)
            reason = lang => Loc.In(lang, "Transcode.Cap", (int)maxHeight);
        if (reason is null || encoders.Count == 0) return null;

        var profiles = Profiles(caps, "video/hevc");
        // Without caps, HEVC is assumed to work. Otherwise the TV must list HEVC and must either
        // give no profile list or include Main10.
        var hevcOk = caps is null || (Supports(caps, "video/hevc") && (profiles is null || profiles.Contains(HevcMain10)));
        // Hardware HEVC is preferred, then hardware H.264, then libx264; within a prefix the first
        // match in the encoders list wins.
        var codec = (hevcOk ? encoders.FirstOrDefault(e => e.StartsWith("hevc_")) : null) ?? encoders.FirstOrDefault(e => e.StartsWith("h264_")) ?? encoders.FirstOrDefault(e => e == "libx264");
        if (codec is null) return null;

        // The TV's decoder has a largest frame; the cap keeps the aspect ratio within it.
        var ceiling = Cap(caps, codec.StartsWith("hevc") ? "video/hevc" : "video/avc", v.Width, v.Height) ?? height;
        if (maxHeight > 0) ceiling = Math.Min(ceiling, maxHeight.Value);
        if (codec.StartsWith("h264") || codec == "libx264") ceiling = Math.Min(ceiling, 1080);
        ceiling = Math.Min(ceiling, height);
        // Only the NVENC and QSV HEVC encoders produce 10-bit output.
        var ten = codec is "hevc_nvenc" or "hevc_qsv";
        // An HDR source is tone-mapped unless a 10-bit encoder and a TV that takes HDR keep it;
        // Arguments then tags the output as HDR.
        var toneMap = hdrCodec && !(ten && tvTakes);
        // A target height equal to the source is stored as 0, which makes Arguments leave out the
        // scale filter.
        return new(reason, codec, ceiling == height ? 0 : ceiling, ten, toneMap, hdrCodec && !toneMap);
    }

    // Which HDR formats the TV takes: the caps' "hdr" list.
    static List<string>? TvHdr(JsonObject? caps) => caps?["hdr"] is JsonArray a ? a.Select(h => h?.GetValue<string>() ?? "").ToList() : null;

    // Why the TV can't take this copied, or null when it can.
    static Func<string, string>? WhyNot(MediaFormat format, MediaStream video, JsonObject? caps)
    {
        // Codecs missing from Names are shown in upper case here, unlike in Decide.
        var name = Names.GetValueOrDefault(video.Codec, video.Codec.ToUpperInvariant());
        // FFmpeg can report several comma-separated format names, so each name is checked against
        // the foreign list.
        if (ForeignContainers.Any(c => format.Container.Split(',').Contains(c)))
            return lang => Loc.In(lang, "Transcode.Container", format.Container.ToUpperInvariant());
        if (!Mimes.TryGetValue(video.Codec, out var mime)) return NotShown(name);
        // When caps has no "video" list, any mapped codec is accepted without profile checks.
        if (caps?["video"] is not JsonArray supported) return null;
        if (!supported.Any(v => (v?.GetValue<string>()) == mime))
            return NotShown(name);

        var profiles = Profiles(caps, mime);
        var pixel = video.PixelFormat ?? "";
        switch (video.Codec)
        {
            // The cases run in order. H.264 passes only as 8-bit without 4:2:2 or 4:4:4, and every
            // other H.264 reaches the last h264 case.
            case "h264" when !video.TenBit && !pixel.Contains("422") && !pixel.Contains("444"): return null;
            case "hevc" when pixel.Contains("422") || pixel.Contains("444") || pixel.Contains("12"): return NotShown("HEVC 4:2:2/4:4:4/", 12);
            case "hevc" when video.TenBit && profiles is not null && !profiles.Contains(HevcMain10): return NotShown("HEVC ", 10);
            case "vp9" when video.TenBit && profiles is not null && !profiles.Contains(Vp9Profile2) && !profiles.Contains(Vp9Profile2Hdr): return NotShown("VP9 ", 10);
            case "av1" when video.TenBit && profiles is not null && !profiles.Contains(Av1Main10): return NotShown("AV1 ", 10);
            case "h264": return NotShown("H.264 ", 10);
            default: return null;
        }
    }

    /// <summary>
    /// Builds the reason lazily. When bits is above 0, the localized bit-depth phrase is appended
    /// to the name.
    /// </summary>
    static Func<string, string> NotShown(string name, int bits = 0) => lang => Loc.In(lang, "Transcode.Codec", bits > 0 ? name + Bits(bits, lang) : name);
    internal static string Bits(int bits, string lang) => Loc.In(lang, "Transcode.Bits", bits);

    static bool Supports(JsonObject caps, string mime) => caps?["video"] is JsonArray a && a.Any(v => v?.GetValue<string>() == mime);

    static JsonObject? Decoder(JsonObject? caps, string mime) => caps?["videoDecoders"] is JsonArray a ? a.OfType<JsonObject>().FirstOrDefault(d => Protocol.Str(d, "mime") == mime) : null;

    /// <summary>
    /// Profile numbers are read as doubles and truncated to int; a null entry becomes 0.
    /// </summary>
    static List<int>? Profiles(JsonObject? caps, string mime) => Decoder(caps, mime)?["profiles"] is JsonArray a ? a.Select(p => (int)(p?.GetValue<double>() ?? 0)).ToList() : null;

    // The height that fits the decoder's largest frame, kept even; null when the picture already fits.
    static int? Cap(JsonObject? caps, string mime, int width, int height)
    {
        var d = Decoder(caps, mime);
        if (d is null) return null;
        var maxHeight = (int)Protocol.Long(d, "maxHeight");
        var maxWidth = (int)Protocol.Long(d, "maxWidth");
        // A missing or non-positive maximum counts as no limit.
        if (maxHeight <= 0 || maxWidth <= 0 || (width <= maxWidth && height <= maxHeight)) return null;
        var wide = width > maxWidth ? height * maxWidth / width : height;
        return Math.Min(wide, maxHeight) / 2 * 2;
    }

    internal static string EncoderName(string encoder, string lang)
    {
        // The backend is read from the encoder suffix, and anything unrecognized is described as
        // CPU.
        var backend = encoder.EndsWith("_nvenc") ? "Transcode.Nvidia" : encoder.EndsWith("_qsv") ? "Transcode.Intel" : encoder.EndsWith("_amf") ? "Transcode.Amd" : "Transcode.Cpu";
        return Loc.In(lang, backend);
    }

    // ---------- ffmpeg ----------

    public static string Arguments(string file, MediaFormat format, TranscodePlan plan, long startMs)
    {
        var v = format.Video!;
        var a = new StringBuilder("-hide_banner -loglevel error -nostdin -hwaccel auto ");
        // -ss placed before -i seeks the input; for example, 90500 ms is written as "-ss 90.5".
        if (startMs > 0) a.Append(CultureInfo.InvariantCulture, $"-ss {startMs / 1000.0:0.###} ");
        a.Append(CultureInfo.InvariantCulture, $"-i \"{file}\" -map 0:{v.Index} ");
        var audio = format.Audio.ToList();
        foreach (var s in audio) a.Append(CultureInfo.InvariantCulture, $"-map 0:{s.Index} ");
        // Only these subtitle codecs are mapped. Others are dropped so the Matroska muxer is never
        // handed a stream it can't take.
        var subtitles = format.Subtitles.Where(s => s.Codec is "subrip" or "webvtt" or "ass" or "ssa" or "mov_text" or "hdmv_pgs_subtitle" or "dvd_subtitle" or "dvb_subtitle").ToList();
        foreach (var s in subtitles) a.Append(CultureInfo.InvariantCulture, $"-map 0:{s.Index} ");

        var filters = new List<string>();
        // yadif with these options outputs one frame per frame and deinterlaces only frames
        // flagged as interlaced.
        if (v.Interlaced) filters.Add("yadif=0:-1:1");
        // The chain converts to linear light and float RGB, moves to BT.709 primaries, applies the
        // Hable curve, then writes BT.709 limited range.
        if (plan.ToneMap) filters.Add("zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv");
        // A width of -2 keeps the aspect ratio and rounds the width to an even number.
        if (plan.Height > 0) filters.Add($"scale=-2:{plan.Height}");
        if (filters.Count > 0) a.Append(CultureInfo.InvariantCulture, $"-vf \"{string.Join(",", filters)}\" ");

        var height = plan.Height > 0 ? plan.Height : v.Height;
        // The peak rate depends on the output height; for example, 1080 lines gives 30 Mbit/s with
        // a 60M buffer, and AMF then targets 30*2/3 = 20 Mbit/s.
        var mbit = height >= 2000 ? 60 : height >= 1400 ? 40 : height >= 1000 ? 30 : height >= 700 ? 15 : 8;
        var rate = $"-maxrate {mbit}M -bufsize {mbit * 2}M";
        var profile = plan.TenBit ? "main10" : "main";
        a.Append(CultureInfo.InvariantCulture, $"-c:v {plan.Encoder} ");
        a.Append(plan.Encoder switch
        {
            "hevc_nvenc" => $"-preset p5 -tune hq -rc vbr -cq 19 -b:v 0 {rate} -spatial-aq 1 -temporal-aq 1 -rc-lookahead 32 -profile:v {profile} ",
            "h264_nvenc" => $"-preset p5 -tune hq -rc vbr -cq 19 -b:v 0 {rate} -spatial-aq 1 -rc-lookahead 32 -profile:v high ",
            "hevc_qsv" => $"-preset slow -global_quality 19 {rate} -profile:v {profile} ",
            "h264_qsv" => $"-preset slow -global_quality 19 {rate} ",
            "hevc_amf" or "h264_amf" => $"-quality quality -rc vbr_peak -b:v {mbit * 2 / 3}M {rate} ",
            _ => $"-preset veryfast -crf 19 {rate} -profile:v high ",
        });
        // 10-bit plans use p010le, QSV 8-bit uses nv12, and all others use yuv420p.
        a.Append(CultureInfo.InvariantCulture, $"-pix_fmt {(plan.TenBit ? "p010le" : plan.Encoder.EndsWith("_qsv") ? "nv12" : "yuv420p")} ");
        // HDR output has to be tagged as such.
        if (plan.Hdr) a.Append(CultureInfo.InvariantCulture, $"-color_primaries bt2020 -color_trc {v.HdrTransfer} -colorspace bt2020nc ");
        else if (plan.ToneMap) a.Append("-color_primaries bt709 -color_trc bt709 -colorspace bt709 ");
        // A keyframe is forced every 2 seconds of output, so the output has regular points where
        // playback can start or seek.
        a.Append("-force_key_frames \"expr:gte(t,n_forced*2)\" ");
        // Audio the TV can't decode is re-encoded; the rest is copied.
        for (var i = 0; i < audio.Count; i++)
            a.Append(ForeignAudio.Contains(audio[i].Codec) ? audio[i].Channels > 2 ? $"-c:a:{i} ac3 -b:a:{i} 640k " : $"-c:a:{i} aac -b:a:{i} 192k " : $"-c:a:{i} copy ");
        for (var i = 0; i < subtitles.Count; i++)
            a.Append(subtitles[i].Codec == "mov_text" ? $"-c:s:{i} srt " : $"-c:s:{i} copy ");
        // Matroska is written to stdout in live mode, which Serve copies to the HTTP response.
        a.Append("-max_muxing_queue_size 4096 -f matroska -live 1 pipe:1");
        return a.ToString();
    }
}

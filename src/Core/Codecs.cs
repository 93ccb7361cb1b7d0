/*
 * Describes a container's streams as parsed data. MediaFormat filters its stream list by the exact
 * Kind strings "Video", "Audio" and "Subtitle". TenBit is true for a pixel format name such as
 * "yuv420p10le". Video is the first video stream that is not cover art, or null.
 */
namespace PC2TV.Core;

/// <summary>One stream inside a media container.</summary>
/// <param name="Kind">Audio, Video, or Subtitle.</param>
/// <param name="Codec">The codec name — "hevc", "ac3", "dts" and so on.</param>
/// <param name="HdrTransfer">
/// The HDR transfer function this stream is encoded in: "smpte2084" (HDR10 / PQ),
/// "arib-std-b67" (HLG), or null for SDR.
/// </param>
public sealed record MediaStream(int Index, string Kind, string Codec, string? Profile, string? PixelFormat,
                                 int Width, int Height, int Channels, string? HdrTransfer, bool Interlaced,
                                 bool Cover)
{
    /// <summary>
    /// 10-bit and above, judged by the pixel format's name.
    /// </summary>
    public bool TenBit => PixelFormat is not null && (PixelFormat.Contains("10") || PixelFormat.Contains("12"));
}

/// <summary>The parsed view of one container.</summary>
/// <param name="Container">Matroska, MP4, and so on.</param>
/// <param name="Streams">In container order.</param>
public sealed record MediaFormat(string Container, long DurationMs, IReadOnlyList<MediaStream> Streams)
{
    /// <summary>The stream the picture comes from — cover art does not count, it is a picture too.</summary>
    public MediaStream? Video => Streams.FirstOrDefault(s => s.Kind == "Video" && !s.Cover);
    /// <summary>
    /// Both lists are filtered again on every access, keep container order and include every stream
    /// of that kind.
    /// </summary>
    public IEnumerable<MediaStream> Audio => Streams.Where(s => s.Kind == "Audio");
    public IEnumerable<MediaStream> Subtitles => Streams.Where(s => s.Kind == "Subtitle");
}

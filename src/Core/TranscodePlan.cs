/*
 * What Transcoding.Decide settles on for one TV, and what Arguments turns into an FFmpeg command.
 */
namespace PC2TV.Core;

/// <summary>How a file is re-encoded for a TV.</summary>
/// <param name="Reason">Why, as a text in the language it is given.</param>
/// <param name="Encoder">The FFmpeg video encoder, such as "hevc_nvenc" or "libx264".</param>
/// <param name="Height">The output height; 0 keeps the source's.</param>
/// <param name="TenBit">Whether the output is 10-bit.</param>
/// <param name="ToneMap">Whether an HDR picture is tone-mapped to SDR.</param>
/// <param name="Hdr">Whether the output keeps and tags the source's HDR.</param>
public sealed record TranscodePlan(Func<string, string> Reason, string Encoder, int Height, bool TenBit, bool ToneMap, bool Hdr);

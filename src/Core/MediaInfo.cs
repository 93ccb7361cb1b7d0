namespace PC2TV.Core;

/// <summary>
/// What the player reports about the opened file: length, picture size and HDR mode.
/// </summary>
public sealed record MediaInfo(long DurationMs, int Width, int Height, string? Hdr, bool Full = false);

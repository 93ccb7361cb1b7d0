/*
 * Holds the facts about one catalogued video and turns them into a JSON object that merges file
 * data with optional media info.
 */
using System.Text.Json.Nodes;

namespace PC2TV.Core;

public sealed class CatalogEntry
{
    public required string MediaId     { get; init; }
    public required string FolderId    { get; init; }
    public required string FolderName  { get; init; }
    public required string RelPath     { get; init; }
    public required string FullPath    { get; init; }
    public required string Title       { get; init; }
    public long   Size                 { get; init; }
    public long   AddedAt              { get; init; }
    /// <summary>
    /// This is the only settable property. While it is null, ToJson reports zero for duration and
    /// dimensions.
    /// </summary>
    public MediaInfo? Info             { get; set; }
    /// <summary>
    /// FullPath is never emitted, only the relative path. With no Info, durationMs, width and
    /// height are 0 and hdr is JSON null. The thumbnail link comes from MediaId: an id of "abc"
    /// gives "/thumb/abc.jpg".
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["mediaId"]    = MediaId,
        ["folderId"]   = FolderId,
        ["folderName"] = FolderName,
        ["path"]       = RelPath,
        ["title"]      = Title,
        ["size"]       = Size,
        ["durationMs"] = Info?.DurationMs ?? 0,
        ["width"]      = Info?.Width ?? 0,
        ["height"]     = Info?.Height ?? 0,
        ["hdr"]        = Info?.Hdr,
        ["addedAt"]    = AddedAt,
        ["thumb"]      = $"/thumb/{MediaId}.jpg",
    };
}

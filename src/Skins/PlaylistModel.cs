/*
 * Carries the queue snapshot for SkinBase.RenderPlaylist; ShowPlaylist binds Items and selects
 * Current.
 */
using System.Collections.Generic;

namespace PC2TV.Skins;

/// <summary>What a skin may see of the queue.</summary>
public sealed class PlaylistModel
{
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public IReadOnlyList<PlaylistItem> Items { get; set; } = System.Array.Empty<PlaylistItem>();

    public string Title { get; set; } = "";

    public string Footer { get; set; } = "";
    public PlaylistItem Current { get; set; }
    public bool CanUp { get; set; }
}

/*
 * Holds one playlist row for display, with Glyph and GlyphBrush derived from the flags, and a
 * directory taking precedence over the current item.
 */
using System.Windows.Media;

namespace PC2TV;

/// <summary>Строка списка воспроизведения: папка или видеофайл, значок и цвет значка по состоянию.</summary>
public sealed class PlaylistItem
{
    /// <summary>
    /// All rows share these brushes, so they are frozen, which makes them read-only and usable from
    /// any thread.
    /// </summary>
    private static readonly Brush FolderBrush = Freeze(new SolidColorBrush(Color.FromRgb(255, 210, 122)));
    private static readonly Brush VideoBrush = Freeze(new SolidColorBrush(Color.FromRgb(79, 127, 168)));
    private static readonly Brush PlayingBrush = Freeze(new SolidColorBrush(Colors.White));

    public required string Title { get; init; }

    public required string FullPath { get; init; }

    public bool IsDirectory { get; init; }

    public bool IsCurrent { get; init; }

    public bool IsWatched { get; init; }

    public string Right { get; init; } = "";

    public string Glyph => IsDirectory ? "\uE8B7" : IsCurrent ? "\uE768" : "\uE714";

    public Brush GlyphBrush => IsDirectory ? FolderBrush : IsCurrent ? PlayingBrush : VideoBrush;

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}

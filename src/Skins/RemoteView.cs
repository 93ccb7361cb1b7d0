/*
 * Holds the playback snapshot that SkinBase.Render receives. Every property is init-only, so each
 * update is a new instance. Record equality compares Badges and Thumbnail by reference, not by
 * content.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace PC2TV.Skins;

/// <summary>What a skin may see of playback — a flat snapshot with already-formatted
/// text, so skins contain no player-facing formatting logic.</summary>
public sealed record RemoteView
{
    /// <summary>
    /// Text properties start as empty or "0:00", so a skin can show them before any media loads;
    /// FileName and Folder have no default and start null.
    /// </summary>
    public string Title { get; init; } = "";
    public string FileName { get; init; }
    public string Folder { get; init; }
    public string Time { get; init; } = "0:00";
    public string Remaining { get; init; } = "";
    public string Duration { get; init; } = "0:00";
    public double PositionSec { get; init; }
    public double DurationSec { get; init; }
    public bool CanSeek { get; init; }
    public string State { get; init; } = "idle";
    public bool IsPlaying { get; init; }
    public string Info { get; init; } = "";
    public InfoKind InfoKind { get; init; }
    public string Devices { get; init; } = "";
    public bool DevicesOk { get; init; }
    public bool Synced { get; init; }
    /// <summary>
    /// Nullable, so a missing drift figure stays distinct from a drift of zero.
    /// </summary>
    public int? DriftMs { get; init; }
    public bool Apart { get; init; }

    /// <summary>
    /// Worked out from Apart on every read and never stored, so a with-expression that changes
    /// Apart changes this text too.
    /// </summary>
    public string ModeLabel => Apart ? Loc.T("Mode.Apart") : Loc.T("Mode.Together");

    public string ModeTip => Apart ? Loc.T("Mode.ApartTip") : Loc.T("Mode.TogetherTip");

    public IReadOnlyList<Badge> Badges { get; init; } = [];
    public string Format { get; init; } = "";
    public bool CanPrev { get; init; }
    public bool CanNext { get; init; }
    public bool HasAudioTracks { get; init; }
    public bool HasMedia { get; init; }
    public string Marquee { get; init; } = "";
    public string TvStyle { get; init; } = "";
    public ImageSource Thumbnail { get; init; }
}

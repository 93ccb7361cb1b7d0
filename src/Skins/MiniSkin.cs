/*
 * Renders a RemoteView snapshot and a PlaylistModel onto the mini layout's named controls. Render
 * rewrites every text, enabled state and tooltip on each call, but rebuilds the cover brush only
 * when the title or the thumbnail reference changes, tracked in coverKey and coverImage. The seek
 * strip is driven through a SeekHelper built in the constructor. SkinBrush supplies frozen solid
 * colours, the mode glyph, and a gradient derived from the title for use when no thumbnail exists.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace PC2TV.Skins;

/// The "mini" skin: cover art up top, a transport row, a seek strip,
/// an icon-button row (audio / subs / TV picture / apart / playlist), and
/// the queue as a pull-out panel.
public partial class MiniSkin : SkinBase
{
    private static readonly Brush Green = SkinBrush.Of(30, 215, 96);
    private static readonly Brush Dim = SkinBrush.Of(179, 179, 179);
    private static readonly Brush Warn = SkinBrush.Of(242, 193, 78);
    private static readonly Brush Error = SkinBrush.Of(241, 94, 108);

    private readonly SeekHelper seek;
    /// <summary>
    /// Together with coverImage, records what the cover brush was last built from, so repeated
    /// Render calls skip rebuilding it.
    /// </summary>
    private string? coverKey = "";
    private ImageSource? coverImage;

    public MiniSkin()
    {
        InitializeComponent();
        // Must follow InitializeComponent, since Seek and List exist only after the XAML is
        // loaded.
        seek = new SeekHelper(Seek, SkinBrush.Of(40, 40, 40), Brushes.White, new FontFamily("Segoe UI"), RequestSeek);
        WirePlaylist(List);
        Seek.MouseEnter += (_, _) => SetKnob(1);
        Seek.MouseLeave += (_, _) => SetKnob(0);
    }

    public override void Render(RemoteView v)
    {
        TitleText.Text = v.Title;

        // Technical format: the green HDR/4K flag plus a muted tag built
        // from the other lit badges.
        FormatText.Inlines.Clear();
        var (flag, dim) = SkinBrush.Tags(v.Badges);
        if (flag.Length > 0) FormatText.Inlines.Add(new Run(flag + "  ") { Foreground = Green, FontWeight = FontWeights.SemiBold });
        // This run is always added. With no lit tags and no media it shows the drop hint; with
        // media but no lit tags it is empty.
        FormatText.Inlines.Add(new Run(dim.Length > 0 ? dim : (v.HasMedia ? "" : Loc.T("Mini.Drop"))) { Foreground = Dim });

        DevicesText.Text = v.Devices;
        // The chained assignment gives the icon and the text the same colour.
        DevicesIcon.Foreground = DevicesText.Foreground = v.DevicesOk ? Green : Warn;

        PlayButton.Content = v.IsPlaying ? "\uE769" : "\uE768";
        PrevButton.IsEnabled = v.CanPrev;
        NextButton.IsEnabled = v.CanNext;
        AudioButton.IsEnabled = v.HasAudioTracks;
        SubsButton.IsEnabled = v.HasMedia;
        ModeButton.Content = SkinBrush.ModeGlyph(v.Apart);
        ModeButton.ToolTip = v.ModeTip;
        TvStyleButton.ToolTip = v.TvStyle.Length > 0 ? Loc.T("Tip.TvStyleNow", v.TvStyle) : Loc.T("Tip.TvStyle");

        TimeText.Text = v.Time;
        DurationText.Text = v.Duration;
        seek.Enabled = v.CanSeek;
        seek.Show(v.PositionSec, v.DurationSec);

        InfoText.Text = v.Info;
        InfoText.Foreground = v.InfoKind switch
        {
            InfoKind.Warning => Warn,
            InfoKind.Error => Error,
            _ => Dim
        };

        // Thumbnails are compared by reference, so a new image instance with identical pixels
        // still triggers a rebuild.
        if (coverKey != v.Title || !ReferenceEquals(coverImage, v.Thumbnail))
        {
            coverKey = v.Title;
            coverImage = v.Thumbnail;
            Cover.Background = v.Thumbnail is { } thumb
                ? new ImageBrush(thumb) { Stretch = Stretch.UniformToFill }
                : SkinBrush.Cover(v.Title);
        }
    }

    public override void RenderPlaylist(PlaylistModel model)
    {
        LibraryTitle.Text = model.Title;
        LibraryFooter.Text = model.Footer;
        UpButton.IsEnabled = model.CanUp;
        ShowPlaylist(List, model);
    }

    public override void SetPlaylistOpen(bool open)
    {
        PlaylistToggle.IsChecked = open;
        // Collapsed rather than Hidden, so the Auto-width column shrinks to nothing when the panel
        // is closed.
        PlaylistPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    /// The seek knob is shown only while the pointer is over the seek strip.
    private void SetKnob(double opacity)
    {
        // If the template, track, thumb or knob is missing, for example before the template is
        // applied, nothing changes.
        if (Seek.Template?.FindName("PART_Track", Seek) is Track track &&
            track.Thumb is { } thumb &&
            thumb.Template?.FindName("Knob", thumb) is FrameworkElement knob)
            knob.Opacity = opacity;
    }
}

internal static class SkinBrush
{
    /// <summary>
    /// The format line's two parts, which MiniSkin and FluentSkin share: the flag takes the 4K and
    /// HDR badges whether lit or not; dim takes only lit badges, less those four and any ending in
    /// " TV". For example, lit "4K", "HEVC" and "Bedroom TV" give flag "4K" and dim "HEVC".
    /// </summary>
    public static (string Flag, string Dim) Tags(IReadOnlyList<Badge> badges) =>
        (string.Join(" ", badges.Where(b => b.Text is "4K" or "HDR10" or "HLG" or "DV").Select(b => b.Text)),
         string.Join(" · ", badges.Where(b => b.Lit && !(b.Text is "4K" or "HDR10" or "HLG" or "DV") && !b.Text.EndsWith(" TV")).Select(b => b.Text)));

    public static Brush Of(byte r, byte g, byte b)
    {
        SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes are immutable, so these static instances can be shared across controls
        // and threads.
        brush.Freeze();
        return brush;
    }

    /// Play mode is shown as a glyph rather than text.
    public static string ModeGlyph(bool apart) =>
        apart ? "\uE8A9" : "\uE8C8";

    public static Brush Cover(string title)
    {
        // The uint cast keeps a negative hash in range: a hash of -1 becomes 4294967295, and
        // 4294967295 % 360 = 255. In .NET, string hashes are randomized per process, so a title's
        // colour can change between runs.
        uint hue = (uint)title.GetHashCode() % 360;
        // The second stop is 50 degrees further round and wraps, so a hue of 340 pairs with 30.
        LinearGradientBrush brush = new LinearGradientBrush(
            FromHsv(hue, 0.65, 0.75),
            FromHsv((hue + 50) % 360, 0.8, 0.35),
            45);
        brush.Freeze();
        return brush;
    }

    private static Color FromHsv(double h, double s, double v)
    {
        double c = v * s;
        // For h=0, s=0.65, v=0.75: c=0.4875, x=0, m=0.2625, which gives RGB (191, 66, 66) after
        // truncation.
        double x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        double m = v - c;
        var (r, g, b) = h switch
        {
            < 60 => (c, x, 0.0),
            < 120 => (x, c, 0.0),
            < 180 => (0.0, c, x),
            < 240 => (0.0, x, c),
            < 300 => (x, 0.0, c),
            _ => (c, 0.0, x)
        };
        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }
}

/*
 * Renders a RemoteView snapshot and a PlaylistModel onto the Windows 11 layout's named controls.
 * Render rewrites every text, enabled state and tooltip that changes with playback on each call.
 * The seek strip is driven through a SeekHelper built in the constructor. The transport and icon
 * buttons' tooltips end with the key that does the same, as KeyCapConverter shows it: the fixed
 * ones get it once in the constructor, the mode and TV picture ones on each Render.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace PC2TV.Skins;

/// The "fluent" skin, named "Windows 11": a dark Mica-like surface with its own caption buttons,
/// the title and format line, a transport row around an accent play button, a seek strip, an
/// icon-button row (audio / subs / TV picture / volume / mode / sync / playlist), and the queue as
/// a side panel.
public partial class FluentSkin : SkinBase
{
    // Windows 11's dark-theme accent, success, caution and critical colours and its secondary text.
    private static readonly Brush Accent = SkinBrush.Of(96, 205, 255);
    private static readonly Brush Ok = SkinBrush.Of(108, 203, 95);
    private static readonly Brush Warn = SkinBrush.Of(252, 225, 0);
    private static readonly Brush Error = SkinBrush.Of(255, 153, 164);
    private static readonly Brush Dim = SkinBrush.Of(206, 206, 206);

    private readonly SeekHelper seek;

    public FluentSkin()
    {
        InitializeComponent();
        // Must follow InitializeComponent, since Seek and List exist only after the XAML is
        // loaded.
        seek = new SeekHelper(Seek, SkinBrush.Of(44, 44, 44), Brushes.White,
                              new FontFamily("Segoe UI Variable Text, Segoe UI"), RequestSeek);
        WirePlaylist(List);
        // The XAML gives the fixed tooltips; buttons without one have theirs set in Render.
        foreach (ButtonBase b in TransportRow.Children.OfType<ButtonBase>().Concat(IconRow.Children.OfType<ButtonBase>()))
            if (b.ToolTip is string tip) b.ToolTip = WithKey(b, tip);
    }

    public override void Render(RemoteView v)
    {
        TitleText.Text = v.Title;

        // Technical format as MiniSkin builds it: the HDR/4K flag in the accent colour, then the
        // other lit badges, less the TV names, muted.
        FormatText.Inlines.Clear();
        var (flag, dim) = SkinBrush.Tags(v.Badges);
        if (flag.Length > 0) FormatText.Inlines.Add(new Run(flag + "  ") { Foreground = Accent, FontWeight = FontWeights.SemiBold });
        // With no lit tags and no media this run shows the drop hint MiniSkin shows.
        FormatText.Inlines.Add(new Run(dim.Length > 0 ? dim : (v.HasMedia ? "" : Loc.T("Mini.Drop"))) { Foreground = Dim });

        DevicesText.Text = v.Devices;
        DevicesIcon.Foreground = DevicesText.Foreground = v.DevicesOk ? Ok : Warn;

        PlayButton.Content = v.IsPlaying ? "\uE769" : "\uE768";
        PrevButton.IsEnabled = v.CanPrev;
        NextButton.IsEnabled = v.CanNext;
        AudioButton.IsEnabled = v.HasAudioTracks;
        SubsButton.IsEnabled = v.HasMedia;
        ModeButton.Content = v.ModeLabel;
        ModeButton.ToolTip = WithKey(ModeButton, v.ModeTip);
        TvStyleButton.ToolTip = WithKey(TvStyleButton,
            v.TvStyle.Length > 0 ? Loc.T("Tip.TvStyleNow", v.TvStyle) : Loc.T("Tip.TvStyle"));

        TimeText.Text = v.Time;
        RemainingText.Text = v.Remaining;
        seek.Enabled = v.CanSeek;
        seek.Show(v.PositionSec, v.DurationSec);

        InfoText.Text = v.Info;
        InfoText.Foreground = v.InfoKind switch
        {
            InfoKind.Warning => Warn,
            InfoKind.Error => Error,
            _ => Dim
        };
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

    /// <summary>
    /// The tooltip followed by the key for the button's Tag, e.g. "Next file  (n)". An action with
    /// no key, which KeyCapConverter shows as "?", keeps the text alone.
    /// </summary>
    private static string WithKey(ButtonBase button, string tip) =>
        KeyCapConverter.Instance.Convert(button.Tag, typeof(string), null, CultureInfo.CurrentCulture) is string cap and not "?"
            ? tip + "  (" + cap + ")"
            : tip;
}

/*
 * Draws one remote playback snapshot into the compact strip and fills the playlist panel above it,
 * which it shows or hides on request. Seeking goes through a SeekHelper bound to the Seek slider,
 * and each Render passes on the new position and whether seeking is allowed. Status colours are
 * static brushes shared by every instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PC2TV.Skins;

/// <summary>
/// The compact transport strip, with a togglable playlist panel above it.
/// </summary>
public partial class StripSkin : SkinBase
{
    private readonly SeekHelper seek;
    private static readonly Brush Dim = SkinBrush.Of(154, 160, 166);
    private static readonly Brush Ok = SkinBrush.Of(129, 201, 149);
    private static readonly Brush Warn = SkinBrush.Of(253, 214, 99);
    private static readonly Brush Error = SkinBrush.Of(242, 139, 130);

    public StripSkin()
    {
        InitializeComponent();
        seek = new SeekHelper(Seek, SkinBrush.Of(38, 43, 49), Brushes.White,
                              new FontFamily("Segoe UI"), RequestSeek);
        WirePlaylist(List);
    }

    public override void Render(RemoteView v)
    {
        TitleText.Text = v.Title;
        TitleText.ToolTip = v.Title;
        bool notice = v.InfoKind != InfoKind.Normal;
        // A warning or error always shows Info. Otherwise Format is shown when it is not empty,
        // and Info is the fallback.
        InfoText.Text = !notice && v.Format.Length > 0 ? v.Format : v.Info;
        InfoText.Foreground = v.InfoKind switch
        {
            InfoKind.Warning => Warn,
            InfoKind.Error => Error,
            _ => Dim,
        };
        // The tooltip always carries Info, even when the line shows Format.
        InfoText.ToolTip = v.Info;
        TimeText.Text = v.Time;
        DurationText.Text = v.Duration;
        seek.Enabled = v.CanSeek;
        // While the user is dragging, Show ignores this position, so the thumb is not pulled back.
        seek.Show(v.PositionSec, v.DurationSec);

        PlayButton.Content = v.IsPlaying ? "\uE769" : "\uE768";
        PrevButton.IsEnabled = v.CanPrev;
        NextButton.IsEnabled = v.CanNext;
        AudioButton.IsEnabled = v.HasAudioTracks;
        SubsButton.IsEnabled = v.HasMedia;
        ModeButton.Content = SkinBrush.ModeGlyph(v.Apart);
        ModeButton.ToolTip = v.ModeTip;
        DevicesText.Text = v.Devices;
        DevicesText.Foreground = DevicesDot.Fill = v.DevicesOk ? Ok : Warn;
        // The drift text is used only when synced and DriftMs has a value; every other case gets
        // the plain boxes text.
        DevicesButton.ToolTip = v.Synced
            ? (v.DriftMs is { } d ? Loc.T("Strip.Drift", d) : Loc.T("Strip.Boxes"))
            : Loc.T("Strip.Boxes");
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
        // Keeps the toggle in step when the panel is opened or closed from elsewhere. Collapsed
        // gives the panel's row no height.
        PlaylistToggle.IsChecked = open;
        PlaylistPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }
}

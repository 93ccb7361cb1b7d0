/*
 * Draws a RemoteView snapshot as a classic small player: a title bar strip, an LCD with the time,
 * the state and a scrolling title, a seek strip, two button rows, and the playlist editor docked
 * below. Every colour is a DynamicResource from the colour pack the constructor merges in, so code
 * that recolours an element points it at a pack key with SetResourceReference rather than setting
 * a brush. The marquee is turned by a timer that runs only while the skin is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace PC2TV.Skins;

/// <summary>The "winamp" skin, drawn in one of the <see cref="WinampColors"/> packs.</summary>
public partial class WinampSkin : SkinBase
{
    /// <summary>Put between the end of the title and its start as the marquee wraps round.</summary>
    private const string MarqueeGap = "  ***  ";

    private readonly DispatcherTimer scroll = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly SeekHelper seek;
    private string marquee = "";
    private int offset;

    /// <param name="colors">A colour pack id; an unknown one falls back to the first pack.</param>
    public WinampSkin(string colors)
    {
        InitializeComponent();
        Resources.MergedDictionaries.Add(WinampColors.Load(WinampColors.Find(colors)));
        // SeekHelper takes brushes rather than resource keys, so its tip gets the pack's own
        // brushes, which FindResource sees only once the pack is merged above.
        seek = new SeekHelper(Seek, (Brush)FindResource("Winamp.Lcd"), (Brush)FindResource("Winamp.LcdText"),
            new FontFamily("Consolas"), RequestSeek);
        WirePlaylist(List);

        scroll.Tick += (_, _) =>
        {
            offset++;
            ShowMarquee();
        };
        Loaded += (_, _) => scroll.Start();
        Unloaded += (_, _) => scroll.Stop();
    }

    public override void Render(RemoteView v)
    {
        TimeText.Text = v.Time;
        // Empty when the duration is unknown, which leaves the line blank.
        RemainingText.Text = v.Remaining;
        (StateGlyph.Text, StateText.Text) = v.State switch
        {
            "playing" => ("\uE768", Loc.T("Winamp.Playing")),
            "paused" => ("\uE769", Loc.T("Winamp.Paused")),
            "buffering" => ("\uE895", Loc.T("Winamp.Buffering")),
            "ended" => ("\uE73E", Loc.T("Winamp.Ended")),
            "error" => ("\uE783", Loc.T("Winamp.Failed")),
            _ => ("\uE71A", Loc.T("Winamp.Stopped")),
        };

        // The marquee restarts from the beginning only when its text changes, so renders during
        // playback do not jerk it back.
        string text = v.Marquee.Length > 0 ? v.Marquee : v.Title;
        if (text != marquee)
        {
            marquee = text;
            offset = 0;
            ShowMarquee();
        }

        // The format first, then every badge as an LCD indicator: lit ones bright, the rest dim.
        FormatText.Inlines.Clear();
        if (v.Format.Length > 0) FormatText.Inlines.Add(new Run(v.Format + "  "));
        foreach (Badge b in v.Badges)
        {
            Run run = new(b.Text + " ");
            run.SetResourceReference(TextElement.ForegroundProperty, b.Lit ? "Winamp.LcdText" : "Winamp.LcdDim");
            FormatText.Inlines.Add(run);
        }

        DevicesText.Text = v.Devices;
        DevicesLabel.SetResourceReference(TextElement.ForegroundProperty, v.DevicesOk ? "Winamp.Accent" : "Winamp.Warn");
        DriftText.Text = v.Synced && v.DriftMs is { } d ? Loc.T("Winamp.Drift", d) : "";

        InfoText.Text = v.Info;
        InfoText.SetResourceReference(TextBlock.ForegroundProperty, v.InfoKind switch
        {
            InfoKind.Warning => "Winamp.Warn",
            InfoKind.Error => "Winamp.Error",
            _ => "Winamp.LcdText",
        });

        seek.Enabled = v.CanSeek;
        seek.Show(v.PositionSec, v.DurationSec);

        PlayButton.Content = v.IsPlaying ? "\uE769" : "\uE768";
        PrevButton.IsEnabled = v.CanPrev;
        NextButton.IsEnabled = v.CanNext;
        AudioButton.IsEnabled = v.HasAudioTracks;
        SubsButton.IsEnabled = v.HasMedia;
        SyncButton.IsEnabled = v.HasMedia;
        ModeButton.Content = SkinBrush.ModeGlyph(v.Apart);
        ModeButton.ToolTip = v.ModeTip;
        TvStyleButton.ToolTip = v.TvStyle.Length > 0 ? Loc.T("Tip.TvStyleNow", v.TvStyle) : Loc.T("Tip.TvStyle");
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
        PlaylistPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Shows the marquee text turned left by <see cref="offset"/> characters.</summary>
    private void ShowMarquee()
    {
        string loop = marquee + MarqueeGap;
        offset %= loop.Length;
        MarqueeText.Text = marquee.Length > 0 ? loop[offset..] + loop[..offset] : "";
    }
}

/*
 * Draws the playback state as a shell session. The constructor builds the fixed parts once: the
 * user@host line, the logo, the colour swatches, the seek helper and the playlist wiring. It also
 * runs a blinking caret while the control is loaded. Render takes a RemoteView snapshot and
 * rebuilds every changing line, clearing each TextBlock's runs first so repeated calls replace
 * text instead of appending it. JokeFor keeps its chosen joke between calls. RenderPlaylist and
 * SetPlaylistOpen drive the ls panel separately from Render.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using PC2TV.Core;

namespace PC2TV.Skins;

public partial class TerminalSkin : SkinBase
{
    /// <summary>
    /// Width of the text progress bar in characters. The three runs Render builds always add up to
    /// exactly this many cells.
    /// </summary>
    private const int BarCells = 36;

    /// <summary>
    /// Flips the caret's opacity on each tick. It runs only between Loaded and Unloaded, so a skin
    /// that is off screen does not keep ticking.
    /// </summary>
    private readonly DispatcherTimer blink = new() { Interval = TimeSpan.FromMilliseconds(530) };
    private readonly Random random = new();
    private readonly SeekHelper seek;

    /// <summary>
    /// jokeFile and jokeAt record which file and time the current joke was picked for. On the first
    /// call a null FileName matches the empty jokeFile, but jokeAt is still DateTime.MinValue, so
    /// the 30-second check passes and a random joke is picked at once.
    /// </summary>
    private string jokeFile = "";
    private DateTime jokeAt;
    private string joke = Jokes[0];

    public TerminalSkin()
    {
        InitializeComponent();
        // The seek helper is built over the Seek slider and uses the terminal font. Seeks go back
        // through RequestSeek.
        seek = new SeekHelper(Seek, SkinBrush.Of(49, 50, 68), Text,
            new FontFamily("Cascadia Code, Consolas"), RequestSeek);
        WirePlaylist(List);

        var host = Environment.MachineName.ToLowerInvariant();
        HostText.Text = host;
        UserLine.Inlines.Add(new Run(Environment.UserName.ToLowerInvariant())
            { Foreground = Mauve, FontWeight = FontWeights.Bold });
        UserLine.Inlines.Add(new Run("@") { Foreground = Text });
        UserLine.Inlines.Add(new Run(host) { Foreground = Blue, FontWeight = FontWeights.Bold });

        // Each logo line takes the brush at the same index. A fifth logo line without a fifth
        // brush here would throw when it is indexed.
        Brush[] rows = [Blue, Lavender, Mauve, Pink];
        for (var i = 0; i < LogoLines.Length; i++)
            Logo.Children.Add(new TextBlock { Text = LogoLines[i], Foreground = rows[i], FontWeight = FontWeights.Bold });

        foreach (var c in new Brush[] { Red, Peach, Yellow, Green, Teal, Blue, Mauve, Pink })
            Palette.Children.Add(new Border
            {
                Width = 18, Height = 10, Background = c,
                Margin = new Thickness(0, 0, 3, 0), CornerRadius = new CornerRadius(2),
            });

        blink.Tick += (_, _) => Caret.Opacity = Caret.Opacity > 0 ? 0 : 1;
        Loaded += (_, _) => blink.Start();
        Unloaded += (_, _) => blink.Stop();
    }

    public override void Render(RemoteView v)
    {
        // A null or empty folder shows as the home sign alone.
        DirText.Text = v.Folder is { Length: > 0 } ? "~/" + v.Folder : "~";
        TvText.Text = "⎇ " + (v.Devices.Length > 0 ? v.Devices : "no-tv");
        // The drift in milliseconds is added only when sync is on and DriftMs has a value. The
        // value is green when the devices are fine and yellow otherwise.
        Fact(TvLine, "tv", v.Devices + (v.Synced && v.DriftMs is { } d ? "  Δ " + Loc.T("Terminal.Ms", d) : ""),
            v.DevicesOk ? Green : Yellow);
        Fact(FileLine, "file", v.FileName ?? "—", Text);
        Fact(FormatLine, "fmt", v.Format.Length > 0 ? v.Format : "—", Teal);

        // The command-line the desktop is "running", rebuilt whenever the state changes.
        CommandText.Inlines.Clear();
        CommandText.Inlines.Add(new Run("❯ ") { Foreground = Green, FontWeight = FontWeights.Bold });
        if (v.FileName is not null)
        {
            CommandText.Inlines.Add(new Run("pc2tv ") { Foreground = Blue, FontWeight = FontWeights.Bold });
            CommandText.Inlines.Add(new Run("play ") { Foreground = Text });
            CommandText.Inlines.Add(new Run("\"" + v.FileName + "\"") { Foreground = Green });
            if (v.Synced) CommandText.Inlines.Add(new Run(" --sync") { Foreground = Peach });
        }
        else
        {
            CommandText.Inlines.Add(new Run("pc2tv --help  ") { Foreground = Text });
            CommandText.Inlines.Add(new Run(Loc.T("Terminal.Help")) { Foreground = Overlay });
        }

        // Any state not listed here, null included, shows as IDLE.
        var (label, brush) = v.State switch
        {
            "playing"   => ("▶ PLAYING", Green),
            "buffering" => ("◌ LOADING", Teal),
            "paused"    => ("⏸ PAUSED", Yellow),
            "ended"     => ("✔ DONE", Green),
            "error"     => ("✖ FAILED", Red),
            _           => ("■ IDLE", Overlay),
        };
        StatusText.Text = label;
        StatusPill.Background = brush;
        TitleText.Text = v.Title;
        BarText.Inlines.Clear();
        // Without a known duration the ratio is 0, and the clamp keeps a position past the end at
        // 100%. For example, 45 s of 180 s gives 0.25, so filled is round(9) = 9.
        var ratio = v.DurationSec > 0 ? Math.Clamp(v.PositionSec / v.DurationSec, 0, 1) : 0;
        var filled = (int)Math.Round(ratio * BarCells);
        // Traced with filled 9: eight heavy cells, one pink head and 27 light cells make 36. With
        // filled 0 the head becomes a light dash followed by 35 more. With filled 36 there are 35
        // heavy cells, the head and no light cells.
        if (filled > 1)
            BarText.Inlines.Add(new Run(new string('━', filled - 1)) { Foreground = Mauve });
        BarText.Inlines.Add(new Run(filled > 0 ? "╸" : "─") { Foreground = filled > 0 ? Pink : Surface1 });
        BarText.Inlines.Add(new Run(new string('─', BarCells - Math.Max(filled, 1))) { Foreground = Surface1 });

        TimeText.Inlines.Clear();
        TimeText.Inlines.Add(new Run(v.Time + " / " + v.Duration) { Foreground = Text });
        TimeText.Inlines.Add(new Run($" · {ratio * 100:0}%") { Foreground = Mauve });
        // The time left is shown only when the duration is known. It is converted to milliseconds
        // for Protocol.FormatTime.
        if (v.DurationSec > 0)
            TimeText.Inlines.Add(new Run(" · eta " + Protocol.FormatTime((long)((v.DurationSec - v.PositionSec) * 1000))) { Foreground = Overlay });
        // The enabled flag is set before Show, so the slider is updated with the new seekability
        // already in place.
        seek.Enabled = v.CanSeek;
        seek.Show(v.PositionSec, v.DurationSec);

        JokeText.Inlines.Clear();
        JokeText.Inlines.Add(new Run("// ") { Foreground = Mauve });
        JokeText.Inlines.Add(new Run(JokeFor(v)) { Foreground = Overlay });

        ToggleLabel.Text = v.IsPlaying ? Loc.T("Terminal.Pause") : "play";
        TvStyleLabel.Text = v.TvStyle.Length > 0 ? "tv-style=" + v.TvStyle : "tv-style";
        PrevButton.IsEnabled = v.CanPrev;
        NextButton.IsEnabled = v.CanNext;
        AudioButton.IsEnabled = v.HasAudioTracks;
        SubsButton.IsEnabled = v.HasMedia;

        ModeLabel.Text = v.Apart ? "fork" : "tee";
        ModeLabel.ToolTip = v.ModeTip;

        // One-line status, shell-style, coloured by severity.
        InfoText.Inlines.Clear();
        if (v.Info.Length > 0)
        {
            var (prefix, pb) = v.InfoKind switch
            {
                InfoKind.Warning => ("warn ", Yellow),
                InfoKind.Error   => ("stderr ", Red),
                _                => ("info ", Teal),
            };
            InfoText.Inlines.Add(new Run(prefix) { Foreground = pb, FontWeight = FontWeights.Bold });
            InfoText.Inlines.Add(new Run(v.Info) { Foreground = v.InfoKind == InfoKind.Normal ? Sub : pb });
        }
    }

    /// <summary>
    /// Pads the key to six characters so values line up; "tv" becomes "tv" plus four spaces. The
    /// inlines are cleared first, so each call replaces the whole line.
    /// </summary>
    private static void Fact(TextBlock line, string key, string value, Brush valueBrush)
    {
        line.Inlines.Clear();
        line.Inlines.Add(new Run(key.PadRight(6)) { Foreground = Mauve, FontWeight = FontWeights.Bold });
        line.Inlines.Add(new Run(value) { Foreground = valueBrush });
    }

    /// <summary>The comment line: a fixed line for paused, buffering, ended and error states,
    /// otherwise a random joke that changes with the file or after 30 seconds.</summary>
    private string JokeFor(RemoteView v)
    {
        // The fixed lines return early and leave the stored joke untouched. After a pause, the
        // same joke comes back unless 30 seconds have passed.
        switch (v.State)
        {
            case "paused":    return Loc.T("Terminal.Paused");
            case "buffering": return "await buffer.fill();  // promise pending…";
            case "ended":     return Loc.T("Terminal.Ended");
            case "error":     return Loc.T("Terminal.Error");
        }
        var file = v.FileName ?? "";
        // A new joke is drawn when the file changes or the last pick is more than 30 seconds old.
        // Otherwise every render returns the same text. The draw can land on the same joke again.
        if (file != jokeFile || DateTime.UtcNow - jokeAt > TimeSpan.FromSeconds(30))
        {
            jokeFile = file;
            jokeAt = DateTime.UtcNow;
            joke = Jokes[random.Next(Jokes.Length)];
        }
        return joke;
    }

    public override void RenderPlaylist(PlaylistModel model)
    {
        LsCommand.Inlines.Clear();
        LsCommand.Inlines.Add(new Run("❯ ") { Foreground = Green, FontWeight = FontWeights.Bold });
        LsCommand.Inlines.Add(new Run("ls -la ") { Foreground = Text });
        LsCommand.Inlines.Add(new Run(model.Title) { Foreground = Blue });
        LsFooter.Text = "# " + model.Footer;
        UpButton.IsEnabled = model.CanUp;
        // The shared base routine fills the ListBox from the model.
        ShowPlaylist(List, model);
    }

    public override void SetPlaylistOpen(bool open)
    {
        // The toggle button is set here too, so it stays in step when the panel is opened or
        // closed from elsewhere.
        PlaylistToggle.IsChecked = open;
        PlaylistPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    private static readonly string[] LogoLines =
    [
        " ___ ___ _______   __",
        "| _ \\_  )_   _\\ \\ / /",
        "|  _// /  | |  \\ V / ",
        "|_| /___| |_|   \\_/  ",
    ];

    /// <summary>
    /// Eighteen localized jokes are looked up once, when the type is first used. A language change
    /// made later does not reach this array.
    /// </summary>
    private static readonly string[] Jokes =
        Enumerable.Range(1, 18).Select(i => Loc.T($"Terminal.Joke{i}")).ToArray();

    /// <summary>
    /// The brushes are static, so every instance of this skin shares them.
    /// </summary>
    private static readonly Brush Text = SkinBrush.Of(205, 214, 244);
    private static readonly Brush Sub = SkinBrush.Of(186, 194, 222);
    private static readonly Brush Overlay = SkinBrush.Of(108, 112, 134);
    private static readonly Brush Surface1 = SkinBrush.Of(69, 71, 90);
    private static readonly Brush Blue = SkinBrush.Of(137, 180, 250);
    private static readonly Brush Lavender = SkinBrush.Of(180, 190, 254);
    private static readonly Brush Mauve = SkinBrush.Of(203, 166, 247);
    private static readonly Brush Pink = SkinBrush.Of(245, 194, 231);
    private static readonly Brush Green = SkinBrush.Of(166, 227, 161);
    private static readonly Brush Teal = SkinBrush.Of(148, 226, 213);
    private static readonly Brush Yellow = SkinBrush.Of(249, 226, 175);
    private static readonly Brush Peach = SkinBrush.Of(250, 179, 135);
    private static readonly Brush Red = SkinBrush.Of(243, 139, 168);
}

/*
 * The window: it hosts one skin, creates the Caster with a post onto its own dispatcher and maps
 * Caster's state to the skin's RemoteView and PlaylistModel, on every Changed and every second
 * while a TV plays. The skin's actions, the keyboard keys and the media keys end in one switch,
 * which calls Caster, opens the menus at the element the skin hands over, or shows the system
 * dialogs. Closing hides the window while the TVs keep being served; only ExitApp quits. At start
 * it sets the crash-report and thumbnail hooks, sends queued crash reports, asks once about
 * starting at login and looks for an update.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using PC2TV.Core;
using PC2TV.Skins;

namespace PC2TV;

/// <summary>The remote control window: a skin over <see cref="Caster"/>.</summary>
public partial class MainWindow : Window
{
    /// <summary>The first hotkey id; the media keys take this and the next three.</summary>
    private const int HotkeyId = 0x5043;

    /// <summary>The media keys registered system-wide, so they work while another window has focus.</summary>
    private static readonly (uint Key, RemoteAction Action)[] MediaKeys =
    [
        (Native.VK_MEDIA_PLAY_PAUSE, RemoteAction.Toggle),
        (Native.VK_MEDIA_NEXT_TRACK, RemoteAction.Next),
        (Native.VK_MEDIA_PREV_TRACK, RemoteAction.Prev),
        (Native.VK_MEDIA_STOP, RemoteAction.Stop),
    ];

    /// <summary>Where the TV catalog's thumbnails are kept as JPEG files, one per media id.</summary>
    private static readonly string ThumbFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PC2TV", "thumbs");

    private readonly Caster caster;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private SkinBase? skin;
    private HwndSource? source;
    private bool exiting;
    /// <summary>The window has been on screen, so it has a place of its own to keep.</summary>
    private bool shown;
    private bool renderQueued;
    /// <summary>The window moved since the settings were last saved; the next tick saves them.</summary>
    private bool moved;
    /// <summary>The key before this one, to tell "cd" and ".." from d and a lone period.</summary>
    private Key lastKey;

    /// <summary>The current file's picture, fetched once when the file becomes current.</summary>
    private string? thumbFile;
    private ImageSource? thumbnail;

    /// <summary>What the playlist last showed; it is rendered again only when one of them changes.</summary>
    private bool playlistStale = true;
    private string? shownFolder;
    private IReadOnlyList<FolderItem>? shownItems;
    private string? shownItem;

    /// <summary>
    /// TVs in use and TVs playing, for crash reports. The hook reads it from any thread, so it is a
    /// copy the window keeps at each render rather than a read of Caster.
    /// </summary>
    private (int tvs, int watching) crashState;

    public MainWindow()
    {
        InitializeComponent();
        caster = new Caster(a => Dispatcher.BeginInvoke(a));
        caster.Changed += QueueRender;
        timer.Tick += (_, _) => OnTick();
        Topmost = caster.Settings.Topmost;
        if (caster.Settings.Left is { } left && caster.Settings.Top is { } top)
        {
            Left = left;
            Top = top;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The saved skin goes in here rather than in StartAsync, because App shows the window
        // before it starts it, and a window sized to its content is placed by the content it has
        // then. A saved id no skin has (from another version) gets the first skin.
        if (!ShowSkin(caster.Settings.Skin))
            ShowSkin(SkinCatalog.All[0].Id);
    }

    /// <summary>Starts Caster and the timer, and does the start's one-off tasks.</summary>
    public async Task StartAsync()
    {
        // A window started with --background is never shown; its handle is made now so the media
        // keys are registered all the same.
        new WindowInteropHelper(this).EnsureHandle();
        CrashReports.Enabled = () => caster.Settings.CrashReports;
        CrashReports.State = () => crashState;
        caster.Media.ThumbnailFor = ThumbnailFor;
        await caster.StartAsync();
        timer.Start();
        SendCrashReports();
        // Asked after StartAsync returns, so App's command-line file does not wait for the answer.
        _ = Dispatcher.BeginInvoke(new Action(AskAutostart));
        CheckForUpdates(fromMenu: false);
    }

    public void OpenFile(string path) => _ = caster.OpenFile(path);

    public void OpenFileOn(string tv, string path) => _ = caster.OpenFileOn(tv, path);

    public void SetTvStyle(string? tv, string style) => caster.SetTvStyle(tv, style);

    /// <summary>Shows the skin and keeps it for the next start; an unknown id changes nothing.</summary>
    public void ApplySkin(string id)
    {
        if (!ShowSkin(id)) return;
        caster.Settings.Skin = id;
        caster.Settings.Save();
    }

    /// <summary>Quits: the place saved, the media keys released and the TVs let go first.</summary>
    public async void ExitApp()
    {
        if (exiting) return;
        exiting = true;
        timer.Stop();
        KeepPlace();
        UnregisterHotkeys();
        try
        {
            // Caster saves the settings, the place among them.
            await caster.DisposeAsync();
        }
        finally
        {
            Application.Current.Shutdown();
        }
    }

    public void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void SendCrashReports() => _ = CrashReports.SendPendingAsync(caster.Settings);

    // ---------- The skin ----------

    /// <summary>Puts the skin in the window; false for an id no skin has.</summary>
    private bool ShowSkin(string id)
    {
        var next = id == "winamp"
            ? new WinampSkin(WinampColors.Find(caster.Settings.WinampColor))
            : SkinCatalog.Create(id);
        if (next == null) return false;
        next.ActionRequested += Do;
        next.SeekRequested += ms => caster.SeekTo(ms);
        next.ItemOpened += item => _ = caster.OpenItem(item.FullPath);
        skin = next;
        SkinHost.Content = next;
        next.SetPlaylistOpen(caster.Settings.PlaylistOpen);
        playlistStale = true;
        Render();
        return true;
    }

    /// <summary>
    /// Caster raises Changed several times in one step (a load shows the folder, clears the info
    /// and loads), so the renders it asks for run once, after the step.
    /// </summary>
    private void QueueRender()
    {
        if (renderQueued) return;
        renderQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            renderQueued = false;
            Render();
        }));
    }

    private void Render()
    {
        if (skin == null || exiting) return;
        var file = caster.CurrentFile;
        if (file != thumbFile)
        {
            thumbFile = file;
            thumbnail = null;
            if (file != null) _ = FetchThumbnail(file);
        }
        var boxes = caster.Boxes;
        crashState = (boxes.Count, caster.Playing);
        long position = caster.PositionMs, duration = caster.DurationMs;
        var title = caster.Title;
        var format = caster.Format;
        skin.Render(new RemoteView
        {
            Title = title,
            // RemoteView declares these without "?", but the skins read null as no file.
            FileName = caster.FileName!,
            Folder = caster.Folder!,
            Time = Protocol.FormatTime(position),
            Remaining = duration > 0 ? "-" + Protocol.FormatTime(duration - position) : "",
            Duration = Protocol.FormatTime(duration),
            PositionSec = position / 1000.0,
            DurationSec = duration / 1000.0,
            CanSeek = file != null && duration > 0,
            State = caster.PlayState,
            IsPlaying = caster.IsPlaying,
            Info = caster.Info,
            InfoKind = caster.InfoLevel switch
            {
                InfoLevel.Warning => InfoKind.Warning,
                InfoLevel.Error => InfoKind.Error,
                _ => InfoKind.Normal,
            },
            Devices = caster.DevicesText,
            DevicesOk = caster.AnyConnected,
            Synced = caster.Synced,
            DriftMs = caster.DriftMs,
            Apart = caster.Apart,
            // The skins tell a TV's badge from a fact by its " TV" ending.
            Badges = caster.Facts.Select(f => new Badge(f, true))
                .Concat(boxes.Select(b => new Badge(b.Name + " TV", b.IsConnected))).ToList(),
            Format = format,
            CanPrev = caster.CanPrev,
            CanNext = caster.CanNext,
            HasAudioTracks = caster.AudioTracks.Count > 0,
            HasMedia = file != null,
            // The Winamp skin puts its own gap between the end and the start as the text wraps round.
            Marquee = format.Length > 0 ? $"{title} *** {format}" : title,
            TvStyle = caster.TvStyle ?? "",
            Thumbnail = thumbnail!,
        });
        RenderPlaylist();
    }

    private async Task FetchThumbnail(string file)
    {
        var picture = await Thumbnails.GetAsync(file, 256);
        // Another file may have become current while the shell worked.
        if (picture == null || file != thumbFile) return;
        thumbnail = picture;
        Render();
    }

    private void RenderPlaylist()
    {
        var folder = caster.FolderShown;
        var items = caster.FolderItems;
        var currentItem = caster.CurrentItem;
        if (!playlistStale && folder == shownFolder && ReferenceEquals(items, shownItems) && currentItem == shownItem) return;
        playlistStale = false;
        shownFolder = folder;
        shownItems = items;
        shownItem = currentItem;
        var rows = items.Select(i => new PlaylistItem
        {
            Title = i.Entry.Name,
            FullPath = i.Entry.FullPath,
            IsDirectory = i.Entry.IsDirectory,
            IsCurrent = string.Equals(i.Entry.FullPath, currentItem, StringComparison.OrdinalIgnoreCase),
            IsWatched = i.Watched,
            Right = i.Entry.IsDirectory ? ""
                : !i.Watched && i.Percent > 0 ? $"{i.Percent}%"
                : i.Entry.Size >= 1L << 30 ? Loc.T("Size.GB", i.Entry.Size / (double)(1L << 30))
                : Loc.T("Size.MB", i.Entry.Size / (double)(1L << 20)),
        }).ToList();
        skin!.RenderPlaylist(new PlaylistModel
        {
            Items = rows,
            // A drive root has no name of its own, so it shows as "D:\".
            Title = folder == null ? Loc.T("Playlist.NoFolder")
                : Path.GetFileName(folder) is { Length: > 0 } name ? name : folder,
            Footer = Loc.T("Playlist.Count", rows.Count),
            Current = rows.FirstOrDefault(r => r.IsCurrent)!,
            CanUp = caster.CanUp,
        });
    }

    private void OnTick()
    {
        if (caster.AnyPlaying)
        {
            // Each call restarts the idle count, so the PC does not sleep while a TV plays from it.
            Native.SetThreadExecutionState(Native.ES_SYSTEM_REQUIRED);
            Render();
        }
        if (moved)
        {
            moved = false;
            caster.Settings.Save();
        }
    }

    // ---------- Actions ----------

    /// <summary>Every action from the skin, the keys and the media keys.</summary>
    private void Do(RemoteAction action, FrameworkElement anchor)
    {
        switch (action)
        {
            case RemoteAction.Play: caster.Play(); break;
            case RemoteAction.Pause: caster.Pause(); break;
            case RemoteAction.Toggle: caster.Toggle(); break;
            case RemoteAction.Stop: caster.Stop(); break;
            case RemoteAction.Prev: caster.Prev(); break;
            case RemoteAction.Next: caster.Next(); break;
            case RemoteAction.Back: caster.SeekBy(-10000); break;
            case RemoteAction.Forward: caster.SeekBy(10000); break;
            case RemoteAction.VolumeDown: caster.VolumeDown(); break;
            case RemoteAction.VolumeUp: caster.VolumeUp(); break;
            case RemoteAction.Mute: caster.Mute(); break;
            case RemoteAction.Aspect: caster.Aspect(); break;
            case RemoteAction.Sync: caster.Sync(); break;
            case RemoteAction.Devices: ShowMenu(anchor, DevicesMenu()); break;
            case RemoteAction.Audio: ShowMenu(anchor, AudioMenu()); break;
            case RemoteAction.Subtitles: ShowMenu(anchor, SubtitlesMenu()); break;
            case RemoteAction.TvStyle: ShowMenu(anchor, StyleMenu()); break;
            case RemoteAction.Menu: ShowMenu(anchor, MainMenu()); break;
            case RemoteAction.Open: ChooseFile(); break;
            case RemoteAction.ChooseFolder: ChooseFolder(); break;
            case RemoteAction.Mode: caster.SetApart(!caster.Apart); break;
            case RemoteAction.Playlist:
                caster.Settings.PlaylistOpen = !caster.Settings.PlaylistOpen;
                caster.Settings.Save();
                skin?.SetPlaylistOpen(caster.Settings.PlaylistOpen);
                break;
            case RemoteAction.Skin: ApplySkin(SkinCatalog.Next(caster.Settings.Skin)); break;
            case RemoteAction.Up: caster.Up(); break;
            case RemoteAction.ClearPlaylist: caster.ClearFolder(); break;
            case RemoteAction.Minimize: WindowState = WindowState.Minimized; break;
            case RemoteAction.Maximize:
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                break;
            // The TVs keep being served; a later launch shows the window again.
            case RemoteAction.Close: Hide(); break;
        }
    }

    private void ChooseFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = Loc.T("Dialog.Videos") + "|" + string.Join(";", Playlist.VideoExtensions.Select(e => "*" + e)),
        };
        if (dialog.ShowDialog(this) == true) _ = caster.OpenFile(dialog.FileName);
    }

    private void ChooseFolder()
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) == true) caster.ChooseFolder(dialog.FolderName);
    }

    // ---------- Menus ----------

    private static void ShowMenu(FrameworkElement anchor, IEnumerable<Control> items)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        foreach (var item in items) menu.Items.Add(item);
        menu.IsOpen = true;
    }

    private static MenuItem Item(string header, Action click, bool check = false)
    {
        // An underscore in a name would otherwise mark an access key and vanish.
        var item = new MenuItem { Header = header.Replace("_", "__"), IsChecked = check };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>Stands in for an empty list, so the menu is not an empty box.</summary>
    private static MenuItem None(string key) => new() { Header = Loc.T(key), IsEnabled = false };

    private List<Control> DevicesMenu()
    {
        // TVs that answer the probe show the next time the menu opens.
        caster.Search();
        var items = new List<Control>();
        foreach (var tv in caster.Known)
        {
            bool inUse = caster.InUse(tv.Id);
            items.Add(Item(tv.ToString(), () => caster.SetInUse(tv, !inUse), inUse));
            if (caster.Apart && inUse)
                items.Add(Item(Loc.T("Menu.Control", tv.Name), () => caster.Choose(tv.Id)));
        }
        if (items.Count == 0) items.Add(None("Menu.NoTvs"));
        return items;
    }

    private List<Control> AudioMenu()
    {
        var items = caster.AudioTracks.Select(t => (Control)Item(t.Label, () => caster.SetAudio(t.Id), t.Selected)).ToList();
        if (items.Count == 0) items.Add(None("Menu.NoTracks"));
        return items;
    }

    private List<Control> SubtitlesMenu()
    {
        var tracks = caster.SubtitleTracks;
        var items = new List<Control> { Item(Loc.T("Menu.SubtitlesOff"), () => caster.SetSubtitles(null), !tracks.Any(t => t.Selected)) };
        items.AddRange(tracks.Select(t => Item(t.Label, () => caster.SetSubtitles(t.Id), t.Selected)));
        return items;
    }

    private List<Control> StyleMenu()
    {
        var items = caster.Styles.Select(s => (Control)Item(s, () => caster.SetStyle(s), s == caster.TvStyle)).ToList();
        if (items.Count == 0) items.Add(None("Menu.NoTracks"));
        return items;
    }

    private List<Control> MainMenu()
    {
        var settings = caster.Settings;
        var autostart = Autostart.IsEnabled;
        var shell = ShellIntegration.IsRegistered;
        var items = new List<Control>
        {
            Item(Loc.T("Menu.Topmost"), () =>
            {
                Topmost = settings.Topmost = !settings.Topmost;
                settings.Save();
            }, settings.Topmost),
            Item(Loc.T("Menu.Autostart"), () => Try(() => Autostart.Set(!autostart)), autostart),
            Item(Loc.T("Menu.Shell"), () => Try(shell ? ShellIntegration.Unregister : ShellIntegration.Register), shell),
            Item(Loc.T("Menu.CrashReports"), () =>
            {
                settings.CrashReports = !settings.CrashReports;
                settings.Save();
                CrashReports.SetEnabled(settings.CrashReports);
            }, settings.CrashReports),
            Item(Loc.T("Menu.Updates"), () => CheckForUpdates(fromMenu: true)),
        };
        if (caster.FfmpegMissing || Ffmpeg.Exe == null)
            items.Add(Item(Loc.T("Menu.Ffmpeg"), () => _ = caster.DownloadFfmpegAsync()));
        items.Add(new Separator());
        items.Add(Item(Loc.T("Menu.ScreenOff"), () =>
            Native.PostMessage(Native.HWND_BROADCAST, Native.WM_SYSCOMMAND, (IntPtr)Native.SC_MONITORPOWER, (IntPtr)2)));
        items.Add(Item(Loc.T("Menu.Sleep"), () => Native.SetSuspendState(false, false, false)));
        items.Add(new Separator());
        var libraries = new MenuItem { Header = Loc.T("Menu.Libraries"), IsEnabled = settings.Libraries.Count > 0 };
        foreach (var library in settings.Libraries)
            libraries.Items.Add(Item(Loc.T("Menu.RemoveLibrary", library.Name, library.Path), () =>
            {
                settings.Libraries.Remove(library);
                settings.Save();
            }));
        items.Add(libraries);
        if (settings.Skin == "winamp")
        {
            var colors = new MenuItem { Header = Loc.T("Menu.WinampColors") };
            var now = WinampColors.Find(settings.WinampColor);
            foreach (var (id, name) in WinampColors.All)
                colors.Items.Add(Item(name, () =>
                {
                    settings.WinampColor = id;
                    settings.Save();
                    ShowSkin("winamp");
                }, id == now));
            items.Add(colors);
        }
        items.Add(new Separator());
        items.Add(Item(Loc.T("Menu.Exit"), ExitApp));
        return items;
    }

    /// <summary>Runs a registry write; what it throws is shown, not raised.</summary>
    private void Try(Action write)
    {
        try
        {
            write();
        }
        catch (Exception e)
        {
            Ask(e.Message, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Owned by the window while it shows, so the box stays above a topmost window; on its own
    /// while the window is hidden.
    /// </summary>
    private MessageBoxResult Ask(string text, MessageBoxButton buttons, MessageBoxImage image)
    {
        var caption = image == MessageBoxImage.Error ? Loc.T("Error.Title") : Title;
        return IsVisible ? MessageBox.Show(this, text, caption, buttons, image) : MessageBox.Show(text, caption, buttons, image);
    }

    // ---------- Start at login and updates ----------

    private void AskAutostart()
    {
        var settings = caster.Settings;
        if (settings.AutostartAskedAt != null) return;
        if (Ask(Loc.T("Autostart.Ask"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            Try(() => Autostart.Set(true));
        settings.AutostartAskedAt = DateTime.Now;
        settings.Save();
    }

    /// <summary>
    /// At start a release is asked about once per version and again after a week; from the menu
    /// always, and no release is reported there too.
    /// </summary>
    private async void CheckForUpdates(bool fromMenu)
    {
        var release = await Updater.CheckAsync();
        if (release == null)
        {
            if (fromMenu)
                Ask(Loc.T(Updater.Reachable ? "Update.None" : "Update.Unreachable"), MessageBoxButton.OK,
                    Updater.Reachable ? MessageBoxImage.Information : MessageBoxImage.Warning);
            return;
        }
        var settings = caster.Settings;
        var version = release.Version.ToString();
        if (!fromMenu && settings.UpdateAskedVersion == version && DateTime.Now - settings.UpdateAskedAt <= TimeSpan.FromDays(7))
            return;
        settings.UpdateAskedVersion = version;
        settings.UpdateAskedAt = DateTime.Now;
        settings.Save();
        if (Ask(Loc.T("Update.Ask", version), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var setup = await Updater.DownloadAsync(release);
        if (setup == null)
        {
            Ask(Loc.T("Update.Failed"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The installer replaces the running files, so the program quits once it has started it.
        Updater.Install(setup, IsVisible);
        ExitApp();
    }

    // ---------- The TV catalog's thumbnails ----------

    /// <summary>
    /// The media server's hook: the JPEG of a media id's file, made once and then reused, or null.
    /// It is called on the server's threads.
    /// </summary>
    private async Task<string?> ThumbnailFor(string id)
    {
        var path = await Dispatcher.InvokeAsync(() => caster.FileFor(id));
        if (path == null) return null;
        var jpg = Path.Combine(ThumbFolder, id + ".jpg");
        if (File.Exists(jpg)) return jpg;
        if (await Thumbnails.GetAsync(path, 320) is not { } picture) return null;
        // Encoded on the window's thread: the encoder is a dispatcher object, and two requests for
        // one id then cannot write the same file at once.
        return await Dispatcher.InvokeAsync(() =>
        {
            if (!File.Exists(jpg))
            {
                Directory.CreateDirectory(ThumbFolder);
                var encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(picture));
                using var file = File.Create(jpg);
                encoder.Save(file);
            }
            return jpg;
        });
    }

    // ---------- The window ----------

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        source = HwndSource.FromHwnd(hwnd);
        source.AddHook(WndProc);
        // A key another program holds stays with it; the rest still work.
        for (int i = 0; i < MediaKeys.Length; i++)
            Native.RegisterHotKey(hwnd, HotkeyId + i, Native.MOD_NOREPEAT, MediaKeys[i].Key);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == Native.WM_HOTKEY && (int)wParam - HotkeyId is var i && i >= 0 && i < MediaKeys.Length)
        {
            Do(MediaKeys[i].Action, Anchor);
            handled = true;
        }
        return IntPtr.Zero;
    }

    private void UnregisterHotkeys()
    {
        if (source == null) return;
        source.RemoveHook(WndProc);
        for (int i = 0; i < MediaKeys.Length; i++)
            Native.UnregisterHotKey(source.Handle, HotkeyId + i);
    }

    /// <summary>Menus opened from the keyboard open at the skin.</summary>
    private FrameworkElement Anchor => (FrameworkElement?)skin ?? SkinHost;

    /// <summary>The keys the skins show through KeyCapConverter.</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        var last = lastKey;
        lastKey = e.Key;
        // Ctrl, Alt and Windows combinations stay the system's (Alt+F4 arrives as Key.System).
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0) return;
        // An open menu keeps every key; the playlist keeps its moves, Enter to open and Backspace
        // to go up.
        if (Inside<ContextMenu>(e.OriginalSource)
            || e.Key is Key.Up or Key.Down or Key.Enter or Key.Back && Inside<ListBox>(e.OriginalSource)) return;
        RemoteAction? action = e.Key switch
        {
            Key.Space => RemoteAction.Toggle,
            Key.Left => RemoteAction.Back,
            Key.Right => RemoteAction.Forward,
            Key.P => RemoteAction.Prev,
            Key.N => RemoteAction.Next,
            Key.X => RemoteAction.Stop,
            Key.A => RemoteAction.Audio,
            Key.S => RemoteAction.Subtitles,
            Key.F => RemoteAction.Aspect,
            Key.T => RemoteAction.TvStyle,
            Key.Down => RemoteAction.VolumeDown,
            Key.Up => RemoteAction.VolumeUp,
            Key.M => RemoteAction.Mute,
            Key.O => RemoteAction.Open,
            Key.D => last == Key.C ? RemoteAction.ChooseFolder : RemoteAction.Devices,
            Key.G => RemoteAction.Mode,
            Key.L => RemoteAction.Playlist,
            Key.OemPeriod or Key.Decimal when last is Key.OemPeriod or Key.Decimal => RemoteAction.Up,
            _ => null,
        };
        if (action == null) return;
        // A pair is used up, so "..." goes up once and a third period starts a new pair.
        if (action is RemoteAction.ChooseFolder or RemoteAction.Up) lastKey = Key.None;
        e.Handled = true;
        Do(action.Value, Anchor);
    }

    private static bool Inside<T>(object source) where T : DependencyObject
    {
        for (var d = source as DependencyObject; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : null)
            if (d is T) return true;
        return false;
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>The first video dropped plays; without one, a dropped folder is shown.</summary>
    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        if (paths.FirstOrDefault(p => File.Exists(p) && Playlist.VideoExtensions.Contains(Path.GetExtension(p))) is { } file)
            _ = caster.OpenFile(file);
        else if (paths.FirstOrDefault(Directory.Exists) is { } folder)
            caster.ChooseFolder(folder);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        shown = true;
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        KeepPlace();
        moved = shown;
    }

    /// <summary>
    /// Notes the window's place in the settings: the restored place, as a minimized or maximized
    /// window is not where it comes back to, and nothing while a background start never showed it.
    /// </summary>
    private void KeepPlace()
    {
        var place = RestoreBounds;
        if (!shown || place.IsEmpty) return;
        caster.Settings.Left = place.Left;
        caster.Settings.Top = place.Top;
    }

    /// <summary>Alt+F4 hides like Close; only ExitApp closes the window.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!exiting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}

/*
 * Keeps the app's stored state and its Windows registrations. MediaLibrary lists one folder's
 * subfolders and video files. It also converts between full paths and the forward-slashed relative
 * form used in URLs, and refuses anything outside the library root. AppSettings is read from a
 * JSON file in roaming app data; loading moves older fields into the current lists, and saving
 * prunes watch history. Autostart and ShellIntegration write per-user registry entries that run
 * PC2TV.exe, and Autostart first copies the app to a fixed folder when no setup installation
 * exists.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PC2TV.Core;

/// <summary>
/// Size is the file length in bytes; folders always carry 0.
/// </summary>
public sealed record LibraryEntry(string Name, string FullPath, bool IsDirectory, long Size);

/// <summary>Directories first, both listed by natural order. Only video files.
/// Hidden entries (and system folders) are left out like Explorer does.</summary>
public static class MediaLibrary
{
    public static List<LibraryEntry> List(string dir)
    {
        var result = new List<LibraryEntry>();
        // result is filled only after both lists are built and sorted, so any exception yields an
        // empty list rather than a partial one.
        try
        {
            var info = new DirectoryInfo(dir);
            // Folders are dropped when they are Hidden or System.
            var folders = info.EnumerateDirectories()
                .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .Select(d => new LibraryEntry(d.Name, d.FullName, true, 0)).ToList();
            folders.Sort((a, b) => Native.StrCmpLogicalW(a.Name, b.Name));
            // Files are dropped only when Hidden, so a System-flagged video still appears; the
            // extension must be in Playlist.VideoExtensions.
            var files = info.EnumerateFiles()
                .Where(f => Playlist.VideoExtensions.Contains(f.Extension)
                    && (f.Attributes & FileAttributes.Hidden) == 0)
                .Select(f => new LibraryEntry(f.Name, f.FullName, false, f.Length)).ToList();
            files.Sort((a, b) => Native.StrCmpLogicalW(a.Name, b.Name));
            result.AddRange(folders);
            result.AddRange(files);
        }
        catch { /* permission or vanished mid-read */ }
        return result;
    }

    /// <summary>The full path of <paramref name="relative"/> under <paramref name="root"/>,
    /// or null when it isn't <paramref name="root"/> nor below it.</summary>
    public static string? Resolve(string root, string relative)
    {
        try
        {
            var rootFull = Path.GetFullPath(root).TrimEnd('\\');
            // Trimming leading backslashes keeps Path.Combine from treating "/movies" as rooted
            // and discarding rootFull; a null relative means the root itself.
            var target = (relative ?? "").Replace('/', '\\').Trim('\\');
            var full = Path.GetFullPath(Path.Combine(rootFull, target)).TrimEnd('\\');
            // Example: root C:\Videos with "../Secret" resolves to C:\Secret and gives null; the
            // appended backslash keeps C:\Videos2 from passing as inside C:\Videos.
            return full.Equals(rootFull, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(rootFull + "\\", StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch { return null; }
    }

    /// <summary>Relative, forward-slashed, for the URL. Root itself is "".</summary>
    public static string Relative(string root, string full)
    {
        // GetRelativePath returns "." for the root itself, which maps to ""; C:\Videos\Kids\a.mp4
        // under C:\Videos gives "Kids/a.mp4".
        var rel = Path.GetRelativePath(root, full);
        return rel == "." ? "" : rel.Replace('\\', '/');
    }

    /// <summary>True when <paramref name="full"/> is (inside) <paramref name="root"/>.</summary>
    public static bool Contains(string root, string full)
    {
        // Round-trips full through Relative and Resolve: a path outside root becomes "..\…",
        // Resolve returns null, and the result is false; the final comparison ignores case and a
        // trailing backslash.
        var resolved = Resolve(root, Relative(root, full));
        return resolved != null && resolved.Equals(Path.GetFullPath(full).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>One file's place: where it was stopped and how long it was.</summary>
public sealed class WatchEntry
{
    public long PositionMs { get; set; }
    public long DurationMs { get; set; }
    public bool Finished { get; set; }
    public DateTime At { get; set; }

    /// <summary>
    /// Computed, not stored in JSON; 45,000 of 90,000 ms gives 50, the clamp caps a position past
    /// the end at 100, and a zero or missing duration gives 0.
    /// </summary>
    [JsonIgnore]
    public int Percent => DurationMs <= 0 ? 0 : (int)Math.Clamp(PositionMs * 100 / DurationMs, 0, 100);
}

public sealed class LibraryFolder
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class SavedDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>
    /// Used when a saved device has no port in the JSON.
    /// </summary>
    public int Port { get; set; } = Protocol.ControlPort;

    /// <summary>
    /// Passes Id, Name, Address and Port in that order.
    /// </summary>
    public TvDevice ToDevice() => new(Id, Name, Address, Port);
}

public sealed class AppSettings
{
    public bool Apart { get; set; }
    public DateTime? AutostartAskedAt { get; set; }
    public string? UpdateAskedVersion { get; set; }
    public DateTime? UpdateAskedAt { get; set; }
    public string? RemoteDevice { get; set; }
    /// <summary>
    /// Only read by Load, which turns it into the first Libraries entry and then clears it.
    /// </summary>
    public string? LibraryRoot { get; set; } 
    public string? CrashDay { get; set; }
    public int CrashSent { get; set; }
    /// <summary>The window's last place.</summary>
    public double? Left { get; set; }
    public double? Top { get; set; }

    /// <summary>
    /// These three and LastDevicePort are only read by Load to seed Devices, after which the three
    /// are set to null.
    /// </summary>
    public string? LastDeviceId { get; set; }
    public string? LastDeviceName { get; set; }
    public string? LastDeviceAddress { get; set; }

    /// <summary>
    /// Only read by Load, which moves each position into History and then clears it.
    /// </summary>
    public Dictionary<string, long>? Resume { get; set; }
    /// <summary>
    /// Keyed by Key(path), so every casing of the same full path reaches the same entry.
    /// </summary>
    public Dictionary<string, WatchEntry> History { get; set; } = new();

    /// <summary>
    /// Full path, lowercased, so C:\Films\A.mkv and c:\films\a.mkv share one history key.
    /// </summary>
    public static string Key(string path) => Path.GetFullPath(path).ToLowerInvariant();

    /// <summary>
    /// Null for a file never recorded.
    /// </summary>
    public WatchEntry? Watch(string path) => History.TryGetValue(Key(path), out var w) ? w : null;

    /// <summary>The last file within <paramref name="dir"/> itself, not in a
    /// subfolder of it.</summary>
    public string? LastWatchedIn(string dir)
    {
        var prefix = Key(dir).TrimEnd('\\') + "\\";
        // With dir C:\Films the prefix is "c:\films\"; c:\films\a.mkv matches, but
        // c:\films\sub\b.mkv is excluded by its later backslash. The newest At wins, the
        // lowercased key is returned, and null comes back when nothing matches.
        return History.Where(h => h.Key.StartsWith(prefix) && h.Key.IndexOf('\\', prefix.Length) < 0)
            .OrderByDescending(h => h.Value.At).Select(h => h.Key).FirstOrDefault();
    }

    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PC2TV", "settings.json");
    static string OldFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "P2TV", "settings.json");

    public List<SavedDevice> Devices { get; set; } = new();
    public List<LibraryFolder> Libraries { get; set; } = new();
    public string PcId { get; set; } = "";
    public Dictionary<string, string> Tokens { get; set; } = new();
    public bool PlaylistOpen { get; set; } = true;
    public bool CrashReports { get; set; } = true;
    public HashSet<string> CrashSigs { get; set; } = new();
    public bool Topmost { get; set; } = true;
    public string Skin { get; set; } = "mini";
    public string WinampColor { get; set; } = "glass";
    public int LastDevicePort { get; set; } = Protocol.ControlPort;

    public static AppSettings Load()
    {
        AppSettings settings;
        // A missing, unreadable or malformed file, or a JSON null, gives default settings instead
        // of an error.
        try
        {
            // The P2TV file is read only when the PC2TV one is absent; Save always writes to the
            // PC2TV path.
            var p = File.Exists(FilePath) ? FilePath : OldFilePath;
            settings = File.Exists(p)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(p)) ?? new AppSettings()
                : new AppSettings();
        }
        catch { settings = new AppSettings(); }
        // Devices is seeded only when empty, and the address stands in for a missing id or name.
        if (settings.Devices.Count == 0 && settings.LastDeviceAddress != null)
            settings.Devices.Add(new SavedDevice
            {
                Id = settings.LastDeviceId ?? settings.LastDeviceAddress,
                Name = settings.LastDeviceName ?? settings.LastDeviceAddress,
                Address = settings.LastDeviceAddress, Port = settings.LastDevicePort
            });
        settings.LastDeviceId = settings.LastDeviceName = settings.LastDeviceAddress = null;
        if (settings.Resume != null)
        {
            // TryAdd leaves an existing history entry untouched; moved entries get the load time
            // as At and no duration, so their Percent is 0.
            foreach (var (p, ms) in settings.Resume)
                settings.History.TryAdd(p, new WatchEntry { PositionMs = ms, At = DateTime.Now });
            settings.Resume = null;
        }
        if (settings.LibraryRoot != null)
        {
            if (settings.Libraries.Count == 0)
                settings.Libraries.Add(new LibraryFolder { Path = settings.LibraryRoot, Name = Catalog.DefaultName(settings.LibraryRoot) });
            settings.LibraryRoot = null;
        }
        // The id is created on the first load and persists only once Save writes it.
        if (settings.PcId.Length == 0) settings.PcId = Guid.NewGuid().ToString();
        return settings;
    }

    public void Save()
    {
        // Any failure, such as a locked file, is swallowed, so a call can return without having
        // saved.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Past 3000 entries the oldest by At are dropped down to 2500, so 3200 entries lose
            // 700; ToList copies the keys first because removing while enumerating the dictionary
            // would throw.
            if (History.Count > 3000)
                foreach (var p in History.OrderBy(h => h.Value.At).Take(History.Count - 2500).Select(h => h.Key).ToList())
                    History.Remove(p);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

/// <summary>
/// Register / remove PC2TV to run hidden in the background at login.
/// </summary>
public static class Autostart
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "PC2TV";

    public static bool IsEnabled
    {
        get
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
            // Only a string value counts; a missing key or value reads as disabled.
            return k?.GetValue(Name) is string;
        }
    }

    public static void Set(bool enabled)
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
        if (enabled)
        {
            // Prefers the installed or copied exe; if Install returns null it falls back to the
            // running exe, and it throws only when that isn't PC2TV.exe either.
            var exe = Install() ?? ShellIntegration.ExePath
                ?? throw new InvalidOperationException("PC2TV.exe not found");
            // The path is quoted so spaces survive, and --background is passed at login.
            k.SetValue(Name, "\"" + exe + "\" --background");
        }
        else k.DeleteValue(Name, throwOnMissingValue: false);
    }

    /// <summary>Whether the login entry starts <paramref name="exe"/>.</summary>
    public static bool Starts(string exe)
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
        // A substring test, so it holds whenever exe appears anywhere in the command, ignoring
        // case.
        return k?.GetValue(Name) is string v && v.Contains(exe, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>PC2TV.exe of a setup installation on this user account, if any.</summary>
    public static string? InstalledExe
    {
        get
        {
            // The per-user uninstall entry is checked before the machine-wide one; an entry whose
            // folder lacks PC2TV.exe is skipped.
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                using var k = hive.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlroZo.PC2TV_is1");
                if (k?.GetValue("InstallLocation") is string dir && File.Exists(Path.Combine(dir, "PC2TV.exe")))
                    return Path.Combine(dir, "PC2TV.exe");
            }
            return null;
        }
    }

    /// <summary>A real installation for the Start-at-login entry, without a setup
    /// wizard: the setup's own install location when there is one, otherwise a
    /// copy of this one in <see cref="Folder"/>.</summary>
    public static string? Install()
    {
        if (InstalledExe is { } installed) return installed;
        var exe = ShellIntegration.ExePath;
        // Null when no setup installation exists and the running process isn't PC2TV.exe.
        if (exe == null) return null;
        var source = Path.GetDirectoryName(Path.GetFullPath(exe))!;
        // When the app already runs from Folder, nothing is copied.
        if (string.Equals(source.TrimEnd('\\'), Folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return exe;
        try
        {
            // An empty Assembly.Location means a single-file build, so only the exe is copied;
            // otherwise the whole source tree is copied with its relative layout.
            var files = string.IsNullOrEmpty(typeof(Autostart).Assembly.Location)
                ? new[] { exe } // single-file publish: no neighbours to materialize
                : Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var target = Path.Combine(Folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var info = new FileInfo(file);
                var existing = new FileInfo(target);
                // A file is copied only when it is missing or its length or UTC write time
                // differs, so a repeat call over an unchanged copy writes nothing.
                if (!existing.Exists || existing.Length != info.Length || existing.LastWriteTimeUtc != info.LastWriteTimeUtc)
                    info.CopyTo(target, true);
            }
            // Any IO failure during the copy returns null, which makes Set fall back to the
            // running exe.
            return Path.Combine(Folder, Path.GetFileName(exe));
        }
        catch { return null; }
    }

    /// <summary>%LOCALAPPDATA%\Programs\PC2TV — where "Start at login" installs itself.</summary>
    public static string Folder { get; } = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Programs", "PC2TV");
}

/// <summary>
/// Registers PC2TV as a context-menu command for video files: right-click >
/// "Play on TV". Per-user (HKCU), no admin rights needed.
/// </summary>
public static class ShellIntegration
{
    const string Verb = "PC2TV";

    /// <summary>
    /// One key per video extension under SystemFileAssociations, so the entry is added to each
    /// type's menu without replacing its handler.
    /// </summary>
    static IEnumerable<string> Keys => Playlist.VideoExtensions.Select(ext =>
        @"Software\Classes\SystemFileAssociations\" + ext + @"\shell\" + Verb);

    public static string? ExePath
    {
        get
        {
            // Null when the process file isn't named PC2TV.exe, which makes Register throw and
            // Install and Set fall back or throw.
            var exe = Environment.ProcessPath;
            return exe != null && Path.GetFileName(exe).Equals("PC2TV.exe", StringComparison.OrdinalIgnoreCase)
                ? exe : null;
        }
    }

    public static bool IsRegistered
    {
        get
        {
            // Only the first extension's key is checked, so a partly removed registration still
            // reads as registered.
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Keys.First());
            return k != null;
        }
    }

    public static void Register()
    {
        var exe = ExePath ?? throw new InvalidOperationException("PC2TV.exe not found");
        foreach (var key in Keys)
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key))
            {
                // The default value is the menu text from Loc.T; Icon takes the exe's first icon.
                k.SetValue("", Loc.T("Shell.PlayOnTv"));
                k.SetValue("Icon", "\"" + exe + "\",0");
                using var cmd = k.CreateSubKey(@"command");
                // %1 is quoted so a path with spaces reaches the exe as one argument.
                cmd.SetValue("", "\"" + exe + "\" \"%1\"");
            }
        }
    }

    public static void Unregister()
    {
        // false means a missing key is skipped instead of throwing.
        foreach (var key in Keys) Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false);
    }

    /// <summary>Whether the context-menu command opens <paramref name="exe"/>.</summary>
    public static bool Opens(string exe)
    {
        // Like IsRegistered, it reads only the first extension's command, and the match is a
        // case-insensitive substring.
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Keys.First() + @"\command");
        return k?.GetValue("") is string v && v.Contains(exe, StringComparison.OrdinalIgnoreCase);
    }
}

/*
 * Looks for a newer release by reading a small JSON manifest from a list of hosts. It compares the
 * manifest's three-part version against this assembly's version, and it accepts only https
 * download links. A found release is downloaded to the temp folder, checked against its SHA-256,
 * and launched as a silent installer. The installer's scope depends on whether a machine-wide
 * install is registered. The calls are meant to run as CheckAsync, then DownloadAsync, then
 * Install, and each network failure returns null rather than throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace PC2TV.Core;

/// <summary>
/// Checks for a newer build, downloads it, and runs the installer silently.
/// There is no update server: the manifest is a static file. Best effort - a machine
/// that can't reach the network is no update, never an error.
/// </summary>
public static class Updater
{
    // Tried in order: the main host first, a mirror as fallback for when that host is
    // unreachable on some network. Same file, same sha256.
    public static readonly string[] ManifestUrls =
    [
        "https://updates.example/pc2tv/latest.json",
        "https://updates-mirror.example/pc2tv/latest.json",
    ];

    /// <summary>Set when a check got a manifest, so the UI can tell "couldn't reach
    /// the server" from "no update is available".</summary>
    public static bool Reachable { get; private set; }

    public static async Task<Release?> CheckAsync()
    {
        // Reset on every check, so a failed check never reports an earlier success.
        Reachable = false;
        if (!Enabled) return null;

        try
        {
            // When every host fails, ReadManifestAsync throws; the catch turns that into null with
            // Reachable still false.
            using var manifest = JsonDocument.Parse(await ReadManifestAsync());
            var root = manifest.RootElement;
            // A missing version, url or sha256 throws and yields null; size is optional and
            // defaults to 0.
            var release = new Release(
                Short(Version.Parse(root.GetProperty("version").GetString()!)),
                root.GetProperty("url").GetString()!,
                root.GetProperty("sha256").GetString()!,
                root.TryGetProperty("size", out var size) ? size.GetInt64() : 0);
            // Set only after the manifest parsed, so an unreadable manifest also counts as
            // unreachable.
            Reachable = true;
            return release.Version > Current && release.Url.StartsWith("https://", StringComparison.Ordinal) ? release : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Always on in a release build.</summary>
    public static bool Enabled => true;

    private static async Task<string> ReadManifestAsync()
    {
        Exception? last = null;
        // PC2TV_UPDATE_URL, when set, is the one manifest read (a stand-in on this machine).
        foreach (var url in Environment.GetEnvironmentVariable("PC2TV_UPDATE_URL") is { Length: > 0 } one ? [one] : ManifestUrls)
        {
            try
            {
                // Each host gets its own 15-second limit, since the shared client never times out,
                // so a full failure takes up to about 30 seconds.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                return await Http.GetStringAsync(url, timeout.Token);
            }
            catch (Exception e) { last = e; }
        }
        // Rethrows the last host's error; the fallback exception only arises when the list is
        // empty.
        throw last ?? new InvalidOperationException("no manifest");
    }

    /// <summary>
    /// Downloads the installer to %TEMP% and verifies it. Resumes nothing - the file
    /// is small. Returns the path of a verified setup, or null; a corrupt or partial
    /// download is deleted, never run.
    /// </summary>
    public static async Task<string?> DownloadAsync(Release release, CancellationToken cancel = default)
    {
        // The version in the file name lets a finished download from an earlier attempt be reused,
        // provided its hash still matches.
        var target = Path.Combine(Path.GetTempPath(), $"PC2TV-Setup-{release.Version}.exe");
        try
        {
            if (!File.Exists(target) || !Matches(target, release.Sha256))
            {
                // Writes to a .part file first and moves it into place only once it is complete,
                // so the final name never holds a half-written installer.
                var part = target + ".part";
                // ResponseHeadersRead streams the body straight to disk instead of buffering it
                // all in memory.
                using (var response = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancel))
                {
                    response.EnsureSuccessStatusCode();
                    await using (var file = File.Create(part))
                        await response.Content.CopyToAsync(file, cancel);
                }
                File.Move(part, target, overwrite: true);
            }

            // Hashes again after the move; a mismatch deletes the file so it cannot be run.
            if (Matches(target, release.Sha256)) return target;
            File.Delete(target);
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Runs the installer silently. The mode is written explicitly so a tray update
    /// brings the tray app back quietly. The caller exits afterwards to release the files.
    /// </summary>
    public static void Install(string setup, bool window)
    {
        // An admin install is found here and respected, a per-user install gets the
        // matching switch. Nothing is asked of the user.
        var scope = MachineWide ? "/ALLUSERS" : "/CURRENTUSER";
        // With window false and no machine-wide entry, the arguments end in "/CURRENTUSER
        // /restart=tray".
        Process.Start(new ProcessStartInfo(setup,
            "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART " + scope + " /restart=" + (window ? "window" : "tray"))
            { UseShellExecute = true });
    }

    private static bool MachineWide
    {
        get
        {
            // Only the presence of this uninstall entry under HKLM is tested; its values are not
            // read.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlroZo.PC2TV_is1");
            return key is not null;
        }
    }

    private static bool Matches(string path, string sha256)
    {
        using var file = File.OpenRead(path);
        // ToHexString gives uppercase hex, so the case-insensitive compare also accepts lowercase
        // hashes from the manifest.
        return Convert.ToHexString(SHA256.HashData(file)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Build is -1 when a version has only two parts, so "1.2" becomes 1.2.0, and the revision is
    /// dropped.
    /// </summary>
    private static Version Short(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>
    /// An assembly without a version counts as 0.0.0, so any manifest version is newer.
    /// </summary>
    public static Version Current { get; } = Short(typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>
    /// No overall timeout; manifest reads use per-call tokens, and downloads stop only through the
    /// caller's token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public sealed record Release(Version Version, string Url, string Sha256, long Size);
}

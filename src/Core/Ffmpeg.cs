/*
 * Locates an ffmpeg.exe, checks which video encoders really work with it, runs it as a child
 * process, and can install a verified copy into a per-user folder. Exe searches again on every
 * read. EncodersAsync caches one detection task, which DetectEncoders clears when nothing works
 * and DownloadAsync clears after an install. Run is the shared process runner used by the encoder
 * probes. DownloadAsync tries the versioned mirror first, falls back to the direct build, and
 * checks the SHA-256 before extracting only ffmpeg.exe and LICENSE.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace PC2TV.Core;

// ffmpeg integration: locating an existing binary (env override, own download,
// next to the app, PATH) or fetching a checksum-verified build automatically.
public static class Ffmpeg {
    // release essentials build, served directly by gyan.dev
    private const string Builds = "https://www.gyan.dev/ffmpeg/builds";
    private const string DownloadUrl = Builds + "/ffmpeg-release-essentials.zip";
    // the current release version names the same essentials zip on the GitHub
    // release mirror; the mirror is tried first, gyan.dev directly is the fallback
    private const string VersionUrl = Builds + "/release-version";
    private const string Releases = "https://github.com/GyanD/codexffmpeg/releases/download";
    private const string MirrorUrl = Releases + "/{0}/ffmpeg-{0}-essentials_build.zip";

    // PC2TV_FFMPEG_URL, when set, replaces both hosts' bases, so every file is fetched under it.
    private static string From(string url) => Environment.GetEnvironmentVariable("PC2TV_FFMPEG_URL") is { Length: > 0 } home
        ? home.TrimEnd('/') + url[(url.StartsWith(Builds, StringComparison.Ordinal) ? Builds : Releases).Length..] : url;

    public static string? Exe => Find();

    /// <summary>
    /// Candidates in priority order are the environment override, the download folder, the app
    /// folder, then each PATH entry with surrounding quotes removed. The first one that exists
    /// wins, and the result is not cached.
    /// </summary>
    private static string? Find() {
        var candidates = new List<string?> {
            Environment.GetEnvironmentVariable("PC2TV_FFMPEG"),
            Path.Combine(Folder, "ffmpeg.exe"),
            Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"),
        };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            candidates.Add(Path.Combine(dir.Trim('"'), "ffmpeg.exe"));
        return candidates.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));
    }

    /// <summary>
    /// Holds the running or finished detection, so later callers reuse one probe run instead of
    /// starting another.
    /// </summary>
    private static Task<IReadOnlyList<string>>? encoders;

    // hardware encoders that actually initialise on this machine (an nvenc entry
    // can be listed in the build yet fail without the matching gpu/driver)
    public static Task<IReadOnlyList<string>> EncodersAsync() => encoders ??= DetectEncoders();

    private static async Task<IReadOnlyList<string>> DetectEncoders() {
        // Yields first, so EncodersAsync stores this task before a detection that fails at once
        // can clear the field below.
        await Task.Yield();
        var exe = Exe;
        if (exe is null) return [];
        string[] all = ["hevc_nvenc", "h264_nvenc", "hevc_qsv", "h264_qsv", "hevc_amf", "h264_amf", "libx264"];
        // All probes run in parallel. found keeps the order of all, so hardware encoders come
        // before libx264 in the result.
        var results = await Task.WhenAll(all.Select(e => TryEncoder(exe, e)));
        var found = all.Where((_, i) => results[i]).ToList();
        // Clearing the field makes the next EncodersAsync call start a fresh detection; this task
        // still returns the empty list to its current awaiters.
        if (found.Count == 0) encoders = null; // failure (GPU busy during a probe): don't cache "none"
        return found;
    }

    // run ffmpeg to completion, draining its log and killing it on timeout
    public static async Task<(int Code, string Log)> Run(string exe, string arguments, TimeSpan timeout) {
        var start = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("FFmpeg did not start");
        var errors = process.StandardError.ReadToEndAsync();
        // Both pipes are drained while waiting, because ffmpeg can block on a full buffer. stderr
        // is kept as the log and stdout is discarded.
        _ = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        using var cancel = new CancellationTokenSource(timeout);
        try { await process.WaitForExitAsync(cancel.Token); }
        catch (OperationCanceledException) {
            // Kill(true) ends the whole process tree, and the timeout then surfaces as
            // TimeoutException rather than as a cancellation.
            try { process.Kill(true); } catch { }
            throw new TimeoutException("FFmpeg did not answer in time");
        }
        return (process.ExitCode, await errors);
    }

    private static async Task<bool> TryEncoder(string exe, string encoder) {
        try {
            // Encodes three black 640x360 frames from a synthetic source into the null muxer. Exit
            // code 0 within 15 seconds means the encoder works; a timeout or a start failure
            // yields false.
            var r = await Run(exe, $"-hide_banner -loglevel error -f lavfi -i color=c=black:s=640x360:r=25 -frames:v 3 -c:v {encoder} -f null -", TimeSpan.FromSeconds(15));
            return r.Code == 0;
        } catch { return false; }
    }

    public static string Folder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PC2TV", "ffmpeg");

    /// <summary>Downloads the official essentials build and extracts ffmpeg.exe and its LICENSE.</summary>
    public static async Task DownloadAsync(IProgress<double> progress, CancellationToken cancel) {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PC2TV");
        var shaText = await http.GetStringAsync(From(DownloadUrl + ".sha256"), cancel);
        // The first whitespace-separated token of the checksum file is the expected hash,
        // lowercased to match the computed one.
        var expected = shaText.Trim().Split([' ', '\t', '\r', '\n'])[0].ToLowerInvariant();
        Directory.CreateDirectory(Folder);
        var zip = Path.Combine(Folder, "download.zip");
        HttpResponseMessage? response = null;
        try {
            var version = (await http.GetStringAsync(From(VersionUrl), cancel)).Trim();
            response = await http.GetAsync(From(string.Format(MirrorUrl, version)), HttpCompletionOption.ResponseHeadersRead, cancel);
            // A non-success mirror response is disposed and replaced by the direct download. Only
            // HttpRequestException falls back; cancellation still propagates.
            if (!response.IsSuccessStatusCode) { response.Dispose(); response = null; }
        } catch (HttpRequestException) { } // version lookup or mirror failed: fall back to gyan.dev
        response ??= await http.GetAsync(From(DownloadUrl), HttpCompletionOption.ResponseHeadersRead, cancel);
        using (response) {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync(cancel);
            await using (var target = File.Create(zip)) {
                var buffer = new byte[64 * 1024];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel)) > 0) {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    // Progress is a fraction from 0 to 1 and is reported only when the length is
                    // known, so 32 MiB of 80 MiB reports 0.4.
                    if (total > 0) progress.Report((double)done / total);
                }
            }
        }
        await using (var check = File.OpenRead(zip)) {
            // The same expected hash is checked whichever source served the zip, and a mismatch
            // deletes the file before throwing.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(check, cancel)).ToLowerInvariant();
            if (actual != expected) {
                File.Delete(zip);
                throw new InvalidDataException(Loc.T("Error.FfmpegCorrupt"));
            }
        }
        using (var archive = ZipFile.OpenRead(zip)) {
            // don't Exists-check first (TOCTOU with tools running off this folder);
            // if a running ffmpeg still holds an exe open, the overwrite fails cleanly,
            // the zip is already verified, and the next check retries
            foreach (var entry in archive.Entries) {
                // entry.Name is only the last path segment, so an ffmpeg.exe in a nested archive
                // folder lands directly in Folder, where Find looks.
                var name = entry.Name;
                if (name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("LICENSE", StringComparison.OrdinalIgnoreCase))
                    entry.ExtractToFile(Path.Combine(Folder, name), overwrite: true);
            }
        }
        File.Delete(zip);
        encoders = null; // the freshly installed build may bring hardware encoding
    }
}

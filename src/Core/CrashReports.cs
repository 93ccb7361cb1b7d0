/*
 * Captures exceptions as scrubbed JSON reports, queues each one as a file under the user's roaming
 * app data, and later uploads the queue with an HMAC signature. Capture builds a report through
 * Build and Describe, which use CrashScrub for messages and frames, and writes it under Gate.
 * SetEnabled(false) empties the same folder under the same lock. SendPendingAsync reads the queue
 * in file-name order, applies a daily cap and a per-signature dedup kept in AppSettings, and
 * passes each body to PostAsync, which tries each receiver in turn. Enabled and State are hooks
 * the host sets, and every public entry swallows its own failures.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PC2TV.Core;

// anonymous crash diagnostics — enabled-flag, local queue, HMAC-signed upload to
// the crash receiver. paths/titles/IPs/MACs are scrubbed before queueing.
// nothing here throws into the app: a failed capture or upload is dropped silently.
public static class CrashReports {
    private static readonly string[] Urls = ["https://crash.example/pc2tv-crash/v1/crash","https://crash-fallback.example/pc2tv-crash/v1/crash"];
    private static readonly TimeSpan Keep = TimeSpan.FromDays(7);
    private const int MaxPerDay = 5;
    private const int MaxFrames = 40;
    private const int MaxInner = 3;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly object Gate = new();
    /// <summary>
    /// Set to 1 while an upload pass runs; the Interlocked swaps on it keep a second
    /// SendPendingAsync call from walking the same files.
    /// </summary>
    private static int sending;

    // hooks: the persisted opt-in flag, and the box/tv counts sent only as numbers
    public static Func<bool> Enabled { get; set; } = () => true;
    public static Func<(int tvs, int watching)>? State { get; set; }

    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"PC2TV", "crash");
    private static string Key => typeof(CrashReports).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "P2CrashKey")?.Value ?? "";

    public static void Capture(Exception e, string kind) {
        try {
            if (!Enabled()) return;
            var report = Build(e, kind);
            // The lock pairs with SetEnabled, so a report cannot land in the folder while an
            // opt-out is deleting it.
            lock (Gate) {
                Directory.CreateDirectory(Dir);
                // The name is a 19-character UTC timestamp, a dash and the GUID, cut to 28
                // characters so 8 hex digits of the GUID remain. Because the timestamp leads, an
                // ordinal sort of the names is oldest-first, which SendPendingAsync relies on.
                File.WriteAllText(Path.Combine(Dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}"[..28] + ".json"), report.ToJsonString());
            }
        } catch {
            // deliberately empty: no I/O failure path may recurse back into Capture
        }
    }

    // exceptions that carry no useful app defect: network drops, closed sockets, cancelled work
    public static bool IsNoise(Exception e) {
        // An AggregateException is noise only if every inner exception is. One with no inner
        // exceptions also counts as noise, because All is true on an empty set.
        if (e is AggregateException a) return a.InnerExceptions.All(IsNoise);
        return e is IOException or System.Net.Sockets.SocketException or OperationCanceledException
            or HttpRequestException or ObjectDisposedException or System.Net.WebSockets.WebSocketException;
    }

    // a disabled flag clears anything queued locally
    public static void SetEnabled(bool on) {
        if (on) return;
        try {
            lock (Gate) if (Directory.Exists(Dir)) foreach (var f in Directory.GetFiles(Dir, "*.json")) File.Delete(f);
        } catch { }
    }

    private static JsonObject Build(Exception e, string kind) {
        var o = new JsonObject {
            ["source"] = "pc", ["app"] = Updater.Current.ToString(),
            ["windows"] = Environment.OSVersion.Version.ToString(),
            ["arch"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            ["dotnet"] = Environment.Version.ToString(), ["lang"] = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
            ["uptimeSec"] = (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds,
            ["kind"] = kind, ["sig"] = Signature(e),
        };
        // The State hook is optional and may throw; a null result or a failing hook just leaves
        // the counts out.
        try { if (State?.Invoke() is var (tvs, watching)) { o["tvs"] = tvs; o["watching"] = watching; } } catch { }
        Describe(e, o);
        var inner = new JsonArray();
        // Follows only the InnerException chain, up to MaxInner levels below the top exception,
        // and describes each level without the environment fields.
        for (var i = e.InnerException; i != null && inner.Count < MaxInner; i = i.InnerException)
            inner.Add(Describe(i, new JsonObject()));
        if (inner.Count > 0) o["inner"] = inner;
        return o;
    }

    private static JsonObject Describe(Exception e, JsonObject into) {
        into["exception"] = e.GetType().FullName;
        if (CrashScrub.Message(e.Message) is { } m) into["message"] = m;
        into["stack"] = new JsonArray(Frames(e).Take(MaxFrames).Select(f => (JsonNode)f).ToArray());
        return into;
    }

    private static IEnumerable<string> Frames(Exception e)
        => new StackTrace(e, true).GetFrames()?.Select(CrashScrub.Frame) ?? [];

    // class + thrower frames: repeats collapse, a different throw site stays distinct
    private static string Signature(Exception e) {
        // The key is the exception type plus its first five scrubbed frames, so line numbers are
        // part of it. Only the first 16 hex characters (8 bytes) of the SHA-256 are kept.
        var raw = $"{e.GetType().FullName}{string.Join(",", Frames(e).Take(5))}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16].ToLowerInvariant();
    }

    // upload queued reports oldest-first up to the daily cap; an offline failure stays queued.
    public static async Task SendPendingAsync(AppSettings settings) {
        if (Interlocked.Exchange(ref sending, 1) == 1) return;
        try {
            if (!Directory.Exists(Dir)) return;
            var pending = Directory.GetFiles(Dir, "*.json").OrderBy(f => f).ToList();
            if (pending.Count == 0) return;
            var key = Key;
            // When reports exist but uploading is off, the whole queue is deleted rather than
            // kept.
            if (!Enabled() || key.Length == 0) { SetEnabled(false); return; } // opted out / disabled build: drop queue
            var day = DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            // A new local day resets the sent count and the signature list, so MaxPerDay applies
            // per calendar day.
            if (settings.CrashDay != day) { settings.CrashDay = day; settings.CrashSent = 0; settings.CrashSigs = []; }
            foreach (var file in pending) {
                // Age is judged by last-write time, and a file older than Keep is dropped unsent.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > Keep) { File.Delete(file); continue; }
                var body = await File.ReadAllTextAsync(file);
                var sig = JsonNode.Parse(body)?["sig"]?.GetValue<string>() ?? "";
                if (sig.Length > 0 && settings.CrashSigs.Contains(sig)) { File.Delete(file); continue; } // already counted once today
                if (settings.CrashSent >= MaxPerDay) break; // cap reached, next report waits for tomorrow
                var status = await PostAsync(body, key);
                if (status is null) break; // offline: keep every queued report
                // Any answered status removes the file, but only a 2xx counts against the cap and
                // records the signature. A rejected report is therefore neither retried nor
                // counted.
                File.Delete(file);
                if (status is >= 200 and < 300) { settings.CrashSent++; settings.CrashSigs.Add(sig); }
            }
            // Save runs only when the loop ends or breaks; the early returns above leave settings
            // unsaved.
            settings.Save();
        } catch {
            // offline, rejected, throttled, disk hiccup: nothing retries in a tight loop
        } finally {
            Interlocked.Exchange(ref sending, 0);
        }
    }

    // each receiver in turn; the first one that answers decides
    private static async Task<int?> PostAsync(string body, string key) {
        // The first non-null status is returned, so an HTTP error from the first receiver is
        // final. Only a transport failure moves on to the next URL.
        // PC2TV_CRASH_URL, when set, is the one receiver (a stand-in on this machine).
        foreach (var url in Environment.GetEnvironmentVariable("PC2TV_CRASH_URL") is { Length: > 0 } one ? [one] : Urls)
            if (await PostAsync(url, body, key) is { } status) return status;
        return null;
    }

    // null on any transport failure; an HTTP status when the receiver answered
    private static async Task<int?> PostAsync(string url, string body, string key) {
        try {
            var bytes = Encoding.UTF8.GetBytes(body);
            var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The HMAC-SHA256 covers the ASCII Unix-seconds time, a dot, then the exact body
            // bytes, keyed by the UTF-8 key. The receiver gets the time and the lowercase hex
            // signature in the two headers below.
            var sign = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key),
                Encoding.ASCII.GetBytes(time + ".").Concat(bytes).ToArray())).ToLowerInvariant();
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(bytes) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            request.Headers.Add("X-P2-Time", time);
            request.Headers.Add("X-P2-Sign", sign);
            using var response = await Http.SendAsync(request);
            return (int)response.StatusCode;
        } catch {
            return null;
        }
    }
}

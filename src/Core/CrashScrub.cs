/*
 * Rewrites exception text and stack frames so they hold no paths, file names, addresses or long
 * numbers before CrashReports stores them. Message applies every rule in array order and then
 * truncates; Frame keeps only the type, method, bare file name and line.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace PC2TV.Core;

// scrubs a crash report before it is persisted or uploaded. the wire
// format never holds paths, file titles, server URLs, IPs or MACs: only a
// signature hash and the routine stack structure the receiver is allowed to see.
public static class CrashScrub {
    private const int Max = 300;
    private const string Media = "mkv|mp4|m4v|avi|mov|ts|m2ts|mts|webm|wmv|flv|mpg|mpeg|vob|iso|srt|ass|ssa|vtt|sub|idx|sup|mka|flac|mp3|aac|ac3|eac3|dts|wav|ogg|opus|nfo|jpg|png";
    // order matters: a quoted "C:\Movies\x.mkv" must collapse whole, not stop at the quote
    private static readonly (Regex rx, string to)[] Rules =
    [
        (new Regex(@"[A-Za-z][A-Za-z0-9+.\-]*://\S+"), "<url>"),
        (new Regex("\"[^\"]*\""), "\"…\""),
        (new Regex("«[^»]*»"), "«…»"),
        (new Regex(@"'[^']*'"), "'…'"),
        (new Regex(@"\\\\[^,;""'<>|()\[\]\r\n]+"), "<path>"),
        (new Regex(@"\b[A-Za-z]:[\\/][^,;""'<>|()\[\]\r\n]*"), "<path>"),
        (new Regex(@"[^\s<>]*\\[^\s<>]*"), "<path>"),
        (new Regex(@"(?<![\w.:/])/[^\s""'<>]+"), "<path>"), // posix path as a whole
        (new Regex($@"\S+\.(?:{Media})\b", RegexOptions.IgnoreCase), "<file>"), // bare filename with no path
        (new Regex(@"\b\d{1,3}(?:\.\d{1,3}){3}(?::\d+)?\b"), "<ip>"),
        (new Regex(@"\b[0-9a-fA-F]{2}(?::[0-9a-fA-F]{2}){5}\b"), "<mac>"),
        (new Regex(@"\b\d{6,}\b"), "<n>"), // port/tid/byte counts: no stable identity + cheap IMSI backstop
    ];

    // exception message safe to send, or none
    public static string? Message(string? text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text;
        // Each rule sees the output of the one before it, so a quoted "C:\Movies\x.mkv" collapses
        // to "…" before any path rule runs. The drive-letter and UNC rules stop only at the listed
        // separators, so spaces inside a path stay inside one <path>.
        foreach (var (rx, to) in Rules) s = rx.Replace(s, to);
        // Text over Max characters keeps the first 300 and gains an ellipsis, so a 450-character
        // message becomes 301 characters.
        return s.Length <= Max ? s : s[..Max] + "…";
    }

    // namespace.Type.Method(File.cs:123): routine names and line numbers, no paths
    public static string Frame(StackFrame f) {
        var m = f.GetMethod();
        var file = f.GetFileName();
        // Path.GetFileName drops the directories. Without debug info the file shows as "?" and the
        // line as 0.
        return $"{m?.DeclaringType?.FullName ?? "?"}.{m?.Name ?? "?"}({(file is not null ? Path.GetFileName(file) : "?")}:{f.GetFileLineNumber()})";
    }
}

/*
 * Holds the constants and JSON helpers shared between PC and TV: the protocol version, the three
 * fixed ports, a monotonic clock, command construction and copying, and lenient typed readers for
 * incoming messages. The reader extensions never throw on missing or mistyped members, so message
 * handlers can read fields without try blocks.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PC2TV.Core;

public static class Protocol
{
    public const int Version = 2;
    public const int DiscoveryPort = 47800;
    public const int ControlPort = 47801;
    /// <summary>
    /// MediaServer probes upward from this port, so the port actually bound may be higher.
    /// </summary>
    public const int MediaPort = 47802;  // HTTP: media, subtitles and thumbnails for the TV

    /// <summary>
    /// Built on the high-resolution counter, so it only measures intervals. It is not wall-clock
    /// time, and the value is not comparable across machines.
    /// </summary>
    public static long NowMs => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);

    /// <summary>
    /// Every command is a JSON object whose "type" member names it.
    /// </summary>
    public static JsonObject Command(string type) => new() { ["type"] = type };

    /// <summary>
    /// An independent copy of a command. Container nodes may have only one parent, so a
    /// command used in more than one place must be copied.
    /// </summary>
    public static JsonObject Clone(JsonObject o) =>
        (JsonObject)JsonNode.Parse(o.ToJsonString())!;

    // The accessors tolerate type mismatches rather than throwing - a missing or garbled
    // member reads as its neutral value.
    public static string? Str(this JsonNode? node, string name)
    {
        // A number where a string is expected reads as null.
        try { return node?[name]?.GetValue<string>(); } catch { return null; }
    }

    public static long Long(this JsonNode? node, string name)
    {
        var v = node?[name]; if (v == null) return 0;
        // An integer reads directly. A fractional number falls back to the double path and is
        // truncated, so 2.9 reads as 2.
        try { return v.GetValue<long>(); }
        catch { try { return (long)v.GetValue<double>(); } catch { return 0; } }
    }

    public static bool Bool(this JsonNode? node, string name)
    {
        // A missing or non-boolean member reads as false.
        try { return node?[name]?.GetValue<bool>() ?? false; } catch { return false; }
    }

    public static double Double(this JsonNode? node, string name, double fallback = 0)
    {
        var v = node?[name];
        if (v == null) return fallback;
        // Unlike the other readers, this one returns the caller's fallback for a missing or
        // mistyped member.
        try { return v.GetValue<double>(); } catch { return fallback; }
    }

    /// <summary>m:ss, or h:mm:ss from an hour up.</summary>
    public static string FormatTime(long ms)
    {
        // A negative time clamps to zero. 65000 ms gives "1:05", and 3725000 ms gives "1:02:05",
        // with whole hours uncapped.
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }
}

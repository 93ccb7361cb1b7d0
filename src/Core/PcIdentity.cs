/*
 * Holds process-wide settings that describe this PC to TVs: its id, the media key and port, and a
 * lookup for per-TV pairing tokens. The app must assign these before they are read, since the
 * defaults are empty, zero and a lookup that always returns null.
 */
using System;
using System.Runtime.InteropServices;

namespace PC2TV.Core;

/// <summary>The identity this machine presents to TVs.</summary>
public static class PcIdentity
{
    public static string Id { get; set; } = "";
    public static string MediaKey { get; set; } = "";
    public static int MediaPort { get; set; }
    /// <summary>The pairing token for a TV, or null when this TV has none.</summary>
    public static Func<string, string?> TokenFor { get; set; } = _ => null;
}

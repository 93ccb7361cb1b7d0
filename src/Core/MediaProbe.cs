/*
 * Gathers a video's running time, frame size and HDR flavour for display. Read asks a Windows
 * shell automation object, made by CreateShell, for the file's extended properties, and leaves any
 * value it cannot get at zero. Hdr is independent of the shell: it opens the file itself, reads a
 * window from the start and another from the end, and scans the raw bytes for Dolby Vision, HDR10
 * or HLG markers. Every failure is swallowed, so probing a file never throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PC2TV.Core;

/// <summary>
/// Reads what the Windows shell already knows about a file: the running time and the frame size.
/// It also looks for HDR metadata in the file's own bytes.
/// </summary>
public static class MediaProbe
{
    /// <summary>
    /// Bytes read from each end of the file, 2 MiB, which bounds the memory and time one probe
    /// takes.
    /// </summary>
    private const int Window = 2097152;

    /// <summary>
    /// Running time, frame size and HDR flavour of a file, read through the shell's extended
    /// properties. Values the shell does not know stay zero.
    /// </summary>
    public static MediaInfo Read(string path, dynamic shell)
    {
        long durationMs = 0;
        int width = 0, height = 0;
        try
        {
            var folder = shell.NameSpace(Path.GetDirectoryName(path));
            var item = folder?.ParseName(Path.GetFileName(path));
            if (item != null)
            {
                // The shell returns null for a property it does not know, so the pattern match
                // skips it and the zero default stays.
                if (item.ExtendedProperty("System.Media.Duration") is { } duration)
                    durationMs = (long)(Convert.ToUInt64(duration) / 10_000); // 100-ns units -> ms
                if (item.ExtendedProperty("System.Video.FrameWidth") is { } w)
                    width = Convert.ToInt32(w);
                if (item.ExtendedProperty("System.Video.FrameHeight") is { } h)
                    height = Convert.ToInt32(h);
            }
        }
        catch { /* leave zeroes */ }

        // The HDR scan runs even when the shell lookup failed, because it reads the file directly.
        return new MediaInfo(durationMs, width, height, Hdr(path), false);
    }

    /// <summary>Creates the shell automation object that Read queries.</summary>
    public static object CreateShell() => Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;

    /// <summary>The HDR flavour a file is mastered in.</summary>
    /// <returns>The flavour, or null for a standard-dynamic-range picture.</returns>
    public static string? Hdr(string path)
    {
        // Any failure to open or read the file reports SDR rather than throwing.
        try
        {
            // Share everything, so a file another program holds open can still be read.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
            var head = Read(file, 0);
            // The tail is read only when the file is longer than two windows, so the two never
            // overlap. A 5 MiB file reads bytes 0 to 2 MiB and 3 to 5 MiB, while a 3 MiB file
            // reads only the head. A result found in the head wins over the tail.
            var tail = file.Length > 2L * Window ? Read(file, file.Length - Window) : Array.Empty<byte>();
            return Scan(head) ?? Scan(tail);
        }
        catch { return null; }
    }

    private static byte[] Read(FileStream file, long at)
    {
        // The length is clamped to what is left after the offset, so it never exceeds Window and
        // the int cast cannot overflow.
        var data = new byte[(int)Math.Min(Window, file.Length - at)];
        file.Position = at;
        int got = 0;
        // A single Read may return fewer bytes than asked, so the loop keeps reading. On an early
        // end of file it stops and leaves the rest of the buffer zero.
        while (got < data.Length)
        {
            int read = file.Read(data, got, data.Length - got);
            if (read <= 0) break;
            got += read;
        }
        return data;
    }

    private static string? Scan(byte[] data)
    {
        string? transfer = null;
        // Stopping at i + 12 keeps every lookahead up to data[i + 11] inside the buffer. Dolby
        // Vision returns at once, even after a transfer curve was found earlier. Otherwise only
        // the first colour record found sets transfer.
        for (int i = 0; i + 12 < data.Length; i++)
        {
            // Dolby Vision: dvcC / dvvC / dvwC box.
            if (data[i] == (byte)'d' && data[i + 1] == (byte)'v' &&
                (data[i + 2] == (byte)'c' || data[i + 2] == (byte)'v' || data[i + 2] == (byte)'w') &&
                data[i + 3] == (byte)'C')
                return "Dolby Vision";

            // HDR10/HLG from the colour metadata: colr > nclx > transfer characteristic.
            if (data[i] == (byte)'c' && data[i + 1] == (byte)'o' && data[i + 2] == (byte)'l' &&
                data[i + 3] == (byte)'r' && data[i + 4] == (byte)'n' && data[i + 5] == (byte)'c' &&
                data[i + 6] == (byte)'l' && data[i + 7] == (byte)'x' && transfer is null)
                transfer = Transfer((data[i + 10] << 8) | data[i + 11]);

            // MKV: Colour > TransferCharacteristics, EBML id 0x55BA, one size byte, one value.
            if (data[i] == 0x55 && data[i + 1] == 0xBA && data[i + 2] == 0x81 && transfer is null)
                transfer = Transfer(data[i + 3]);
        }
        // Null here means neither container form carried a transfer value of 16 or 18.
        return transfer;
    }

    /// <summary>Only transfer curves that mean an extended picture; gamma-encoded SDR is not one.</summary>
    private static string? Transfer(int value) => value switch
    {
        16 => "HDR10",
        18 => "HLG",
        _ => null,
    };
}

/*
 * Checks MediaProbe.Hdr, which scans a file's bytes for markers and names the HDR kind, or gives
 * null.
 */
using PC2TV.Core;
using Xunit;

namespace PC2TV.Tests;

public class MediaProbeTests
{
    // An MP4 colour box: nclx, primaries 9, the given transfer, matrix 9.
    static byte[] Colr(byte transfer) => [.. "colrnclx"u8, 0, 9, 0, transfer, 0, 9, 0, 0];

    [Fact]
    public void HdrFindsEachMarker()
    {
        using var dir = new TempDir();
        // The colour box is found after leading bytes, and transfer 16 reads as HDR10.
        Assert.Equal("HDR10", MediaProbe.Hdr(dir.Write("a.mp4", [1, 2, .. Colr(16)])));
        Assert.Equal("HLG", MediaProbe.Hdr(dir.Write("b.mkv", [0x55, 0xBA, 0x81, 0x12, .. new byte[12]])));
        // A dvcC box names Dolby Vision even beside an HDR10 colour box.
        Assert.Equal("Dolby Vision", MediaProbe.Hdr(dir.Write("c.mp4", [.. Colr(16), .. "dvcC"u8, .. new byte[12]])));
        // With transfer 1 the file is not HDR.
        Assert.Null(MediaProbe.Hdr(dir.Write("d.mp4", Colr(1))));
        // A missing file gives null instead of throwing.
        Assert.Null(MediaProbe.Hdr(Path.Combine(dir.Path, "missing.mkv")));
    }

    [Fact]
    public void HdrReadsTheTailOfALargeFile()
    {
        using var dir = new TempDir();
        // A 5 MiB file with its only marker 100 bytes before the end, so the tail must be read
        // too.
        var bytes = new byte[5 << 20];
        Colr(16).CopyTo(bytes, bytes.Length - 100);
        Assert.Equal("HDR10", MediaProbe.Hdr(dir.Write("big.mp4", bytes)));
    }
}

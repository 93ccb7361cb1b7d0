/*
 * Runs Ffmpeg.DownloadAsync against a local FileServer named by PC2TV_FFMPEG_URL. The server
 * offers a release-version file, a direct build and its .sha256 file, and, in one test, a mirror
 * build under that version's folder. The tests check that only ffmpeg.exe and LICENSE are
 * unpacked, and that a checksum mismatch throws and leaves the install folder empty.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using PC2TV.Core;
using PC2TV.Stubs;
using Xunit;

namespace PC2TV.Tests;

public sealed class FfmpegDownloadTests : IAsyncLifetime
{
    /// <summary>
    /// Both paths are relative to the server's base. Mirror is what the version 7.1 from
    /// release-version leads to.
    /// </summary>
    const string Direct = "ffmpeg-release-essentials.zip", Mirror = "7.1/ffmpeg-7.1-essentials_build.zip";
    /// <summary>
    /// The folder the FileServer serves, made fresh for each test instance.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    FileServer server = null!;

    public async Task InitializeAsync()
    {
        server = await FileServer.StartAsync(folder);
        Environment.SetEnvironmentVariable("PC2TV_FFMPEG_URL", server.Url);
        File.WriteAllText(Path.Combine(folder, "release-version"), "7.1\n");
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("PC2TV_FFMPEG_URL", null);
        await server.DisposeAsync();
        Directory.Delete(folder, true);
        // Removes what a download installed, so the next test starts without it.
        if (Directory.Exists(Ffmpeg.Folder)) Directory.Delete(Ffmpeg.Folder, true);
    }

    /// <summary>Writes the build at the given path under the server's folder; returns its SHA-256.</summary>
    string Build(string name)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each entry's content is its own name, so an unpacked file shows which entry it came
        // from.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var entry in new[] { "bin/ffmpeg.exe", "LICENSE", "bin/ffprobe.exe" })
                using (var writer = new StreamWriter(zip.CreateEntry("ffmpeg-x/" + entry).Open()))
                    writer.Write(entry);
        return Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
    }

    [Fact]
    public async Task TheMirrorBuildUnderTheBaseGivesOnlyFfmpegAndLicense()
    {
        // The checksum file names the direct build in "hash *name" form but carries the mirror
        // build's hash, so the download passes only by taking the mirror.
        File.WriteAllText(Path.Combine(folder, Direct + ".sha256"), Build(Mirror) + " *" + Direct);

        await Ffmpeg.DownloadAsync(new Progress<double>(), CancellationToken.None);
        // ffprobe.exe is left out and the bin folder is flattened away.
        Assert.Equal(["LICENSE", "ffmpeg.exe"], Directory.GetFiles(Ffmpeg.Folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal("bin/ffmpeg.exe", File.ReadAllText(Path.Combine(Ffmpeg.Folder, "ffmpeg.exe")));
    }

    [Fact]
    public async Task AWrongChecksumThrowsAndLeavesNothing()
    {
        Build(Direct); // no mirror copy: the direct build is the fallback
        // This checksum never matches the direct build.
        File.WriteAllText(Path.Combine(folder, Direct + ".sha256"), new string('0', 64));

        await Assert.ThrowsAsync<InvalidDataException>(() => Ffmpeg.DownloadAsync(new Progress<double>(), CancellationToken.None));
        // The install folder exists but holds nothing after the failed download.
        Assert.Empty(Directory.GetFiles(Ffmpeg.Folder));
    }
}

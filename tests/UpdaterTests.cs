/*
 * Runs Updater against a local FileServer. Each test gets a fresh temp folder, and
 * PC2TV_UPDATE_URL points CheckAsync at the latest.json written there. The tests cover which
 * manifests count as an update and the Reachable flag after a refused connection. They also check
 * that DownloadAsync keeps a file only when its SHA-256 matches.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using PC2TV.Core;
using PC2TV.Stubs;
using Xunit;

namespace PC2TV.Tests;

public sealed class UpdaterTests : IAsyncLifetime
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// One major version ahead of the running build, so it compares as newer.
    /// </summary>
    readonly Version newer = new(Updater.Current.Major + 1, 0, 0);
    FileServer server = null!;

    public async Task InitializeAsync()
    {
        server = await FileServer.StartAsync(folder);
        // InitializeAsync runs before each test, so every test starts with its own folder and
        // server.
        Environment.SetEnvironmentVariable("PC2TV_UPDATE_URL", server.Url + "/latest.json");
    }

    public async Task DisposeAsync()
    {
        // Clears the variable so later Updater calls are not pointed at the disposed server.
        Environment.SetEnvironmentVariable("PC2TV_UPDATE_URL", null);
        await server.DisposeAsync();
        Directory.Delete(folder, true);
    }

    Task<Updater.Release?> Check(Version version, string url)
    {
        // Writes the manifest CheckAsync fetches; the doubled $ makes {{ }} the interpolation
        // marks, so the JSON braces stay literal.
        File.WriteAllText(Path.Combine(folder, "latest.json"), $$"""{"version":"{{version}}","url":"{{url}}","sha256":"00"}""");
        return Updater.CheckAsync();
    }

    [Fact]
    public async Task ANewerHttpsReleaseIsFound()
    {
        var release = await Check(newer, "https://127.0.0.1/setup.exe");
        Assert.Equal(newer, release?.Version);
        Assert.True(Updater.Reachable);
    }

    [Fact]
    public async Task TheSameVersionOrAnHttpLinkIsNoUpdate()
    {
        Assert.Null(await Check(Updater.Current, "https://127.0.0.1/setup.exe"));
        // A release linked over plain http is rejected even when it is newer.
        Assert.Null(await Check(newer, "http://127.0.0.1/setup.exe"));
        Assert.True(Updater.Reachable);
    }

    [Fact]
    public async Task AnUnreachableHostLeavesReachableFalse()
    {
        // A successful check first sets Reachable true, so the false asserted below comes from
        // this failure.
        await Check(newer, "https://127.0.0.1/setup.exe");
        // Binding port 0 gets a free port; stopping the listener then makes connections to it
        // fail.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        Environment.SetEnvironmentVariable("PC2TV_UPDATE_URL", $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/latest.json");
        closed.Stop();

        Assert.Null(await Updater.CheckAsync());
        Assert.False(Updater.Reachable);
    }

    [Fact]
    public async Task ADownloadIsKeptOnlyWhenItsHashMatches()
    {
        byte[] setup = [1, 2, 3, 4];
        File.WriteAllBytes(Path.Combine(folder, "setup.exe"), setup);
        // Hex of the real SHA-256 of the four bytes. The bad copy changes only the version and
        // hash, so the mismatch alone makes DownloadAsync refuse it.
        var good = new Updater.Release(new Version(98, 7, 6), server.Url + "/setup.exe", Convert.ToHexString(SHA256.HashData(setup)), setup.Length);
        var bad = good with { Version = new Version(98, 7, 7), Sha256 = new string('0', 64) };

        var kept = await Updater.DownloadAsync(good);
        Assert.Equal(setup, File.ReadAllBytes(kept!));
        File.Delete(kept!);
        Assert.Null(await Updater.DownloadAsync(bad));
        // No setup file for the rejected version is left in the temp folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "PC2TV-Setup-98.7.7.exe")));
    }
}

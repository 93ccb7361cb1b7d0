/*
 * Checks that AppSettings.Load converts an older settings layout into its newer fields and that
 * Save trims a long watch history. The constructor points XDG_CONFIG_HOME at a fresh TempDir, so
 * Load and Save touch only that folder. Dispose restores the previous value. The variable is
 * shared by the whole process, so this only holds because the assembly turns off parallel test
 * runs.
 */
using System.Text;
using PC2TV.Core;
using Xunit;

namespace PC2TV.Tests;

// Roaming app data is $XDG_CONFIG_HOME on Linux; each test points it at its own folder.
public sealed class AppSettingsTests : IDisposable
{
    readonly TempDir dir = new();
    readonly string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir.Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        dir.Dispose();
    }

    [Fact]
    public void LoadMovesOldFieldsFromTheOldFile()
    {
        // Written under P2TV in the redirected config folder, in the older layout: a single last
        // device, a separate Resume map and one LibraryRoot.
        dir.Write("P2TV/settings.json", Encoding.UTF8.GetBytes("""
            {"LastDeviceId":"tv1","LastDeviceAddress":"10.0.0.5","LastDevicePort":47900,
             "Resume":{"/f/a.mkv":5000,"/f/b.mkv":7000},"History":{"/f/b.mkv":{"PositionMs":1}},"LibraryRoot":"/films/Kids/"}
            """));
        var s = AppSettings.Load();
        var tv = Assert.Single(s.Devices);
        // The old file has no device name, so the address doubles as the name.
        Assert.Equal(("tv1", "10.0.0.5", "10.0.0.5", 47900), (tv.Id, tv.Name, tv.Address, tv.Port));
        // a.mkv takes its position 5000 from Resume, while b.mkv keeps its existing history
        // position 1 rather than the Resume value 7000.
        Assert.Equal((5000L, 1L), (s.History["/f/a.mkv"].PositionMs, s.History["/f/b.mkv"].PositionMs));
        var library = Assert.Single(s.Libraries);
        Assert.Equal(("/films/Kids/", "Kids"), (library.Path, library.Name));
        Assert.True(Guid.TryParse(s.PcId, out _));
        // Once moved, the old fields are emptied.
        Assert.Equal((null, null, null, null), (s.LastDeviceId, s.LastDeviceAddress, s.Resume, s.LibraryRoot));
    }

    [Fact]
    public void SaveKeepsTheNewest2500OfTooLongAHistory()
    {
        var s = AppSettings.Load();
        var start = new DateTime(2024, 1, 1);
        // Entries are one minute apart, so the newest 2500 of 3001 are indices 501 to 3000, and
        // 501 is the oldest kept.
        for (var i = 0; i < 3001; i++) s.History[$"/f/{i}.mkv"] = new WatchEntry { At = start.AddMinutes(i) };
        s.Save();
        var back = AppSettings.Load();
        Assert.Equal(2500, back.History.Count);
        Assert.Contains("/f/501.mkv", back.History.Keys);
        Assert.DoesNotContain("/f/500.mkv", back.History.Keys);
        // The PcId made on the first Load survives the save.
        Assert.Equal(s.PcId, back.PcId);
    }
}

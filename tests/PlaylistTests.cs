/*
 * Checks the order of Playlist.Siblings and MediaLibrary.List, using natural numeric order
 * regardless of case.
 */
using PC2TV.Core;
using Xunit;

namespace PC2TV.Tests;

public class PlaylistTests
{
    [Fact]
    public void SiblingsAndLibraryListingKeepExplorersOrder()
    {
        using var dir = new TempDir();
        foreach (var name in new[] { "Episode 10.mkv", "episode 2.MP4", "Episode 1.avi", "notes.txt", "Season 10/a.mkv", "season 2/a.mkv" })
            dir.Write(name, [1, 2, 3]);

        string[] videos = ["Episode 1.avi", "episode 2.MP4", "Episode 10.mkv"];
        // Only videos are siblings, notes.txt is left out, and 2 sorts before 10.
        Assert.Equal(videos.Select(v => Path.Combine(dir.Path, v)), Playlist.Siblings(Path.Combine(dir.Path, "Episode 10.mkv")));
        // On Linux a name starting with a dot is Hidden.
        dir.Write(".hidden.mkv", [1]);
        dir.Write(".cache/a.mkv", [1]);
        // Folders come first, and each video's Size is its 3 bytes. The hidden file and hidden
        // folder are left out.
        Assert.Equal([("season 2", true, 0L), ("Season 10", true, 0L), .. videos.Select(v => (v, false, 3L))],
            MediaLibrary.List(dir.Path).Select(e => (e.Name, e.IsDirectory, e.Size)));
    }
}

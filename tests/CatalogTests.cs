/*
 * The TV catalog through Caster and a stand-in TV: the libraries, a library's videos, opening one,
 * and what is refused.
 */
using System.Text.Json.Nodes;
using PC2TV.Core;
using PC2TV.Stubs;
using Xunit;

namespace PC2TV.Tests;

/// <summary>
/// Each test starts its own Rig with one TV named Bedroom, points the Caster at a fresh folder, and
/// then speaks to the catalog only as that TV does, through browse and open messages.
/// </summary>
public class CatalogTests
{
    [Fact]
    public async Task ATvBrowsesTheLibraryAndOpensAVideo()
    {
        // Rig.StartAsync clears saved settings and waits until the Caster has this TV in use and
        // holds its caps, so browsing can start at once.
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"));
        var tv = rig.Tvs["Bedroom"];
        var dir = new TempDir().Path;
        Directory.CreateDirectory(Path.Combine(dir, "Kids"));
        File.WriteAllBytes(Path.Combine(dir, "Film.mkv"), new byte[1234]);
        // ChooseFolder runs on the Rig's loop, so the library exists before the first browse goes
        // out.
        await rig.Do(c => c.ChooseFolder(dir));

        // A browse with no folder lists the libraries, and Single proves exactly one was added,
        // named after the folder.
        tv.Browse();
        await tv.WaitUntil(t => t.BrowseAnswers.Count == 1);
        var library = tv.BrowseAnswers[0]["items"]!.AsArray().Single()!;
        Assert.Equal(Path.GetFileName(dir), (string?)library["name"]);

        // An empty relative path asks for the library's root.
        tv.Browse((string?)library["folderId"], "");
        await tv.WaitUntil(t => t.BrowseAnswers.Count == 2);
        var items = tv.BrowseAnswers[1]["items"]!.AsArray();
        // The folder Kids comes before Film.mkv, so folders are listed first and items[1] is the
        // film.
        Assert.Equal("Kids", (string?)items[0]!["name"]);
        Assert.True((bool)items[0]!["isDirectory"]!);
        var film = items[1]!;
        Assert.Equal(Catalog.MediaId(Path.Combine(dir, "Film.mkv")), (string?)film["mediaId"]);
        Assert.Equal(1234, (long)film["size"]!);
        // The path is relative to the library, while mediaId is derived from the full path.
        Assert.Equal("Film.mkv", (string?)film["path"]);
        Assert.Equal($"/thumb/{film["mediaId"]}.jpg", (string?)film["thumb"]);

        tv.Open((string)film["mediaId"]!);
        // The title shown is the file name without its extension.
        await tv.WaitUntil(t => t.Title == "Film" && t.State == "playing");
    }

    [Fact]
    public async Task AnUnknownIdOrAPathOutsideTheLibraryIsRefused()
    {
        await using var rig = await Rig.StartAsync(new TvOptions("Bedroom"));
        var tv = rig.Tvs["Bedroom"];
        var dir = new TempDir().Path;
        File.WriteAllBytes(Path.Combine(dir, "Clip.mp4"), new byte[10]);
        await rig.Do(c => c.ChooseFolder(dir));
        tv.Browse();
        await tv.WaitUntil(t => t.BrowseAnswers.Count == 1);
        var folderId = (string?)tv.BrowseAnswers[0]["items"]![0]!["folderId"];

        // Four answers in all: the library list, the root listing, then two refusals.
        tv.Browse(folderId, "");
        tv.Browse(folderId, "../..");
        tv.Browse("nothing", "");
        await tv.WaitUntil(t => t.BrowseAnswers.Count == 4);
        // Skip(2) covers the "../.." escape and the unknown folder id, and each answers an error
        // with no items.
        Assert.All(tv.BrowseAnswers.Skip(2), a => { Assert.Null(a["items"]); Assert.NotNull(a["error"]); });
        var clip = (string)tv.BrowseAnswers[1]["items"]![0]!["mediaId"]!;

        // The folder removed as the menu does: an id handed out before no longer opens or has a thumbnail.
        await rig.Do(c => { c.Settings.Libraries.Remove(c.Settings.Libraries.Single()); c.Settings.Save(); });
        // An id the catalog never handed out.
        tv.Open("0123456789abcdef");
        tv.Open(clip);
        // Each refused open produces one hint and no load message.
        await tv.WaitUntil(t => t.Hints.Count == 2);
        Assert.Null(await rig.Get(c => c.FileFor(clip)));
        Assert.DoesNotContain(tv.Received, m => (string?)m["type"] == "load");
    }
}

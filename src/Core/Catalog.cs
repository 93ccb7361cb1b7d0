/*
 * The library as a TV sees it: each library folder under an id, a folder's subfolders and videos
 * as catalog entries, and the entry behind a media id that a browse answer handed out. Paths go to
 * the TV in MediaLibrary's relative form and come back through MediaLibrary.Resolve, which refuses
 * what lies outside the library.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PC2TV.Core;

public sealed class Catalog
{
    private readonly AppSettings settings;
    /// <summary>Entries handed out, by media id, so that an open can find its file.</summary>
    private readonly Dictionary<string, CatalogEntry> entries = new();
    private object? shell;
    private bool shellTried;

    public Catalog(AppSettings settings) => this.settings = settings;

    /// <summary>
    /// The name a new library folder gets: the folder's own name, or the drive itself for a drive
    /// root, so D:\Films gives "Films" and D:\ gives "D:\".
    /// </summary>
    public static string DefaultName(string path)
    {
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        return name.Length > 0 ? name : path;
    }

    /// <summary>A file's id: the same for every casing of the same full path.</summary>
    public static string MediaId(string path) => Hash(AppSettings.Key(path));

    private static string FolderId(LibraryFolder library) => Hash("folder " + AppSettings.Key(library.Path));

    private static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();

    public JsonArray Folders() =>
        new(settings.Libraries.Select(l => (JsonNode)new JsonObject { ["folderId"] = FolderId(l), ["name"] = l.Name }).ToArray());

    /// <summary>One library folder's subfolders and videos, or null for an unknown id or a path outside it.</summary>
    public JsonArray? List(string folderId, string path)
    {
        var library = Library(folderId);
        if (library == null || MediaLibrary.Resolve(library.Path, path) is not { } dir) return null;
        var items = new JsonArray();
        foreach (var e in MediaLibrary.List(dir))
        {
            if (e.IsDirectory)
            {
                items.Add(new JsonObject { ["name"] = e.Name, ["path"] = MediaLibrary.Relative(library.Path, e.FullPath), ["isDirectory"] = true });
                continue;
            }
            var entry = new CatalogEntry
            {
                MediaId = MediaId(e.FullPath),
                FolderId = folderId,
                FolderName = library.Name,
                RelPath = MediaLibrary.Relative(library.Path, e.FullPath),
                FullPath = e.FullPath,
                Title = Path.GetFileNameWithoutExtension(e.Name),
                Size = e.Size,
                AddedAt = new DateTimeOffset(File.GetCreationTimeUtc(e.FullPath)).ToUnixTimeMilliseconds(),
                Info = MediaProbe.Read(e.FullPath, Shell()),
            };
            entries[entry.MediaId] = entry;
            items.Add(entry.ToJson());
        }
        return items;
    }

    /// <summary>The entry behind a handed-out id, while its library folder is still in the settings.</summary>
    public CatalogEntry? Entry(string mediaId) =>
        entries.GetValueOrDefault(mediaId) is { } entry && Library(entry.FolderId) != null ? entry : null;

    /// <summary>The library folder behind an id, while it is in the settings.</summary>
    private LibraryFolder? Library(string folderId) => settings.Libraries.FirstOrDefault(l => FolderId(l) == folderId);

    /// <summary>The shell object, where one can be made; without it Read gives the HDR flavour alone.</summary>
    private object? Shell()
    {
        if (shellTried) return shell;
        shellTried = true;
        try { shell = MediaProbe.CreateShell(); } catch { }
        return shell;
    }
}

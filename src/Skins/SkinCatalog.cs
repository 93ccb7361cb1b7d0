/*
 * Lists the selectable skins and Winamp colour packs by id and display name. It turns an id into a
 * name, the next skin in the cycle, a skin control or a resource dictionary.
 */
using System.Linq;
using System.Windows;

namespace PC2TV.Skins;

/// <summary>The player's skins.</summary>
public static class SkinCatalog
{
    /// <summary>
    /// The order here sets the cycle used by Next; the Loc.T names are looked up once, when the
    /// class is first initialised.
    /// </summary>
    public static readonly (string Id, string Name)[] All =
    [
        ("mini", Loc.T("Skin.Mini")),
        ("fluent", "Windows 11"),
        ("strip", Loc.T("Skin.Strip")),
        ("winamp", "Winamp"),
        ("terminal", Loc.T("Skin.Terminal")),
    ];

    /// <summary>
    /// For an unknown id, FirstOrDefault yields a default tuple whose Name is null, so the id
    /// itself is returned.
    /// </summary>
    public static string Name(string id) => All.FirstOrDefault(s => s.Id == id).Name ?? id;

    /// <summary>What the title-bar skin cycle switches to.</summary>
    public static string Next(string id)
    {
        // An unknown id gives -1, so the cycle restarts at index 0; from "terminal" at index 4 it
        // wraps to (4+1)%5 = 0.
        int i = System.Array.FindIndex(All, s => s.Id == id);
        return All[(i + 1) % All.Length].Id;
    }

    /// <summary>
    /// Returns null for "winamp" and for any unknown id, so callers must handle null.
    /// </summary>
    public static SkinBase? Create(string id) => id switch
    {
        "mini" => new MiniSkin(),
        "fluent" => new FluentSkin(),
        "strip" => new StripSkin(),
        "terminal" => new TerminalSkin(),
        _ => null,
    };
}

/// <summary>Bundled Winamp colour schemes, loaded as resource dictionaries.</summary>
public static class WinampColors
{
    /// <summary>Known ids only — an unknown saved value falls back to the first
    /// rather than loading a missing pack.</summary>
    public static string Find(string id) => All.Any(c => c.Id == id) ? id : All[0].Id;

    /// <summary>
    /// Find first maps an unknown id to a known one, so First always finds a match.
    /// </summary>
    public static string Name(string id) => All.First(c => c.Id == Find(id)).Name;

    /// <summary>
    /// Upper-cases the first letter to build the file name, e.g. "glass" gives
    /// Skins/Winamp/Glass.xaml; an empty id throws on id[0].
    /// </summary>
    public static ResourceDictionary Load(string id) => new()
    {
        Source = new System.Uri($"pack://application:,,,/Skins/Winamp/"
            + $"{char.ToUpperInvariant(id[0])}{id[1..]}.xaml"),
    };

    public static readonly (string Id, string Name)[] All =
    [
        ("glass", "Smoked Glass"),
        ("bento", "Bento"),
        ("nucleo", "Nucleo"),
        ("gold", "Gold"),
        ("aqua", "Aqua"),
    ];
}

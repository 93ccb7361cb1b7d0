/*
 * The library as a TV sees it: each library folder under an id, the videos in it as catalog
 * entries, and the entry behind a media id.
 */
using System.IO;

namespace PC2TV.Core;

public static class Catalog
{
    /// <summary>
    /// The name a new library folder gets: the folder's own name, or the drive itself for a drive
    /// root, so D:\Films gives "Films" and D:\ gives "D:\".
    /// </summary>
    public static string DefaultName(string path)
    {
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        return name.Length > 0 ? name : path;
    }
}

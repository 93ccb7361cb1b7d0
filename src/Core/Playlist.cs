/*
 * Lists the video files in a played file's directory, filtered by a case-insensitive extension set
 * and ordered by logical string comparison. If the directory cannot be found or listed, the file
 * alone is returned.
 */
using System.IO;

namespace PC2TV.Core;

/// Siblings of a played file, for casting-then-double-clicking. The sort is the
/// same StrCmpLogicalW the shell uses, so files are listed as in Explorer.
public static class Playlist
{
    public static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mkv", ".mp4", ".m4v", ".avi", ".mov", ".ts", ".m2ts", ".mts",
        ".webm", ".wmv", ".mpg", ".mpeg", ".vob", ".flv", ".3gp", ".ogv",
    };

    /// Directory listing can fail (access, removable media) - fall back to the
    /// one file rather than refuse to cast.
    public static List<string> Siblings(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // Null for a root path; the file itself is then the whole list.
        if (dir == null) return new List<string> { path };
        try
        {
            // Only the top level of the directory is listed.
            var files = Directory.EnumerateFiles(dir)
                .Where(f => VideoExtensions.Contains(Path.GetExtension(f)))
                .ToList();
            // Logical comparison orders embedded numbers by value, so ep2 comes before ep10.
            files.Sort(Native.StrCmpLogicalW);
            return files;
        }
        catch { return new List<string> { path }; }
    }
}

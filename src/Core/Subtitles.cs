/*
 * Finds subtitle files in a film's folder and in nearby folders whose names contain "sub", keeping
 * those with a known extension whose name starts with the film's name. The leftover part of the
 * file name and the folder path become the menu name and the hint for GuessLanguage. ReadAsUtf8
 * works on its own: it re-encodes a subtitle's bytes to UTF-8 whatever they were saved in.
 */
using System.IO;

namespace PC2TV.Core;

/// <summary>
/// A subtitle file that lives next to the film.
/// </summary>
/// <param name="Mime">The MIME type of the file.</param>
/// <param name="Name">What it is called in the track menu.</param>
/// <param name="Language">An ISO-639 code guessed from the name, if there is one.</param>
/// <param name="Format">The file's extension in upper case.</param>
public sealed record SubtitleFile(string Path, string Mime, string? Language, string Name, string Format)
{ public string Label(string lang) => (Name.Length > 0 ? Name : Loc.In(lang, "Subtitles.External")) + " (" + Format + ")"; }

/// <summary>Finds subtitle files sitting next to a film.</summary>
public static class Subtitles
{
    /// <summary>Known extensions and their MIME types.</summary>
    static readonly Dictionary<string, string> Mimes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".srt"] = "application/x-subrip",
        [".ass"] = "text/x-ssa",
        [".ssa"] = "text/x-ssa",
        [".vtt"] = "text/vtt",
    };

    /// <summary>
    /// Subtitle files whose names start with the film's name, in the film's
    /// folder and in the folders inside it that are named like subtitles.
    /// </summary>
    public static List<SubtitleFile> FindFor(string videoPath)
    {
        var found = new List<SubtitleFile>();
        // When the path has no parent folder, the search returns an empty list.
        string? dir = Path.GetDirectoryName(videoPath);
        if (dir is null) return found;
        string name = Path.GetFileNameWithoutExtension(videoPath);

        foreach (string folder in CandidateFolders(dir))
        {
            IEnumerable<string> files;
            // ToList runs the lazy enumeration inside the try, so a folder that cannot be read is
            // skipped instead of aborting the whole search.
            try { files = Directory.EnumerateFiles(folder).ToList(); }
            catch { continue; }

            foreach (string file in files)
            {
                string ext = Path.GetExtension(file);
                if (!Mimes.TryGetValue(ext, out string? mime)) continue;
                string stem = Path.GetFileNameWithoutExtension(file);
                if (!stem.StartsWith(name, StringComparison.OrdinalIgnoreCase)) continue;

                // Example: for film "Movie", the file "Movie.eng.forced.srt" in the film's own
                // folder gives rest "eng forced" and an empty where, so its name is "eng forced"
                // and its language "en". For "Subs\English\Movie.srt", rest is empty and where is
                // "Subs\English", which becomes the name, and the word "english" in the hint gives
                // "en".
                string rest = stem[name.Length..]
                    .Trim('.', ' ', '_', '-', '[', ']', '(', ')').Replace('.', ' ');
                string where = folder == dir ? "" : Path.GetRelativePath(dir, folder);
                string hint = rest + " " + where;
                found.Add(new SubtitleFile(file, mime!, GuessLanguage(hint),
                    Name: string.Join(" · ", new[] { rest, where }.Where(s => s.Length > 0)),
                    Format: ext.TrimStart('.').ToUpperInvariant()));
            }
        }
        return found;
    }

    /// <summary>The film's folder, its subfolders named like subtitles, and the folders inside those.</summary>
    static IEnumerable<string> CandidateFolders(string dir)
    {
        yield return dir;
        IEnumerable<string> subs;
        // Only subfolders whose names contain "sub", in any case, are searched. The folders one
        // level inside them are taken whatever their names, and nothing deeper is searched. If the
        // film's folder cannot be listed, only that folder is searched.
        try { subs = Directory.EnumerateDirectories(dir).Where(d => Path.GetFileName(d).Contains("sub", StringComparison.OrdinalIgnoreCase)).ToList(); }
        catch { yield break; }
        foreach (string sub in subs)
        {
            yield return sub;
            IEnumerable<string> inner;
            try { inner = Directory.EnumerateDirectories(sub).ToList(); }
            catch { continue; }
            foreach (string deeper in inner) yield return deeper;
        }
    }

    /// <summary>
    /// A language only when a word in the name says so plainly.
    /// </summary>
    static string? GuessLanguage(string hint)
    {
        // The first word that matches a known spelling decides, so "en rus" gives "en". A hint
        // with none of them yields null.
        string[] words = hint.ToLowerInvariant().Split(new[] { ' ', '.', '_', '-', '\\', '/', '[', ']', '(', ')' },
                                                       StringSplitOptions.RemoveEmptyEntries);
        foreach (string w in words)
            switch (w)
            {
                case "ru": case "rus": case "рус": case "russian": case "русские": case "русский": return "ru";
                case "en": case "eng": case "english":                            return "en";
                case "uk": case "ukr": case "укр": case "ukrainian":              return "uk";
                case "de": case "ger": case "deu": case "german":                 return "de";
                case "fr": case "fre": case "fra": case "french":                 return "fr";
                case "es": case "spa": case "spanish":                            return "es";
                case "ja": case "jpn": case "japanese":                           return "ja";
            }
        return null;
    }

    /// <summary>
    /// The file as UTF-8, whatever it was saved in.
    /// </summary>
    public static byte[] ReadAsUtf8(string path)
    {
        // A UTF-8 mark is simply cut off. After a UTF-16 mark, little-endian checked first, the
        // rest is decoded and re-encoded as UTF-8 without a mark. The strict decoder below only
        // tests validity: its text is thrown away and the original bytes are returned, so an empty
        // file comes back empty.
        byte[] raw = File.ReadAllBytes(path);
        // A byte-order mark says outright what it is
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) return raw[3..];
        if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
            return System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.Unicode.GetString(raw, 2, raw.Length - 2));
        if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
            return System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2));

        // No mark — valid UTF-8 is left alone, anything else is taken as CP1251
        try { new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(raw); return raw; }
        catch (System.Text.DecoderFallbackException)
        { return System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.GetEncoding(1251).GetString(raw)); }
    }
}

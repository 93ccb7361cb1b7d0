/*
 * Checks how Subtitles finds subtitle files for a film and reads any text encoding back as UTF-8.
 */
using System.Text;
using PC2TV.Core;
using Xunit;

namespace PC2TV.Tests;

public class SubtitlesTests
{
    [Fact]
    public void FindsSubtitlesBesideTheFilmAndInSubsFolders()
    {
        using var dir = new TempDir();
        var film = dir.Write("Movie.mkv", []);
        // Found: a suffixed file beside the film, files in Subs and one folder below it, and a
        // folder whose name ends in Subtitles. Not found: other names, .txt files, Deep and
        // Extras.
        foreach (var name in new[] { "Movie.eng.forced.srt", "Movie.txt", "Other.srt", "Subs/Movie.rus.VTT", "Subs/English/Movie.srt",
                     "Subs/English/Deep/Movie.srt", "Extras/Movie.srt", "MySubtitles/movie [ger].ass" })
            dir.Write(name, []);

        var found = Subtitles.FindFor(film).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Select(s => (s.Name, s.Language, s.Format, s.Mime));
        // Language codes map to two letters, and a folder's name follows " · ". Without a suffix,
        // the folder path is the name.
        Assert.Equal(new (string, string?, string, string)[]
        {
            ("eng forced", "en", "SRT", "application/x-subrip"),
            ("ger · MySubtitles", "de", "ASS", "text/x-ssa"),
            ("rus · Subs", "ru", "VTT", "text/vtt"),
            ("Subs/English", "en", "SRT", "application/x-subrip"),
        }, found);
    }

    [Fact]
    public void ReadsEveryEncodingAsUtf8()
    {
        // Code page 1251 needs the code pages provider registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        const string text = "Привет, мир";
        var utf8 = Encoding.UTF8.GetBytes(text);
        using var dir = new TempDir();
        // UTF-8 with and without a BOM, UTF-16 little-endian and big-endian with their BOMs, and
        // code page 1251, all expected back as UTF-8 with no BOM.
        byte[][] files =
        [
            [0xEF, 0xBB, 0xBF, .. utf8],
            utf8, [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(text)],
            [.. Encoding.BigEndianUnicode.GetPreamble(), .. Encoding.BigEndianUnicode.GetBytes(text)], Encoding.GetEncoding(1251).GetBytes(text),
        ];
        foreach (var bytes in files)
            Assert.Equal(utf8, Subtitles.ReadAsUtf8(dir.Write("s.srt", bytes)));
    }
}

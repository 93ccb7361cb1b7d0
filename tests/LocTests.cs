/*
 * Checks Loc: language picking with an English fallback, keys that fall back to themselves,
 * culture-aware formatting, and that each embedded language table matches the English keys and
 * placeholders.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PC2TV;
using Xunit;

namespace PC2TV.Tests;

public class LocTests
{
    [Fact]
    public void UnknownLanguagesAndKeysFallBack()
    {
        // Pick ignores case and sends an unknown language to English.
        Assert.Equal(("de", "en", "pt"), (Loc.Pick("DE"), Loc.Pick("ja"), Loc.Pick("pt")));
        // A missing key comes back as the key itself, both for a known language and for an unknown
        // one.
        Assert.Equal("No.Such.Key", Loc.In("ru", "No.Such.Key"));
        Assert.Equal("No.Such.Key", Loc.In("ja", "No.Such.Key"));
    }

    [Fact]
    public void InFormatsWithTheLanguagesCulture()
    {
        // An unknown key is its own text, so "{0}" is a format string here.
        Assert.Equal(("1,5", "1.5", "{0}"), (Loc.In("de", "{0}", 1.5), Loc.In("en", "{0}", 1.5), Loc.In("de", "{0}")));
    }

    /// <summary>Every table embedded, with exactly the English keys and each text's placeholders.</summary>
    [Fact]
    public void EveryLanguageHoldsTheEnglishKeysAndPlaceholders()
    {
        // English is the reference, and an empty table would make the checks below pass vacuously.
        var english = Table("en");
        Assert.NotEmpty(english);
        foreach (var lang in Loc.Languages)
        {
            var table = Table(lang);
            Assert.Equal(english.Keys.Order(), table.Keys.Order());
            foreach (var (key, text) in english)
                Assert.True(Placeholders(text) == Placeholders(table[key]), $"{lang} {key}: {table[key]}");
        }
        // A table's own text, formatted with its language's culture.
        Assert.Contains("1,5", Loc.In("de", "Size.GB", 1.5));
        Assert.Contains("1.5", Loc.In("en", "Size.GB", 1.5));
    }

    static Dictionary<string, string> Table(string lang)
    {
        // Tables are embedded resources named Localization.<lang>.json.
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"Localization.{lang}.json");
        Assert.NotNull(stream);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    /// <summary>
    /// Matches {n} and {n:format} and sorts them, so "{1} of {0:N0}" gives "{0:N0} {1}".
    /// </summary>
    static string Placeholders(string text) => string.Join(" ", Regex.Matches(text, @"\{\d+(?::[^}]*)?\}").Select(m => m.Value).Order());
}

/*
 * Builds all ten string tables from embedded JSON once, when the type is initialized, and resolves
 * every lookup through Pick. T formats with the process language and the current culture, while In
 * formats for a given language with that language's own culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PC2TV;

/// <summary>Строки интерфейса из встроенных Localization.<i>код</i>.json; недостающий ключ берётся из английского,
/// затем возвращается сам ключ.</summary>
public static class Loc
{
    public static readonly string[] Languages = ["en", "ru", "uk", "de", "es", "fr", "it", "pl", "pt", "tr"];

    private static readonly Dictionary<string, Dictionary<string, string>> Tables = Languages.ToDictionary(lang => lang, Load);

    /// <summary>Язык интерфейса процесса — по языку Windows, иначе английский.</summary>
    public static string Lang { get; } = Pick(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

    /// <summary>
    /// Matching ignores case and unknown codes give "en", so "DE" picks "de" and "ja" picks "en".
    /// </summary>
    public static string Pick(string code) =>
        Languages.FirstOrDefault(lang => string.Equals(lang, code, StringComparison.OrdinalIgnoreCase)) ?? "en";

    public static string T(string key, params object[] args) =>
        Format(Text(Lang, key), CultureInfo.CurrentCulture, args);

    /// <summary>
    /// In("de", key, 1.5) on a "{0}" text formats with German culture and yields "1,5".
    /// </summary>
    public static string In(string lang, string key, params object[] args) =>
        Format(Text(lang, key), CultureInfo.GetCultureInfo(Pick(lang)), args);

    /// <summary>
    /// Pick runs again here, so any code maps to a table and never causes a lookup failure.
    /// </summary>
    private static string Text(string lang, string key) =>
        Tables[Pick(lang)].GetValueOrDefault(key) ?? Tables["en"].GetValueOrDefault(key) ?? key;

    /// <summary>
    /// Without arguments the text is returned unchanged, so braces in it are never parsed as
    /// placeholders.
    /// </summary>
    private static string Format(string text, CultureInfo culture, object[] args) =>
        args.Length != 0 ? string.Format(culture, text, args) : text;

    private static Dictionary<string, string> Load(string lang)
    {
        using Stream? stream = typeof(Loc).Assembly.GetManifestResourceStream("Localization." + lang + ".json");
        // A missing resource or a JSON null gives an empty table, so that language falls back
        // entirely to English.
        return stream != null
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>()
            : new Dictionary<string, string>();
    }
}

/*
 * Maps remote-control command names to short key-cap labels for WPF bindings, in one direction
 * only; any name not listed shows as "?".
 */
using System.Globalization;
using System.Windows.Data;

namespace PC2TV.Skins;

public sealed class KeyCapConverter : IValueConverter
{
    /// <summary>
    /// One shared instance; the converter keeps no state, so a single object can serve every
    /// binding.
    /// </summary>
    public static readonly KeyCapConverter Instance = new();

    /// <summary>
    /// A non-string value becomes null through the as-cast and falls to the default "?", just like
    /// an unknown name. Matching is exact and case-sensitive, so "toggle" also yields "?".
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as string) switch
        {
            "Toggle"       => "␣",
            "Back"         => "←",
            "Forward"      => "→",
            "Prev"         => "p",
            "Next"         => "n",
            "Stop"         => "x",
            "Audio"        => "a",
            "Subtitles"    => "s",
            "Aspect"       => "f",
            "TvStyle"      => "t",
            "VolumeDown"   => "↓",
            "VolumeUp"     => "↑",
            "Mute"         => "m",
            "Open"         => "o",
            "Devices"      => "d",
            "Mode"         => "g",
            "Playlist"     => "l",
            "ChooseFolder" => "cd",
            "Up"           => "..",
            _              => "?",
        };

    /// <summary>
    /// Turning a label back into a command is not supported, so a two-way binding that writes back
    /// throws here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/*
 * Points roaming and local app data (on Linux $XDG_CONFIG_HOME and $XDG_DATA_HOME) at a temp
 * folder before any test runs, so settings, the crash queue and the FFmpeg folder (a static
 * computed once) never touch the user's own.
 */
using System.Runtime.CompilerServices;

namespace PC2TV.Tests;

internal static class TempAppData
{
    [ModuleInitializer]
    internal static void Redirect()
    {
        var root = Directory.CreateTempSubdirectory("pc2tv-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(root, true);
    }
}

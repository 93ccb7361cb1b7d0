/*
 * A folder under the system temp folder for one test, removed again when the test ends.
 */
namespace PC2TV.Tests;

sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("pc2tv-").FullName;

    /// <summary>Writes bytes under a relative name, creating its folders; returns the full path.</summary>
    public string Write(string name, byte[] bytes)
    {
        var full = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
        return full;
    }

    public void Dispose() => Directory.Delete(Path, true);
}

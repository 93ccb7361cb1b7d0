/*
 * A folder for one test under the run's own folder, removed when the test ends or, where a test
 * keeps it, with the run's folder.
 */
namespace PC2TV.Tests;

sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(TestEnv.Root, System.IO.Path.GetRandomFileName())).FullName;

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

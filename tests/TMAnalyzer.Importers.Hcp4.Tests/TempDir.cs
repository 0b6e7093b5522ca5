namespace TMAnalyzer.Importers.Hcp4.Tests;

/// <summary>A fresh folder under the system temp folder, deleted with the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("hcp4-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// Recursive, so the files a test wrote are removed too; tests dispose it through using.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

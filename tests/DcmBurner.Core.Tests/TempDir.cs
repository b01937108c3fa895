using DcmBurner.Core.Storage;

namespace DcmBurner.Core.Tests;

/// <summary>A data root of its own for one test, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public TempDir()
    {
        // The shared folders lie outside the data root; a test keeps everything inside its own.
        AppPaths.UseSharedFiles = false;
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dcmb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
        Paths = new AppPaths(Path);
    }

    public string Path { get; }
    public AppPaths Paths { get; }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

namespace RalviLia.Tests;

/// <summary>
/// Moves settings files aside for a test and, on Dispose, puts back what was there (or removes what
/// the test wrote), and the settings folder too when the test created it.
/// </summary>
internal sealed class SettingsFilesAside : IDisposable
{
    internal static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalviLia");

    private readonly bool _dirExisted = Directory.Exists(Dir);
    private readonly Dictionary<string, byte[]?> _saved = new();

    public SettingsFilesAside(params string[] paths)
    {
        foreach (var p in paths)
        {
            _saved[p] = File.Exists(p) ? File.ReadAllBytes(p) : null;
            if (_saved[p] != null) File.Delete(p);
        }
    }

    public void Dispose()
    {
        foreach (var (p, bytes) in _saved)
            if (bytes != null) File.WriteAllBytes(p, bytes);
            else if (File.Exists(p)) File.Delete(p);
        if (!_dirExisted && Directory.Exists(Dir) && !Directory.EnumerateFileSystemEntries(Dir).Any())
            Directory.Delete(Dir);
    }
}

/// <summary>A fresh folder under the temp folder, deleted with its contents on Dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("ralvilia-test").FullName;

    public void Dispose() => Directory.Delete(Root, true);
}

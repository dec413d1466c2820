namespace Noteboard.Core.Tests;

/// <summary>
/// A fresh folder per test, deleted afterwards. Data is the workspace root; Root holds it, so
/// packages and export targets can sit beside the workspace rather than inside it.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        Root = Path.Combine(Path.GetTempPath(), "noteboard-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    public string Data => Path.Combine(Root, "data");

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

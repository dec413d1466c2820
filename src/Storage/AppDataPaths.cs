/*
 * Works out where Noteboard keeps its data and checks that paths stay inside that folder. The root
 * is set once in the constructor, and the fixed pages, assets and backups folders and the index
 * file are derived from it. PagePath and EnsureOwnedPath reject any path that resolves outside the
 * root.
 */
namespace Noteboard.Core.Storage;

public sealed class AppDataPaths
{
    public AppDataPaths(string? overrideRoot = null)
    {
        // The root is chosen in this order: the caller's override, then the NOTEBOARD_DATA_ROOT
        // environment variable, then a Noteboard folder under LocalApplicationData.
        var root = overrideRoot
            ?? Environment.GetEnvironmentVariable("NOTEBOARD_DATA_ROOT")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Noteboard");
        // GetFullPath turns a relative root into an absolute one, because EnsureOwnedPath compares
        // full paths against it.
        Root = Path.GetFullPath(root);
        Pages = Path.Combine(Root, "pages");
        Assets = Path.Combine(Root, "assets");
        Backups = Path.Combine(Root, "backups");
        Index = Path.Combine(Root, "index.json");
    }

    public string Root { get; }
    public string Pages { get; }
    public string Assets { get; }
    public string Backups { get; }
    public string Index { get; }

    public void EnsureDirectories()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Pages);
        Directory.CreateDirectory(Assets);
        Directory.CreateDirectory(Backups);
    }

    public string PagePath(string pageId)
    {
        if (!IsSafeId(pageId))
        {
            throw new ArgumentException("页面 ID 非法。", nameof(pageId));
        }

        return EnsureOwnedPath(Path.Combine(Pages, $"{pageId}.json"));
    }

    public string EnsureOwnedPath(string candidate)
    {
        var full = Path.GetFullPath(candidate);
        // Appending a separator makes a sibling such as Root + "X" fail while Root +
        // "\\pages\\a.json" passes. The comparison ignores case.
        if (!full.StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(full, Root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("数据路径越过 Noteboard 数据根目录。");
        }

        return full;
    }

    /// <summary>
    /// The ID must be exactly 32 hex digits in either case, so it cannot contain separators or
    /// dots.
    /// </summary>
    public static bool IsSafeId(string value) =>
        value.Length == 32 && value.All(character =>
            (character is >= '0' and <= '9') ||
            (character is >= 'a' and <= 'f') ||
            (character is >= 'A' and <= 'F'));
}

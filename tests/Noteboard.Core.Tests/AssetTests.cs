/*
 * Exercises AssetStore imports and path resolution against a throwaway workspace from TempFolder.
 * Each test builds AppDataPaths over folder.Data and an AssetStore over those paths. It writes
 * source files beside the workspace in folder.Root, imports them, and checks the stored relative
 * path, the stored bytes and the exceptions. The tests expect each stored name to be the lowercase
 * hex SHA-256 of the content plus the source extension, inside an "assets" folder.
 */
using System.Security.Cryptography;
using Noteboard.Core.Storage;

namespace Noteboard.Core.Tests;

public sealed class AssetTests
{
    /// <summary>
    /// Writes the source into folder.Root, outside the workspace data folder, and returns its full
    /// path so the import reads a real file.
    /// </summary>
    private static string WriteSource(TempFolder folder, string name, byte[] bytes)
    {
        var path = Path.Combine(folder.Root, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Gives the expected stored file name stem: the lowercase hex SHA-256 of the content, always
    /// 64 characters.
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    [Fact]
    public void Imports_store_images_attachments_and_clipboard_bytes_by_content_hash()
    {
        using var folder = new TempFolder();
        var paths = new AppDataPaths(folder.Data);
        var assets = new AssetStore(paths);
        byte[] png = [137, 80, 78, 71, 1, 2, 3];
        byte[] report = [5, 6, 7];

        var image = assets.ImportImage(WriteSource(folder, "photo.PNG", png));
        // The same bytes under another file name must map to the same stored path, because the
        // name comes from content only.
        var again = assets.ImportImage(WriteSource(folder, "copy.png", png));
        var attachment = assets.ImportAttachment(WriteSource(folder, "季度报告.docx", report));
        // With no extension argument, the bytes are stored as an image and get "clipboard.png" as
        // their original name.
        var clipboard = assets.ImportImageBytes([9, 9, 9]);

        Assert.Equal(Path.Combine("assets", Hex(png) + ".png"), image.RelativePath);
        Assert.Equal(png, File.ReadAllBytes(image.AbsolutePath));
        Assert.Equal(image.RelativePath, again.RelativePath);
        Assert.Equal(Path.Combine("assets", Hex(report) + ".docx"), attachment.RelativePath);
        Assert.Equal("季度报告.docx", attachment.OriginalFileName);
        Assert.Equal(3, attachment.Bytes);
        Assert.Equal([9, 9, 9], File.ReadAllBytes(clipboard.AbsolutePath));
        Assert.Equal("clipboard.png", clipboard.OriginalFileName);
    }

    [Fact]
    public void Imports_refuse_bad_extensions_empty_or_missing_files_and_hash_collisions()
    {
        using var folder = new TempFolder();
        var paths = new AppDataPaths(folder.Data);
        var assets = new AssetStore(paths);

        Assert.Throws<InvalidDataException>(() => assets.ImportImage(WriteSource(folder, "vector.svg", [1])));
        Assert.Throws<InvalidDataException>(() => assets.ImportImage(WriteSource(folder, "empty.png", [])));
        Assert.Throws<FileNotFoundException>(() => assets.ImportImage(Path.Combine(folder.Root, "missing.png")));
        Assert.Throws<InvalidDataException>(() => assets.ImportImageBytes([]));
        Assert.Throws<InvalidDataException>(() => assets.ImportImageBytes([1], ".exe"));

        byte[] content = [1, 2, 3];
        // Creates the assets folder, which the direct File.WriteAllBytes below needs.
        paths.EnsureDirectories();
        var occupied = Path.Combine(paths.Assets, Hex(content) + ".png");
        File.WriteAllBytes(occupied, [4, 4]);
        Assert.Throws<IOException>(() => assets.ImportImage(WriteSource(folder, "clash.png", content)));
        Assert.Throws<IOException>(() => assets.ImportImageBytes(content));
        Assert.Equal([4, 4], File.ReadAllBytes(occupied));
    }

    [Fact]
    public void ResolveOwnedAsset_refuses_rooted_paths_and_escapes()
    {
        using var folder = new TempFolder();
        var assets = new AssetStore(new AppDataPaths(folder.Data));

        // Rooted input is rejected as bad data, and a ".." escape as an invalid operation. A plain
        // relative path resolves under folder.Data.
        Assert.Throws<InvalidDataException>(() => assets.ResolveOwnedAsset(Path.Combine(folder.Root, "x.png")));
        Assert.Throws<InvalidOperationException>(() => assets.ResolveOwnedAsset(Path.Combine("..", "x.png")));
        Assert.Equal(Path.Combine(folder.Data, "assets", "x.png"), assets.ResolveOwnedAsset(Path.Combine("assets", "x.png")));
    }
}

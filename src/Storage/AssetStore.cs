/*
 * Copies images and attachments into the assets folder under a name made of the content's
 * lowercase hex SHA-256 and a normalized extension, so identical content is stored once. Both the
 * file path and the in-memory path hash the source first. If the target name already exists, they
 * confirm it holds the same hash and reuse it. Otherwise they write a temporary file in the assets
 * folder, re-hash it against the source hash, and move it into place. Each returns an
 * ImportedAsset whose relative path can later be turned back into a checked absolute path by
 * ResolveOwnedAsset.
 */
using System.Security.Cryptography;

namespace Noteboard.Core.Storage;

public sealed class AssetStore(AppDataPaths paths)
{
    /// <summary>
    /// Image extensions are matched case-insensitively against this list.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

    /// <summary>
    /// 50 MiB is 52,428,800 bytes. The 250L makes the attachment limit of 262,144,000 bytes a long
    /// product.
    /// </summary>
    private const long MaximumImageBytes = 50 * 1024 * 1024;
    private const long MaximumAttachmentBytes = 250L * 1024 * 1024;

    /// <summary>
    /// The raw extension is checked before ImportFile normalizes it, so "photo.JPG" passes and is
    /// stored as &lt;hash&gt;.jpg.
    /// </summary>
    public ImportedAsset ImportImage(string sourcePath) =>
        !AllowedExtensions.Contains(Path.GetExtension(sourcePath).ToLowerInvariant())
            ? throw new InvalidDataException("仅支持 PNG、JPG、JPEG、BMP、GIF、TIF 和 TIFF 图片。")
            : ImportFile(sourcePath, MaximumImageBytes, "图片", Path.GetFileName(sourcePath));

    /// <summary>
    /// Attachments have no extension list. An extension that fails NormalizeExtension is stored as
    /// ".bin".
    /// </summary>
    public ImportedAsset ImportAttachment(string sourcePath) =>
        ImportFile(sourcePath, MaximumAttachmentBytes, "附件", Path.GetFileName(sourcePath));

    public ImportedAsset ImportImageBytes(byte[] bytes, string extension = ".png")
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Normalizing before the list check lets a caller pass "PNG" or ".Png" and still get
        // ".png".
        extension = NormalizeExtension(extension);
        if (!AllowedExtensions.Contains(extension))
        {
            throw new InvalidDataException("剪贴板图片扩展名不受支持。");
        }

        if (bytes.Length == 0 || bytes.Length > MaximumImageBytes)
        {
            throw new InvalidDataException("图片必须大于 0 字节且不超过 50 MB。");
        }

        paths.EnsureDirectories();
        var sourceHash = SHA256.HashData(bytes);
        // The recorded original name is "clipboard" plus the extension, for example
        // "clipboard.png".
        return PersistBytes(bytes, sourceHash, extension, $"clipboard{extension}");
    }

    private ImportedAsset ImportFile(string sourcePath, long maximumBytes, string kind, string originalFileName)
    {
        sourcePath = Path.GetFullPath(sourcePath);
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException($"选择的{kind}不存在。", sourcePath);
        }

        var extension = NormalizeExtension(Path.GetExtension(sourcePath));
        // The size comes from file metadata and is checked before hashing. The message shows the
        // limit in MB, for example 262,144,000 / 1024 / 1024 = 250.
        var bytes = new FileInfo(sourcePath).Length;
        if (bytes is <= 0 || bytes > maximumBytes)
        {
            throw new InvalidDataException($"{kind}必须大于 0 字节且不超过 {maximumBytes / 1024 / 1024} MB。");
        }

        paths.EnsureDirectories();
        var sourceHash = ComputeHash(sourcePath);
        var hex = Convert.ToHexString(sourceHash).ToLowerInvariant();
        var destination = paths.EnsureOwnedPath(Path.Combine(paths.Assets, hex + extension));
        // The same name means the same claimed hash, so the stored file is re-hashed. A match
        // returns without copying, and a mismatch throws instead of overwriting.
        if (File.Exists(destination))
        {
            var existingHash = ComputeHash(destination);
            if (!CryptographicOperations.FixedTimeEquals(sourceHash, existingHash))
            {
                throw new IOException("内容寻址图片发生哈希冲突，已拒绝覆盖。");
            }

            return new ImportedAsset(Path.GetRelativePath(paths.Root, destination), destination, hex, bytes, SanitizeOriginalFileName(originalFileName));
        }

        // The dot-prefixed name with a 32-digit GUID is unique per call and sits in the assets
        // folder, so the final Move stays within one directory.
        var temporary = paths.EnsureOwnedPath(Path.Combine(paths.Assets, $".asset.tmp-{Guid.NewGuid():N}"));
        try
        {
            using (var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
            {
                input.CopyTo(output);
                output.Flush(true);
            }

            // Re-hashing the copy catches a source that changed after it was hashed, or a copy
            // that differs from it, before anything takes the content-addressed name.
            var temporaryHash = ComputeHash(temporary);
            if (!CryptographicOperations.FixedTimeEquals(sourceHash, temporaryHash))
            {
                throw new IOException("图片复制完整性校验失败，原文件保持不变。");
            }

            // This Move does not overwrite, so a destination created meanwhile makes it throw, and
            // the finally block then removes the temporary file.
            File.Move(temporary, destination);
        }
        finally
        {
            // After a successful move the temporary name no longer exists. On any failure the
            // partial copy is deleted here.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }

        // The stored size is the metadata length read before the copy, which the hash check has
        // tied to the copied content.
        return new ImportedAsset(Path.GetRelativePath(paths.Root, destination), destination, hex, bytes, SanitizeOriginalFileName(originalFileName));
    }

    /// <summary>
    /// Follows the same dedupe, temp-write, verify and move steps as ImportFile, but with in-memory
    /// bytes and a hash computed by the caller.
    /// </summary>
    private ImportedAsset PersistBytes(byte[] bytes, byte[] sourceHash, string extension, string originalFileName)
    {
        var hex = Convert.ToHexString(sourceHash).ToLowerInvariant();
        var destination = paths.EnsureOwnedPath(Path.Combine(paths.Assets, hex + extension));
        if (File.Exists(destination))
        {
            var existingHash = ComputeHash(destination);
            if (!CryptographicOperations.FixedTimeEquals(sourceHash, existingHash))
            {
                throw new IOException("内容寻址图片发生哈希冲突，已拒绝覆盖。");
            }

            return new ImportedAsset(Path.GetRelativePath(paths.Root, destination), destination, hex, bytes.Length, SanitizeOriginalFileName(originalFileName));
        }

        var temporary = paths.EnsureOwnedPath(Path.Combine(paths.Assets, $".asset.tmp-{Guid.NewGuid():N}"));
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
            {
                output.Write(bytes);
                output.Flush(true);
            }

            var temporaryHash = ComputeHash(temporary);
            if (!CryptographicOperations.FixedTimeEquals(sourceHash, temporaryHash))
            {
                throw new IOException("图片写入完整性校验失败。");
            }

            File.Move(temporary, destination);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }

        return new ImportedAsset(Path.GetRelativePath(paths.Root, destination), destination, hex, bytes.Length, SanitizeOriginalFileName(originalFileName));
    }

    /// <summary>
    /// A rooted path is refused outright. A relative path such as "..\\..\\x" is combined with the
    /// root, normalized, and then refused by EnsureOwnedPath.
    /// </summary>
    public string ResolveOwnedAsset(string relativePath)
    {
        if (Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("素材路径必须为数据目录内的相对路径。");
        }

        return paths.EnsureOwnedPath(Path.Combine(paths.Root, relativePath));
    }

    private static byte[] ComputeHash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files are read with FileShare.Read, so other readers are allowed while hashing.
        return Hashing.Sha256(stream);
    }

    /// <summary>
    /// Examples: "" becomes ".bin", "PNG" becomes ".png", "p-g" becomes ".bin" because '-' is not a
    /// letter or digit, and anything longer than 16 characters including the dot becomes ".bin".
    /// </summary>
    private static string NormalizeExtension(string extension)
    {
        extension = extension.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(extension))
        {
            return ".bin";
        }

        if (!extension.StartsWith('.'))
        {
            extension = "." + extension;
        }

        return extension.Length <= 16 && extension.Skip(1).All(character => character is >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z')
            ? extension
            : ".bin";
    }

    /// <summary>
    /// Keeps only the file-name part and replaces every invalid file-name character with '_'. A
    /// blank result falls back to a fixed default name.
    /// </summary>
    private static string SanitizeOriginalFileName(string value)
    {
        var fileName = Path.GetFileName(value);
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(fileName) ? "附件.bin" : fileName;
    }
}

/// <summary>
/// RelativePath is relative to the data root, Sha256 is lowercase hex, and Bytes is the content
/// length.
/// </summary>
public sealed record ImportedAsset(string RelativePath, string AbsolutePath, string Sha256, long Bytes, string OriginalFileName);

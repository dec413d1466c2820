/*
 * Packs every workspace file under the data root into a zip with a JSON manifest listing each
 * file's relative path, length and SHA-256, checks such archives against that manifest, and
 * restores them into a fresh directory. CreateBackup and CreateDataPackage both go through
 * CreatePackage, which builds the manifest, writes the zip under a temporary name, renames it into
 * place and then runs Verify on the result. RestoreToNewWorkspace also calls Verify first,
 * extracts into a sibling staging directory, loads the restored index and pages, and only then
 * moves the staging directory to the destination.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Noteboard.Core.Storage;

public sealed class BackupService(AppDataPaths paths)
{
    /// <summary>
    /// The manifest is stored as a root-level entry under this exact, case-sensitive name, and it
    /// is the only entry not checked by hash.
    /// </summary>
    private const string ManifestEntryName = "noteboard-manifest.json";
    /// <summary>
    /// Limits checked in Verify before any entry is hashed; the byte limit is 20 GiB of
    /// uncompressed content.
    /// </summary>
    private const int MaximumFileCount = 100_000;
    private const long MaximumContentBytes = 20L * 1024 * 1024 * 1024;

    public BackupResult CreateBackup()
    {
        paths.EnsureDirectories();
        // A millisecond timestamp plus a GUID keeps two backups made within the same millisecond
        // from getting the same file name.
        var name = $"Noteboard-backup-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.zip";
        var target = paths.EnsureOwnedPath(Path.Combine(paths.Backups, name));
        return CreatePackage(target, allowBackupDirectory: true);
    }

    public BackupResult CreateDataPackage(string outputPath)
    {
        // Unlike CreateBackup, the target here must lie outside the workspace root, or
        // CreatePackage throws.
        return CreatePackage(Path.GetFullPath(outputPath), allowBackupDirectory: false);
    }


    public BackupVerification Verify(string archivePath)
    {
        archivePath = Path.GetFullPath(archivePath);
        if (!File.Exists(archivePath)) throw new FileNotFoundException("备份文件不存在。", archivePath);
        using var archive = ZipFile.OpenRead(archivePath);
        // Exactly one manifest is required: an archive with none, or with two entries of that
        // name, is rejected.
        var manifestEntries = archive.Entries.Where(entry => string.Equals(entry.FullName, ManifestEntryName, StringComparison.Ordinal)).ToArray();
        if (manifestEntries.Length != 1) throw new InvalidDataException("备份必须包含且只能包含一份校验清单。");
        BackupManifest manifest;
        using (var stream = manifestEntries[0].Open())
            manifest = JsonSerializer.Deserialize<BackupManifest>(stream, AtomicJsonFile.SerializerOptions) ?? throw new InvalidDataException("备份校验清单无法读取。");
        if (manifest.FormatVersion != 1 || manifest.Files.Count == 0) throw new InvalidDataException("备份校验清单版本无效或内容为空。");
        // Lengths are summed as decimal so that many large values cannot overflow a long before
        // being compared with the limit.
        if (manifest.Files.Count > MaximumFileCount || manifest.Files.Any(file => file.Bytes < 0) || manifest.Files.Sum(file => (decimal)file.Bytes) > MaximumContentBytes)
            throw new InvalidDataException("备份超过安全文件数量或总字节上限。");
        // Keys are compared without regard to case, so "Pages/a.json" and "pages/a.json" count as
        // the same path and are treated as a duplicate.
        var expected = new Dictionary<string, BackupManifestFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            var normalized = NormalizeArchivePath(file.Path);
            if (!expected.TryAdd(normalized, file)) throw new InvalidDataException("备份清单包含重复路径。");
        }
        var payloadEntries = archive.Entries.Where(entry => !string.Equals(entry.FullName, ManifestEntryName, StringComparison.Ordinal)).ToArray();
        // Counting entries first rejects extra or missing entries before any content is hashed.
        if (payloadEntries.Length != expected.Count) throw new InvalidDataException("备份条目数量与校验清单不一致。");
        long totalBytes = 0;
        foreach (var entry in payloadEntries)
        {
            var normalized = NormalizeArchivePath(entry.FullName);
            // Remove matches each manifest path at most once, so a second archive entry with the
            // same normalized name is reported as unregistered.
            if (!expected.Remove(normalized, out var manifestFile)) throw new InvalidDataException("备份包含未登记条目：" + normalized);
            if (entry.Length != manifestFile.Bytes) throw new InvalidDataException("备份条目长度不匹配：" + normalized);
            using var input = entry.Open();
            var actual = Convert.ToHexString(Hashing.Sha256(input)).ToLowerInvariant();
            // The stored digest must be lowercase hex, because the computed one is lowercased and
            // then compared with exact case.
            if (!string.Equals(actual, manifestFile.Sha256, StringComparison.Ordinal)) throw new InvalidDataException("备份条目校验失败：" + normalized);
            totalBytes += entry.Length;
        }
        if (expected.Count != 0) throw new InvalidDataException("备份缺少校验清单中登记的文件。");
        using var packageInput = File.OpenRead(archivePath);
        // This digest covers the whole zip file, not its entries, and is what callers report as
        // the archive hash.
        var packageDigest = Convert.ToHexString(Hashing.Sha256(packageInput)).ToLowerInvariant();
        return new BackupVerification(archivePath, true, payloadEntries.Length, totalBytes, packageDigest, manifest.CreatedAt, manifest.ProductVersion);
    }

    public RestoreResult RestoreToNewWorkspace(string archivePath, string destinationRoot)
    {
        archivePath = Path.GetFullPath(archivePath);
        destinationRoot = Path.GetFullPath(destinationRoot);
        // An existing file or directory at the target is never merged into or overwritten.
        if (File.Exists(destinationRoot) || Directory.Exists(destinationRoot))
            throw new IOException("恢复目标必须是尚不存在的新目录，现有目录不会被覆盖。");
        var parent = Directory.GetParent(destinationRoot);
        if (parent is null) throw new InvalidDataException("恢复目标不能是磁盘根目录。");
        Directory.CreateDirectory(parent.FullName);
        // The staging directory shares the destination's parent so that the final Directory.Move
        // is a rename within one location.
        var staging = Path.Combine(parent.FullName, $".noteboard-restore.tmp-{Guid.NewGuid():N}");
        // Verification runs before staging is created, so a bad archive fails with nothing on disk
        // to clean up.
        var verification = Verify(archivePath);
        try
        {
            Directory.CreateDirectory(staging);
            using (var archive = ZipFile.OpenRead(archivePath))
            {
                foreach (var entry in archive.Entries.Where(entry => !string.Equals(entry.FullName, ManifestEntryName, StringComparison.Ordinal)))
                {
                    var normalized = NormalizeArchivePath(entry.FullName);
                    var target = EnsureChildPath(staging, normalized);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // CreateNew would also fail here; this check gives a clearer error when two
                    // entry names map to one file, as on a case-insensitive file system.
                    if (File.Exists(target)) throw new InvalidDataException("备份存在重复目标：" + normalized);
                    using var source = entry.Open();
                    using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.WriteThrough);
                    source.CopyTo(output);
                    output.Flush(flushToDisk: true);
                }
            }
            // The workspace is loaded from staging before the move, so an archive that passes its
            // hashes but holds unusable data never appears at the destination.
            ValidateWorkspace(staging);
            Directory.Move(staging, destinationRoot);
            return new RestoreResult(archivePath, destinationRoot, verification.FileCount, verification.ArchiveSha256);
        }
        finally
        {
            // After a successful move the staging path no longer exists, so this only removes
            // leftovers from a failed restore.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }
    private BackupResult CreatePackage(string outputPath, bool allowBackupDirectory)
    {
        paths.EnsureDirectories();
        outputPath = Path.GetFullPath(outputPath);
        // Stops a data package from being written inside the workspace it is packing.
        if (!allowBackupDirectory && IsSameOrChild(outputPath, paths.Root))
            throw new InvalidDataException("完整数据包必须导出到当前工作区之外。");
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        // The temporary file sits beside the output so File.Move is a rename, and its name
        // contains ".tmp-", a pattern EnumerateBackupFiles skips.
        var temporaryPath = Path.Combine(Path.GetDirectoryName(outputPath)!, $".noteboard-package.tmp-{Guid.NewGuid():N}");
        // The file list is collected and hashed before the archive is opened, and the archive is
        // filled from that same list.
        var files = EnumerateBackupFiles().ToArray();
        if (files.Length == 0) throw new InvalidDataException("工作区没有可备份的数据。");
        var manifest = new BackupManifest
        {
            ProductVersion = "1.3.4",
            Files = files.Select(file =>
            {
                var relative = Path.GetRelativePath(paths.Root, file).Replace('\\', '/');
                using var stream = File.OpenRead(file);
                return new BackupManifestFile
                {
                    Path = relative,
                    Bytes = stream.Length,
                    Sha256 = Convert.ToHexString(Hashing.Sha256(stream)).ToLowerInvariant()
                };
            }).ToList()
        };
        try
        {
            using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 16, FileOptions.WriteThrough))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: false))
            {
                foreach (var file in files)
                {
                    var entryName = Path.GetRelativePath(paths.Root, file).Replace('\\', '/');
                    archive.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
                }
                // The manifest is written last, after every payload entry, and Verify finds it by
                // name.
                using var manifestStream = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal).Open();
                JsonSerializer.Serialize(manifestStream, manifest, AtomicJsonFile.SerializerOptions);
            }
            // Rechecked after writing because the target may have appeared since the call began.
            if (File.Exists(outputPath)) throw new IOException("目标数据包已存在，已拒绝覆盖。请选择新文件名。");
            File.Move(temporaryPath, outputPath);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
        // Reading back the finished file confirms that it verifies and supplies the archive hash
        // and file count for the result.
        var verification = Verify(outputPath);
        return new BackupResult(outputPath, new FileInfo(outputPath).Length, verification.ArchiveSha256, verification.FileCount, ManifestEntryName);
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, yielding files lazily. Directories and
    /// files marked as reparse points are skipped, so links are not followed. The root-level
    /// "backups" subtree and any file whose name contains ".tmp-" are left out.
    /// </summary>
    private IEnumerable<string> EnumerateBackupFiles()
    {
        var pending = new Stack<string>();
        pending.Push(paths.Root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                var fullChild = paths.EnsureOwnedPath(child);
                if ((File.GetAttributes(fullChild) & FileAttributes.ReparsePoint) != 0) continue;
                var relative = Path.GetRelativePath(paths.Root, fullChild);
                // The relative path is measured from the root, so only the top-level backups
                // directory is excluded; a nested folder named backups is still included.
                if (!string.Equals(relative, "backups", StringComparison.OrdinalIgnoreCase) &&
                    !relative.StartsWith($"backups{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                    pending.Push(fullChild);
            }
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                var fullFile = paths.EnsureOwnedPath(file);
                if ((File.GetAttributes(fullFile) & FileAttributes.ReparsePoint) != 0) continue;
                if (Path.GetFileName(Path.GetRelativePath(paths.Root, fullFile)).Contains(".tmp-", StringComparison.OrdinalIgnoreCase)) continue;
                yield return fullFile;
            }
        }
    }

    /// <summary>
    /// Opens the extracted tree as a workspace. It fails if index.json does not load, if any page
    /// listed under any notebook section does not load, or if a top-level asset file is empty.
    /// </summary>
    private static void ValidateWorkspace(string root)
    {
        var validationPaths = new AppDataPaths(root);
        var store = new WorkspaceStore(validationPaths);
        var index = store.LoadIndex() ?? throw new InvalidDataException("恢复数据缺少有效的 index.json。");
        foreach (var page in index.Notebooks.SelectMany(notebook => notebook.Sections).SelectMany(section => section.Pages))
            if (store.LoadPage(page.Id) is null) throw new InvalidDataException("恢复数据缺少有效页面：" + page.Id);
        foreach (var asset in Directory.Exists(validationPaths.Assets)
            ? Directory.EnumerateFiles(validationPaths.Assets, "*", SearchOption.TopDirectoryOnly)
            : Array.Empty<string>())
            if (new FileInfo(asset).Length <= 0) throw new InvalidDataException("恢复数据包含空素材：" + Path.GetFileName(asset));
    }
    /// <summary>
    /// Rejects absolute paths, drive prefixes and empty, "." or ".." segments. For example,
    /// "pages/../x" and "a//b" both fail, and so does a directory entry such as "assets/", because
    /// its trailing slash leaves an empty segment.
    /// </summary>
    private static string NormalizeArchivePath(string value)
    {
        value = value.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith('/') || value.Contains(':') ||
            value.Split('/').Any(segment => segment is "" or "." or ".."))
            throw new InvalidDataException("备份包含不安全路径：" + value);
        return value;
    }

    private static string EnsureChildPath(string root, string relative)
    {
        // A second containment check after normalization. The trailing separator in the prefix
        // stops a sibling such as "restore-2" from matching the root "restore".
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("备份条目越过恢复目标目录。");
        return full;
    }

    /// <summary>
    /// True when the candidate is the root itself or lies beneath it. For example, with root
    /// "D:\Notes", "D:\Notes\a.zip" matches but "D:\Notes-out\a.zip" does not.
    /// </summary>
    private static bool IsSameOrChild(string candidate, string root)
    {
        candidate = Path.GetFullPath(candidate);
        root = Path.GetFullPath(root);
        var prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// FormatVersion defaults to 1, the only version Verify accepts. Files must be non-empty for an
/// archive to verify.
/// </summary>
public sealed class BackupManifest
{
    public int FormatVersion { get; set; } = 1;
    public string Product { get; set; } = "Noteboard";
    public string ProductVersion { get; set; } = "1.3.4";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<BackupManifestFile> Files { get; set; } = new();
}
/// <summary>
/// Path is relative to the workspace root with forward slashes; Sha256 is lowercase hex of the
/// uncompressed content.
/// </summary>
public sealed class BackupManifestFile
{
    public long Bytes { get; set; }
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
/// <summary>
/// Sha256 here is the digest of the whole archive file, and EntryCount excludes the manifest entry.
/// </summary>
public sealed record BackupResult(string Path, long Bytes, string Sha256, int EntryCount, string ManifestEntry);

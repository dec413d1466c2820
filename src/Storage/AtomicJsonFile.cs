/*
 * Saves and loads JSON documents inside the data root. Write serializes the value and checks that
 * it deserializes. It then writes a temporary file beside the target, verifies its hash, and swaps
 * it in, keeping the previous file as path + ".bak". Read tries the file and then that backup.
 * Both take a lock per full path from a static dictionary shared by all instances, so reads and
 * writes of one file within the process run one at a time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Cryptography;

namespace Noteboard.Core.Storage;

public sealed class AtomicJsonFile(AppDataPaths paths)
{
    /// <summary>
    /// Keys are checked full paths compared case-insensitively, so differently cased spellings of
    /// one path share one lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These shared options write indented camelCase JSON and encode DateOnly as yyyy-MM-dd. Read
    /// uses the same options so it can load what Write produced.
    /// </summary>
    public static JsonSerializerOptions SerializerOptions { get; } = CreateSerializerOptions();

    private static JsonSerializerOptions CreateSerializerOptions() => new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowTrailingCommas = false,
        Converters = { new DateOnlyJsonConverter() }
    };

    public void Write<T>(string path, T value)
    {
        path = paths.EnsureOwnedPath(path);
        var gate = Locks.GetOrAdd(path, _ => new object());
        lock (gate)
        {
            var directory = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("数据文件缺少父目录。");
            Directory.CreateDirectory(directory);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value, SerializerOptions);
            // A value that deserializes to null, such as a null argument serialized as "null",
            // throws here before any file is touched.
            var roundTrip = JsonSerializer.Deserialize<T>(bytes, SerializerOptions);
            if (roundTrip is null)
            {
                throw new InvalidDataException("序列化校验失败。");
            }

            // For index.json the temporary file is ".index.json.tmp-" plus 32 hex digits, in the
            // same directory as the target.
            var temporary = paths.EnsureOwnedPath(Path.Combine(directory, $".{Path.GetFileName(path)}.tmp-{Guid.NewGuid():N}"));
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
                {
                    stream.Write(bytes);
                    stream.Flush(true);
                }

                // Reading the temporary file back and comparing hashes confirms the disk holds
                // exactly the serialized bytes before the target is replaced.
                var temporaryBytes = File.ReadAllBytes(temporary);
                if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), SHA256.HashData(temporaryBytes)))
                {
                    throw new IOException("临时文件完整性校验失败。");
                }

                // A backup is produced only when a previous file exists. The first write is a
                // plain move that leaves no .bak.
                if (File.Exists(path))
                {
                    ReplaceWithBackup(temporary, path, path + ".bak");
                }
                else
                {
                    File.Move(temporary, path);
                }

                // Hashes whatever now sits at the target path against the serialized bytes.
                var finalHash = SHA256.HashData(File.ReadAllBytes(path));
                if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), finalHash))
                {
                    throw new IOException("写入后完整性校验失败。");
                }
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }

    /// <summary>
    /// Returns the primary file's value when it exists and parses to non-null. Otherwise it returns
    /// the .bak value and sets recoveredFromBackup to true. If neither works it returns default
    /// with the flag false.
    /// </summary>
    public T? Read<T>(string path, out bool recoveredFromBackup)
    {
        path = paths.EnsureOwnedPath(path);
        var gate = Locks.GetOrAdd(path, _ => new object());
        lock (gate)
        {
            recoveredFromBackup = false;
            if (TryRead<T>(path, out var primary))
            {
                return primary;
            }

            if (TryRead<T>(path + ".bak", out var backup))
            {
                recoveredFromBackup = true;
                return backup;
            }

            return default;
        }
    }

    /// <summary>
    /// Reports false for a missing file, invalid JSON, an I/O error or a literal null. Other
    /// exception types propagate to the caller.
    /// </summary>
    private static bool TryRead<T>(string path, out T? value)
    {
        value = default;
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            value = JsonSerializer.Deserialize<T>(stream, SerializerOptions);
            return value is not null;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static void ReplaceWithBackup(string temporaryPath, string targetPath, string backupPath)
    {
        try
        {
            // The final true argument tells File.Replace to ignore metadata merge errors.
            File.Replace(temporaryPath, targetPath, backupPath, true);
        }
        catch (PlatformNotSupportedException)
        {
            // Both caught cases fall back to the copy-and-move sequence below. Other exceptions
            // propagate.
            SafeFallbackReplace(temporaryPath, targetPath, backupPath);
        }
        catch (IOException)
        {
            SafeFallbackReplace(temporaryPath, targetPath, backupPath);
        }
    }

    /// <summary>
    /// The current target is copied to a temporary backup, checked by hash, and moved over the
    /// .bak. Only then does the new file overwrite the target, so the old version is preserved
    /// before the target changes.
    /// </summary>
    private static void SafeFallbackReplace(string temporaryPath, string targetPath, string backupPath)
    {
        var backupTemporary = $"{backupPath}.tmp-{Guid.NewGuid():N}";
        try
        {
            File.Copy(targetPath, backupTemporary, false);
            var targetHash = SHA256.HashData(File.ReadAllBytes(targetPath));
            var backupHash = SHA256.HashData(File.ReadAllBytes(backupTemporary));
            if (!CryptographicOperations.FixedTimeEquals(targetHash, backupHash))
            {
                throw new IOException("旧版本备份校验失败。");
            }

            File.Move(backupTemporary, backupPath, true);
            File.Move(temporaryPath, targetPath, true);
        }
        finally
        {
            // If a step fails before the backup move, its temporary copy is removed here. The
            // target and any earlier .bak stay as they were.
            if (File.Exists(backupTemporary))
            {
                File.Delete(backupTemporary);
            }
        }
    }
}

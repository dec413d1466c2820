namespace Noteboard.Core.Storage;

/// <summary>
/// Outcome of checking one backup package against its manifest; ArchiveSha256 is the SHA-256 of the
/// whole archive.
/// </summary>
public sealed record BackupVerification(
    string Path,
    bool IsValid,
    int FileCount,
    long ContentBytes,
    string ArchiveSha256,
    DateTimeOffset CreatedAt,
    string ProductVersion);

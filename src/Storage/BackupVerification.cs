namespace Noteboard.Core.Storage;

/// <summary>契约一块附件的 contract fixture 校验结果。</summary>
public sealed record BackupVerification(
    string Path,
    bool IsValid,
    int FileCount,
    long ContentBytes,
    string ArchiveSha256,
    DateTimeOffset CreatedAt,
    string ProductVersion);

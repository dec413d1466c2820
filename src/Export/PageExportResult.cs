namespace Noteboard.Core.Export;

/// <summary>
/// The three layouts the Export switch renders; the name goes into the result's Format.
/// </summary>
public enum PageExportFormat
{
    Markdown,
    Html,
    PlainText
}

/// <summary>
/// Outcome of one page export; Sha256 is the lowercase hex SHA-256 of exactly the written bytes.
/// </summary>
public sealed record PageExportResult(
    string Path,
    long Bytes,
    string Sha256,
    string Format);

/// <summary>
/// Outcome of one attachment export; FileCount and Bytes cover the copied files, not the checksum
/// list.
/// </summary>
public sealed record AttachmentExportResult(
    string DestinationRoot,
    int FileCount,
    long Bytes);

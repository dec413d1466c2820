/*
 * Immutable summary of a restore: paths, file count, archive hash.
 */
namespace Noteboard.Core.Storage;

public sealed record RestoreResult(
	string BackupPath,
	string DestinationRoot,
	int FileCount,
	string ArchiveSha256);

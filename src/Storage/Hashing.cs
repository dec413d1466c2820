/*
 * Computes SHA-256 digests of streams, and WorkspaceStore loads and saves the workspace index and
 * its page files through AtomicJsonFile, using paths from AppDataPaths. Each load records whether
 * its data came from a backup.
 */
using System.Security.Cryptography;
using Noteboard.Core.Models;

namespace Noteboard.Core.Storage;

public static class Hashing
{
	public static byte[] Sha256(Stream stream)
	{
		ArgumentNullException.ThrowIfNull(stream);
		using var sha256 = SHA256.Create();
		return sha256.ComputeHash(stream);
	}
}

public sealed class WorkspaceStore
{
	private readonly AtomicJsonFile _json;

	public WorkspaceStore(AppDataPaths paths)
	{
		Paths = paths;
		_json = new AtomicJsonFile(paths);
	}

	public AppDataPaths Paths { get; }

	/// <summary>
	/// Overwritten by every LoadIndex and LoadPage call, so it reflects only the latest read.
	/// </summary>
	public bool LastReadRecoveredFromBackup { get; private set; }

	public WorkspaceIndex Initialize()
	{
		Paths.EnsureDirectories();
		if (LoadIndex() is { } existing)
		{
			return existing;
		}

		// The page is written before the index, so the saved index never points to a page file
		// that has not yet been written.
		var (index, page) = WorkspaceIndex.CreateDefault();
		SavePage(page);
		SaveIndex(index);
		return index;
	}

	public WorkspaceIndex? LoadIndex()
	{
		var result = _json.Read<WorkspaceIndex>(Paths.Index, out var recoveredFromBackup);
		LastReadRecoveredFromBackup = recoveredFromBackup;
		return result;
	}

	public PageModel? LoadPage(string pageId)
	{
		var result = _json.Read<PageModel>(Paths.PagePath(pageId), out var recoveredFromBackup);
		LastReadRecoveredFromBackup = recoveredFromBackup;
		return result;
	}

	public void SaveIndex(WorkspaceIndex index)
	{
		index.UpdatedAt = DateTimeOffset.UtcNow;
		_json.Write(Paths.Index, index);
	}

	public void SavePage(PageModel page)
	{
		// The id is checked before it is used to build a file path; a bad id throws and nothing is
		// written.
		if (!AppDataPaths.IsSafeId(page.Id))
		{
			throw new InvalidDataException("页面 ID 非法。");
		}

		// Stamps the caller's own object, so its UpdatedAt changes even if the write then fails.
		page.UpdatedAt = DateTimeOffset.UtcNow;
		_json.Write(Paths.PagePath(page.Id), page);
	}
}

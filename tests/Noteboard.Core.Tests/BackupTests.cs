/*
 * Tests BackupService: automatic backups, data packages, package verification and restore into a
 * new folder. NewWorkspace initializes a store, ensures the daily note for 2024-03-07 and saves
 * the index, so every test packs the same small workspace. Tampered copies a valid package and
 * edits the copy's entries. Each verification failure therefore starts from a package that Verify
 * accepts. A package is expected to hold every workspace file plus a manifest entry named
 * noteboard-manifest.json.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Noteboard.Core.Features;
using Noteboard.Core.Models;
using Noteboard.Core.Storage;

namespace Noteboard.Core.Tests;

public sealed class BackupTests
{
    private const string Manifest = "noteboard-manifest.json";

    /// <summary>
    /// The BackupService shares the store's AppDataPaths, so it packs exactly the files the store
    /// wrote.
    /// </summary>
    private static (WorkspaceStore Store, WorkspaceIndex Index, BackupService Backups) NewWorkspace(TempFolder folder)
    {
        var paths = new AppDataPaths(folder.Data);
        var store = new WorkspaceStore(paths);
        var index = store.Initialize();
        new DailyNoteService(store).Ensure(index, new DateOnly(2024, 3, 7));
        store.SaveIndex(index);
        return (store, index, new BackupService(paths));
    }

    /// <summary>
    /// Sorts the zip entry names so comparisons ignore the order entries were written in.
    /// </summary>
    private static string[] EntryNames(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        return archive.Entries.Select(entry => entry.FullName).Order().ToArray();
    }

    /// <summary>Copies the package and lets the caller edit the copy's entries.</summary>
    private static string Tampered(TempFolder folder, string package, string name, Action<ZipArchive> edit)
    {
        var copy = Path.Combine(folder.Root, name);
        File.Copy(package, copy);
        // Update mode writes its changes when the archive is disposed. The using block ends before
        // the path is returned, so the copy is complete when Verify opens it.
        using (var archive = ZipFile.Open(copy, ZipArchiveMode.Update)) edit(archive);
        return copy;
    }

    /// <summary>
    /// ZipArchive cannot rename an entry, so this copies the content into a new entry and deletes
    /// the old one. The manifest still lists the old name.
    /// </summary>
    private static void Rename(ZipArchive archive, string from, string to)
    {
        var entry = archive.GetEntry(from)!;
        using (var source = entry.Open())
        using (var target = archive.CreateEntry(to).Open())
        {
            source.CopyTo(target);
        }
        entry.Delete();
    }

    [Fact]
    public void CreateBackup_packs_every_workspace_file_but_no_earlier_backup()
    {
        using var folder = new TempFolder();
        var (_, index, backups) = NewWorkspace(folder);
        // Directory.GetFiles runs here, before any backup exists, so the expected list holds only
        // workspace files. Backslashes become '/' to match zip entry names.
        var files = Directory.GetFiles(folder.Data, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(folder.Data, file).Replace('\\', '/'));

        var first = backups.CreateBackup();
        var second = backups.CreateBackup();

        Assert.Equal(Path.Combine(folder.Data, "backups"), Path.GetDirectoryName(first.Path));
        Assert.Equal(files.Append(Manifest).Order(), EntryNames(first.Path));
        // The second backup must not contain the first zip, even though the first now sits under
        // the data root's "backups" folder.
        Assert.Equal(EntryNames(first.Path), EntryNames(second.Path));
        Assert.Equal(4, second.EntryCount);
        Assert.Contains($"pages/{index.SelectedPageId}.json", EntryNames(second.Path));
    }

    [Fact]
    public void CreateDataPackage_refuses_targets_inside_the_workspace_or_already_present()
    {
        using var folder = new TempFolder();
        var (_, _, backups) = NewWorkspace(folder);
        var existing = Path.Combine(folder.Root, "existing.zip");
        File.WriteAllText(existing, "keep");

        Assert.Throws<InvalidDataException>(() => backups.CreateDataPackage(Path.Combine(folder.Data, "inside.zip")));
        Assert.Throws<IOException>(() => backups.CreateDataPackage(existing));
        Assert.Equal("keep", File.ReadAllText(existing));
        Assert.Equal(["existing.zip"], Directory.GetFiles(folder.Root).Select(Path.GetFileName));
        Assert.False(File.Exists(Path.Combine(folder.Data, "inside.zip")));
    }

    [Fact]
    public void Verify_accepts_a_fresh_package()
    {
        using var folder = new TempFolder();
        var (_, _, backups) = NewWorkspace(folder);
        var package = backups.CreateDataPackage(Path.Combine(folder.Root, "package.zip")).Path;

        var verification = backups.Verify(package);

        Assert.True(verification.IsValid);
        Assert.Equal(4, verification.FileCount);
        // ArchiveSha256 covers the whole zip file, not the individual entries.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))).ToLowerInvariant(), verification.ArchiveSha256);
    }

    [Fact]
    public void Verify_refuses_changed_unlisted_unmanifested_and_escaping_entries()
    {
        using var folder = new TempFolder();
        var (_, _, backups) = NewWorkspace(folder);
        var package = backups.CreateDataPackage(Path.Combine(folder.Root, "package.zip")).Path;

        var changed = Tampered(folder, package, "changed.zip", archive =>
        {
            var entry = archive.GetEntry("index.json")!;
            var length = entry.Length;
            using var stream = entry.Open();
            stream.SetLength(0);
            stream.Write(new byte[length]);
        });
        var unlisted = Tampered(folder, package, "unlisted.zip", archive => Rename(archive, "index.json", "other.json"));
        var unmanifested = Tampered(folder, package, "unmanifested.zip", archive => archive.GetEntry(Manifest)!.Delete());
        // The name normalizes to the listed "index.json", but the ".." segment alone must get it
        // rejected as an unsafe path.
        var escaping = Tampered(folder, package, "escaping.zip", archive => Rename(archive, "index.json", "pages/../index.json"));

        // Each failure is told apart by a distinct fragment of the exception message.
        Assert.Contains("校验失败", Assert.Throws<InvalidDataException>(() => backups.Verify(changed)).Message);
        Assert.Contains("未登记", Assert.Throws<InvalidDataException>(() => backups.Verify(unlisted)).Message);
        Assert.Contains("校验清单", Assert.Throws<InvalidDataException>(() => backups.Verify(unmanifested)).Message);
        Assert.Contains("不安全路径", Assert.Throws<InvalidDataException>(() => backups.Verify(escaping)).Message);
    }

    [Fact]
    public void RestoreToNewWorkspace_restores_a_package_that_the_store_loads()
    {
        using var folder = new TempFolder();
        var (_, index, backups) = NewWorkspace(folder);
        var package = backups.CreateDataPackage(Path.Combine(folder.Root, "package.zip")).Path;
        var destination = Path.Combine(folder.Root, "restored");

        var result = backups.RestoreToNewWorkspace(package, destination);

        Assert.Equal(4, result.FileCount);
        // A fresh store over the restored folder must read the index without falling back to the
        // index backup.
        var store = new WorkspaceStore(new AppDataPaths(destination));
        var restored = store.LoadIndex();
        Assert.NotNull(restored);
        Assert.False(store.LastReadRecoveredFromBackup);
        var pages = restored.Notebooks.SelectMany(notebook => notebook.Sections).SelectMany(section => section.Pages).ToArray();
        Assert.Equal(2, pages.Length);
        Assert.All(pages, page => Assert.Equal(page.Title, store.LoadPage(page.Id)?.Title));
        Assert.Equal(index.SelectedPageId, restored.SelectedPageId);
    }

    [Fact]
    public void RestoreToNewWorkspace_refuses_existing_targets_and_packages_missing_a_page()
    {
        using var folder = new TempFolder();
        var (store, index, backups) = NewWorkspace(folder);
        var good = backups.CreateDataPackage(Path.Combine(folder.Root, "good.zip")).Path;
        index.Notebooks[0].Sections[0].Pages.Add(new PageMetadata { Title = "未保存" });
        store.SaveIndex(index);
        var broken = backups.CreateDataPackage(Path.Combine(folder.Root, "broken.zip")).Path;
        var existing = Directory.CreateDirectory(Path.Combine(folder.Root, "existing")).FullName;
        var destination = Path.Combine(folder.Root, "restored");

        // An existing target is refused even when the directory is empty.
        Assert.Throws<IOException>(() => backups.RestoreToNewWorkspace(good, existing));
        Assert.Throws<InvalidDataException>(() => backups.RestoreToNewWorkspace(broken, destination));
        Assert.False(Directory.Exists(destination));
        Assert.Equal(["data", "existing"], Directory.GetDirectories(folder.Root).Select(Path.GetFileName).Order());
    }
}

/*
 * Tests WorkspaceStore and AppDataPaths on disk. Initialize writes a default index with one daily
 * notebook, section and page, and a later store over the same folder loads it rather than creating
 * a new one. Page files store their record date. A damaged index is read back from its backup
 * copy. Paths refuse page ids and locations outside the root, and the root defaults to an
 * environment variable.
 */
using Noteboard.Core.Models;
using Noteboard.Core.Storage;

namespace Noteboard.Core.Tests;

public sealed class WorkspaceTests
{
    [Fact]
    public void Initialize_writes_the_default_workspace_and_a_second_store_reads_it_back()
    {
        using var folder = new TempFolder();
        var store = new WorkspaceStore(new AppDataPaths(folder.Data));

        var index = store.Initialize();

        Assert.True(File.Exists(Path.Combine(folder.Data, "index.json")));
        var notebook = Assert.Single(index.Notebooks);
        Assert.Equal("每日记录", notebook.Name);
        var section = Assert.Single(notebook.Sections);
        // The section name comes from today's date in yyyy年MM月 form, so this assertion follows the
        // clock.
        Assert.Equal($"{DateOnly.FromDateTime(DateTime.Today):yyyy年MM月}", section.Name);
        var metadata = Assert.Single(section.Pages);
        Assert.Equal(notebook.Id, index.SelectedNotebookId);
        Assert.Equal(section.Id, index.SelectedSectionId);
        Assert.Equal(metadata.Id, index.SelectedPageId);
        var page = store.LoadPage(metadata.Id);
        Assert.NotNull(page);
        // The default page holds a text, an icon and a table item, in that order.
        Assert.Equal(["text", "icon", "table"], page.Items.Select(item => item.Type));

        // A second store over the same folder must load the existing workspace: same page id, same
        // selection.
        var again = new WorkspaceStore(new AppDataPaths(folder.Data)).Initialize();
        Assert.Equal(metadata.Id, Assert.Single(Assert.Single(Assert.Single(again.Notebooks).Sections).Pages).Id);
        Assert.Equal(index.SelectedPageId, again.SelectedPageId);
    }

    [Fact]
    public void Saved_data_keeps_its_record_date_and_a_damaged_index_is_read_from_its_backup()
    {
        using var folder = new TempFolder();
        var paths = new AppDataPaths(folder.Data);
        var store = new WorkspaceStore(paths);
        var index = store.Initialize();
        var page = new PageModel { RecordDate = new DateOnly(2024, 3, 7) };

        store.SavePage(page);

        // The date is stored in ISO form under a camel-case "recordDate" key.
        Assert.Contains("\"recordDate\": \"2024-03-07\"", File.ReadAllText(paths.PagePath(page.Id)));
        Assert.Equal(new DateOnly(2024, 3, 7), store.LoadPage(page.Id)?.RecordDate);

        index.SidebarWidth = 400;
        store.SaveIndex(index);
        // Corrupts the index after a save. LoadIndex must recover from the backup copy and set
        // LastReadRecoveredFromBackup.
        File.WriteAllText(paths.Index, "{ damaged");

        var recovered = store.LoadIndex();
        Assert.NotNull(recovered);
        Assert.True(store.LastReadRecoveredFromBackup);
        Assert.Equal(index.SelectedPageId, recovered.SelectedPageId);
    }

    [Fact]
    public void Paths_refuse_unsafe_page_ids_and_escapes_from_the_root()
    {
        using var folder = new TempFolder();
        var paths = new AppDataPaths(folder.Data);
        var store = new WorkspaceStore(paths);

        // Ids with path segments, or of the wrong length (31 characters here), are rejected before
        // any file is written.
        Assert.Throws<InvalidDataException>(() => store.SavePage(new PageModel { Id = "../../outside" }));
        Assert.Throws<InvalidDataException>(() => store.SavePage(new PageModel { Id = new string('a', 31) }));
        Assert.Throws<InvalidOperationException>(() => paths.EnsureOwnedPath(Path.Combine(folder.Data, "..", "outside.json")));
        // "data2" shares the root's text prefix but is a sibling folder, so it must be refused.
        Assert.Throws<InvalidOperationException>(() => paths.EnsureOwnedPath(folder.Data + "2" + Path.DirectorySeparatorChar + "index.json"));
        // A ".." that stays inside the root normalizes and is accepted.
        Assert.Equal(paths.Index, paths.EnsureOwnedPath(Path.Combine(folder.Data, "pages", "..", "index.json")));
    }

    [Fact]
    public void Without_an_argument_the_root_comes_from_NOTEBOARD_DATA_ROOT()
    {
        using var folder = new TempFolder();
        // Saves the variable and restores it in finally so later tests see the original value.
        // Root is expected as a full path.
        var previous = Environment.GetEnvironmentVariable("NOTEBOARD_DATA_ROOT");
        Environment.SetEnvironmentVariable("NOTEBOARD_DATA_ROOT", folder.Data);
        try
        {
            Assert.Equal(Path.GetFullPath(folder.Data), new AppDataPaths().Root);
        }
        finally
        {
            Environment.SetEnvironmentVariable("NOTEBOARD_DATA_ROOT", previous);
        }
    }
}

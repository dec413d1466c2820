/*
 * Tests DailyNoteService.Ensure on a real WorkspaceStore: the first call for a date creates the
 * page, and later calls find it. Creation places the page under a "每日记录" notebook and a month
 * section derived from the date. It also saves the page with the index's default canvas settings.
 * Lookup is by the page's RecordDate in any notebook, so moving the page does not cause a
 * duplicate.
 */
using Noteboard.Core.Features;
using Noteboard.Core.Models;
using Noteboard.Core.Storage;

namespace Noteboard.Core.Tests;

public sealed class DailyNoteTests
{
    private static readonly DateOnly Date = new(2024, 3, 7);

    [Fact]
    public void Ensure_creates_the_dated_page_once_and_then_returns_it()
    {
        using var folder = new TempFolder();
        var store = new WorkspaceStore(new AppDataPaths(folder.Data));
        var index = store.Initialize();
        index.DefaultCanvasBackground = "#FF112233";
        index.DefaultCanvasBackgroundPattern = "grid";
        var service = new DailyNoteService(store);

        var first = service.Ensure(index, Date);

        Assert.True(first.Created);
        // The date 2024-03-07 yields the title "2024年03月07日 记录" and the section "2024年03月".
        Assert.Equal("2024年03月07日 记录", first.Page.Title);
        Assert.Equal("每日记录", first.Notebook.Name);
        Assert.Equal("2024年03月", first.Section.Name);
        var saved = store.LoadPage(first.Page.Id);
        Assert.NotNull(saved);
        Assert.Equal(Date, saved.RecordDate);
        Assert.Equal("#FF112233", saved.CanvasBackground);
        Assert.Equal("grid", saved.CanvasBackgroundPattern);

        var second = service.Ensure(index, Date);

        Assert.False(second.Created);
        // The same metadata instance must come back, and the section must still hold exactly one
        // page for that date.
        Assert.Same(first.Page, second.Page);
        Assert.Single(first.Section.Pages, page => page.RecordDate == Date);
    }

    [Fact]
    public void Ensure_finds_a_moved_page_and_creates_a_missing_daily_notebook_first()
    {
        using var folder = new TempFolder();
        var store = new WorkspaceStore(new AppDataPaths(folder.Data));
        var service = new DailyNoteService(store);
        var other = new NotebookModel { Name = "工作", Sections = [new SectionModel()] };
        var index = new WorkspaceIndex { Notebooks = [other] };

        var created = service.Ensure(index, Date);

        Assert.Equal(2, index.Notebooks.Count);
        Assert.Equal("每日记录", index.Notebooks[0].Name);
        Assert.Same(index.Notebooks[0], created.Notebook);

        // Moves the page into another notebook. Ensure must find it there by date and must not
        // recreate it in the daily section.
        created.Section.Pages.Remove(created.Page);
        other.Sections[0].Pages.Add(created.Page);
        var found = service.Ensure(index, Date);

        Assert.False(found.Created);
        Assert.Same(other, found.Notebook);
        Assert.Empty(created.Section.Pages);
    }
}

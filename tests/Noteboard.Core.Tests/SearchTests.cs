/*
 * Tests SearchService over pages saved in a real store but indexed through a hand-built
 * WorkspaceIndex. Search walks the index's notebooks, sections and page metadata and loads each
 * saved page to match text, table cells, tags and titles, ignoring case. Each hit carries the page
 * id, notebook and section names, tags, and a snippet. The tests also cover blank queries,
 * metadata without a page file, the result limit, and trimming of long snippets.
 */
using Noteboard.Core.Features;
using Noteboard.Core.Models;
using Noteboard.Core.Storage;

namespace Noteboard.Core.Tests;

public sealed class SearchTests
{
    /// <summary>
    /// The index lives only in memory. Pages reach the store solely through Add.
    /// </summary>
    private static (WorkspaceStore Store, WorkspaceIndex Index, SectionModel Section) NewWorkspace(TempFolder folder)
    {
        var section = new SectionModel { Name = "项目" };
        var index = new WorkspaceIndex { Notebooks = [new NotebookModel { Name = "工作", Sections = [section] }] };
        return (new WorkspaceStore(new AppDataPaths(folder.Data)), index, section);
    }

    /// <summary>
    /// Saves the page file, then registers metadata built from that page, so the index and the
    /// store agree.
    /// </summary>
    private static PageMetadata Add(WorkspaceStore store, SectionModel section, PageModel page)
    {
        store.SavePage(page);
        var metadata = new PageMetadata(page);
        section.Pages.Add(metadata);
        return metadata;
    }

    [Fact]
    public void Search_finds_text_table_cells_and_tags_ignoring_case()
    {
        using var folder = new TempFolder();
        var (store, index, section) = NewWorkspace(folder);
        var text = Add(store, section, new PageModel { Title = "周报", Items = [CanvasItemModel.CreateText(0, 0, "Quarterly Review")] });
        var table = Add(store, section, new PageModel { Title = "预算", Items = [CanvasItemModel.CreateTable(0, 0)] });
        var tagged = Add(store, section, new PageModel { Title = "会议", Tags = ["Roadmap"] });
        var search = new SearchService(store);

        var byText = Assert.Single(search.Search(index, "quarterly"));
        // This matches text from the table's default cells.
        var byCell = Assert.Single(search.Search(index, "无限画布"));
        var byTag = Assert.Single(search.Search(index, "ROADMAP"));

        Assert.Equal(text.Id, byText.PageId);
        Assert.Equal(table.Id, byCell.PageId);
        Assert.Equal(tagged.Id, byTag.PageId);
        Assert.Equal("工作", byText.NotebookName);
        Assert.Equal("项目", byText.SectionName);
        // The snippet joins the saved title and the matching text with a space.
        Assert.Equal("周报 Quarterly Review", byText.Snippet);
        Assert.Equal(["Roadmap"], byTag.Tags);
    }

    [Fact]
    public void Search_handles_blank_queries_title_only_matches_and_missing_pages()
    {
        using var folder = new TempFolder();
        var (store, index, section) = NewWorkspace(folder);
        var renamed = Add(store, section, new PageModel { Title = "旧标题" });
        // Only the metadata title changes; the saved page keeps "旧标题". The hit matches on the
        // metadata title, but its snippet comes from the saved page.
        renamed.Title = "新标题";
        // Metadata whose title matches but has no page file must be skipped, not reported.
        section.Pages.Add(new PageMetadata { Title = "新标题 未保存" });
        var search = new SearchService(store);

        Assert.Empty(search.Search(index, "   "));
        var hit = Assert.Single(search.Search(index, "新标题"));
        Assert.Equal(renamed.Id, hit.PageId);
        Assert.Equal("旧标题", hit.Snippet);
    }

    [Fact]
    public void Search_stops_at_the_limit_cuts_long_snippets_and_finds_completed_items()
    {
        using var folder = new TempFolder();
        var (store, index, section) = NewWorkspace(folder);
        // "needle" sits after 150 characters, with 150 more after it. The snippet must be cut
        // around the match, with an ellipsis at each end.
        var longText = new string('a', 150) + " needle " + new string('b', 150);
        Add(store, section, new PageModel { Title = "长文", Items = [CanvasItemModel.CreateText(0, 0, longText)] });
        Add(store, section, new PageModel { Title = "needle 二" });
        Add(store, section, new PageModel { Title = "needle 三" });
        var todo = CanvasItemModel.CreateText(0, 0, "写总结");
        todo.Marker = "待办";
        // The word "完成" appears in neither title nor text. Search must derive it from the
        // completed state.
        todo.IsCompleted = true;
        var done = Add(store, section, new PageModel { Title = "任务", Items = [todo] });
        // The match follows 40 characters, 150 line breaks and eight spaces. The snippet must
        // still reach "hidden".
        var indented = new string('x', 40) + new string('\n', 150) + "        hidden " + new string('y', 150);
        Add(store, section, new PageModel { Title = "缩进", Items = [CanvasItemModel.CreateText(0, 0, indented)] });
        var search = new SearchService(store);

        // Three pages contain "needle", but only two may return. The first is the long-text page,
        // judging by its trimmed snippet.
        var limited = search.Search(index, "needle", maximumResults: 2);

        Assert.Equal(2, limited.Count);
        var snippet = limited[0].Snippet;
        Assert.StartsWith("…", snippet);
        Assert.EndsWith("…", snippet);
        Assert.Contains("needle", snippet);
        Assert.Equal(done.Id, Assert.Single(search.Search(index, "完成")).PageId);
        Assert.Contains("hidden", Assert.Single(search.Search(index, "hidden")).Snippet);
    }
}

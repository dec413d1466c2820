/*
 * Deletes and restores pages inside a WorkspaceIndex, changing its notebooks' page lists, its
 * DeletedPages list and its selected notebook, section and page IDs. Delete removes a page and
 * appends a record of where it sat to DeletedPages. It then moves the selection to a nearby page.
 * RestoreLast takes the newest record and reinserts its page, so DeletedPages works as a stack.
 * Both methods return records that describe where the selection ended up.
 */
using Noteboard.Core.Models;

namespace Noteboard.Core.Features;

public sealed record PageDeleteResult(
    PageMetadata DeletedPage,
    PageMetadata FallbackPage,
    NotebookModel FallbackNotebook,
    SectionModel FallbackSection);

public sealed record PageRestoreResult(
    PageMetadata RestoredPage,
    NotebookModel Notebook,
    SectionModel Section,
    int PageIndex);

public sealed class PageLifecycleService
{
    public PageDeleteResult Delete(WorkspaceIndex index, string pageId)
    {
        ArgumentNullException.ThrowIfNull(index);

        if (string.IsNullOrWhiteSpace(pageId))
        {
            throw new ArgumentException("页面 ID 不能为空。", nameof(pageId));
        }

        var pages = index.Notebooks
            .SelectMany(notebook => notebook.Sections)
            .SelectMany(section => section.Pages)
            .ToArray();

        // The count covers every section in every notebook, so the last page in the workspace is
        // never deleted.
        if (pages.Length <= 1)
        {
            throw new InvalidOperationException("至少需要保留一个页面，当前页面不能删除。");
        }

        for (var notebookIndex = 0; notebookIndex < index.Notebooks.Count; notebookIndex++)
        {
            var notebook = index.Notebooks[notebookIndex];

            for (var sectionIndex = 0; sectionIndex < notebook.Sections.Count; sectionIndex++)
            {
                var section = notebook.Sections[sectionIndex];
                // Sections are searched in notebook order, and the method returns right after the
                // first match.
                var pageIndex = section.Pages.FindIndex(x => x.Id == pageId);
                if (pageIndex < 0)
                {
                    continue;
                }

                var deletedPage = section.Pages[pageIndex];
                section.Pages.RemoveAt(pageIndex);
                // Any older record for the same page ID is dropped, so only the newest location
                // for that ID stays restorable.
                index.DeletedPages.RemoveAll(record => record.Page.Id == deletedPage.Id);
                // PageIndex keeps the original slot, which RestoreLast uses to put the page back
                // in place.
                index.DeletedPages.Add(new DeletedPageRecord
                {
                    NotebookId = notebook.Id,
                    SectionId = section.Id,
                    PageIndex = pageIndex,
                    DeletedAt = DateTimeOffset.UtcNow,
                    Page = deletedPage
                });

                // Removing index 2 from three pages leaves two, and Math.Min(2, 1) picks the new
                // last page. An emptied section gives index -1, ElementAtOrDefault yields null,
                // and the first page in the workspace is used instead.
                var fallbackPage = section.Pages.ElementAtOrDefault(
                    Math.Min(pageIndex, section.Pages.Count - 1))
                    ?? index.Notebooks
                        .SelectMany(candidateNotebook => candidateNotebook.Sections)
                        .SelectMany(candidateSection => candidateSection.Pages)
                        .FirstOrDefault()
                    ?? throw new InvalidOperationException("删除后没有可打开的页面。");

                // The fallback may sit in another notebook or section, so its location is looked
                // up again.
                var fallbackLocation = FindLocation(index, fallbackPage.Id)
                    ?? throw new InvalidOperationException("无法定位删除后的页面。");

                index.SelectedNotebookId = fallbackLocation.Notebook.Id;
                index.SelectedSectionId = fallbackLocation.Section.Id;
                index.SelectedPageId = fallbackPage.Id;

                return new PageDeleteResult(
                    deletedPage,
                    fallbackPage,
                    fallbackLocation.Notebook,
                    fallbackLocation.Section);
            }
        }

        // Reached only when no section holds the given page ID.
        throw new InvalidOperationException("待删除页面不在当前工作区索引中。");
    }

    public PageRestoreResult RestoreLast(WorkspaceIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);

        if (index.DeletedPages.Count == 0)
        {
            throw new InvalidOperationException("没有可恢复的已删除页面。");
        }

        var record = index.DeletedPages[^1];
        // A page that is already present is rejected, and the record stays on the stack.
        var alreadyExists = index.Notebooks
            .SelectMany(notebook => notebook.Sections)
            .SelectMany(section => section.Pages)
            .Any(page => page.Id == record.Page.Id);
        if (alreadyExists)
        {
            throw new InvalidOperationException("该页面已经存在，已拒绝重复恢复。");
        }

        // If the recorded notebook or section no longer exists, the first notebook and its first
        // section are used.
        var notebook = index.Notebooks.FirstOrDefault(item => item.Id == record.NotebookId)
            ?? index.Notebooks.FirstOrDefault()
            ?? throw new InvalidOperationException("工作区缺少可恢复页面的笔记本。");
        var section = notebook.Sections.FirstOrDefault(item => item.Id == record.SectionId)
            ?? notebook.Sections.FirstOrDefault()
            ?? throw new InvalidOperationException("工作区缺少可恢复页面的分区。");

        // A recorded index of 5 in a section that now has 2 pages clamps to 2, so the page is
        // appended.
        var insertIndex = Math.Clamp(record.PageIndex, 0, section.Pages.Count);
        section.Pages.Insert(insertIndex, record.Page);
        // The record is removed only after the insert, so a throw above leaves DeletedPages
        // unchanged.
        index.DeletedPages.RemoveAt(index.DeletedPages.Count - 1);
        index.SelectedNotebookId = notebook.Id;
        index.SelectedSectionId = section.Id;
        index.SelectedPageId = record.Page.Id;

        return new PageRestoreResult(record.Page, notebook, section, insertIndex);
    }

    /// <summary>
    /// Returns the first notebook and section that hold the page, or null.
    /// </summary>
    private static PageLocation? FindLocation(WorkspaceIndex index, string pageId)
    {
        foreach (var notebook in index.Notebooks)
        {
            foreach (var section in notebook.Sections)
            {
                var page = section.Pages.FirstOrDefault(candidate => candidate.Id == pageId);
                if (page is not null)
                {
                    return new PageLocation(notebook, section, page);
                }
            }
        }

        return null;
    }

    private sealed record PageLocation(
        NotebookModel Notebook,
        SectionModel Section,
        PageMetadata Page);
}

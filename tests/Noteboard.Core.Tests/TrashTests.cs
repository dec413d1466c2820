/*
 * Tests PageLifecycleService on indexes built in memory, with no store. Delete removes a page from
 * its section and pushes a record onto index.DeletedPages with the page, its position and its
 * section id. It then picks a fallback page and updates the selection. RestoreLast reinserts the
 * newest record, clamping or relocating it when the index has changed since.
 */
using Noteboard.Core.Features;
using Noteboard.Core.Models;

namespace Noteboard.Core.Tests;

public sealed class TrashTests
{
    /// <summary>
    /// Builds one notebook whose sections hold the given page counts; NewIndex(2, 2, 1) gives three
    /// sections of 2, 2 and 1 pages.
    /// </summary>
    private static WorkspaceIndex NewIndex(params int[] pagesPerSection) => new()
    {
        Notebooks =
        [
            new NotebookModel
            {
                Sections = pagesPerSection
                    .Select(count => new SectionModel { Pages = Enumerable.Range(0, count).Select(_ => new PageMetadata()).ToList() })
                    .ToList()
            }
        ]
    };

    [Fact]
    public void Delete_moves_a_page_to_the_trash_and_RestoreLast_puts_it_back()
    {
        var index = NewIndex(3);
        var section = index.Notebooks[0].Sections[0];
        var (first, middle, last) = (section.Pages[0], section.Pages[1], section.Pages[2]);
        var service = new PageLifecycleService();

        // Deleting the middle of three pages records position 1. The fallback is the page that
        // moves into that slot, "last", which also becomes selected.
        var deleted = service.Delete(index, middle.Id);

        Assert.Equal([first, last], section.Pages);
        var record = Assert.Single(index.DeletedPages);
        Assert.Same(middle, record.Page);
        Assert.Equal(1, record.PageIndex);
        Assert.Equal(section.Id, record.SectionId);
        Assert.Same(last, deleted.FallbackPage);
        Assert.Equal(last.Id, index.SelectedPageId);

        // Restoring puts the page back at position 1 and selects both it and its section.
        var restored = service.RestoreLast(index);

        Assert.Equal([first, middle, last], section.Pages);
        Assert.Equal(1, restored.PageIndex);
        Assert.Empty(index.DeletedPages);
        Assert.Equal(middle.Id, index.SelectedPageId);
        Assert.Equal(section.Id, index.SelectedSectionId);
    }

    [Fact]
    public void Delete_falls_back_to_the_new_last_page_then_to_the_first_page_anywhere()
    {
        var index = NewIndex(2, 2, 1);
        var sections = index.Notebooks[0].Sections;
        var service = new PageLifecycleService();

        // Deleting the last page (position 1) of a two-page section falls back to the new last
        // page at position 0.
        Assert.Same(sections[1].Pages[0], service.Delete(index, sections[1].Pages[1].Id).FallbackPage);

        var onlyPage = sections[2].Pages[0].Id;
        // Deleting the only page of a section falls back to the first page of the first section,
        // which becomes selected.
        var deleted = service.Delete(index, onlyPage);

        Assert.Same(sections[0].Pages[0], deleted.FallbackPage);
        Assert.Same(sections[0], deleted.FallbackSection);
        Assert.Equal(sections[0].Id, index.SelectedSectionId);
    }

    [Fact]
    public void Delete_refuses_the_only_page_and_unknown_or_blank_ids()
    {
        var service = new PageLifecycleService();
        var single = NewIndex(1);
        var index = NewIndex(2);

        Assert.Throws<InvalidOperationException>(() => service.Delete(single, single.Notebooks[0].Sections[0].Pages[0].Id));
        Assert.Throws<InvalidOperationException>(() => service.Delete(index, "0123456789abcdef0123456789abcdef"));
        Assert.Throws<ArgumentException>(() => service.Delete(index, " "));
        Assert.Single(single.Notebooks[0].Sections[0].Pages);
        Assert.Empty(index.DeletedPages);
    }

    [Fact]
    public void RestoreLast_refuses_a_page_that_exists_and_clamps_or_relocates_otherwise()
    {
        var service = new PageLifecycleService();
        var index = NewIndex(1, 3);
        var sections = index.Notebooks[0].Sections;
        var page = sections[1].Pages[2];
        service.Delete(index, page.Id);

        // The page is back in the index elsewhere, so restore must refuse and keep the record.
        sections[0].Pages.Add(page);
        Assert.Throws<InvalidOperationException>(() => service.RestoreLast(index));
        Assert.Same(page, Assert.Single(index.DeletedPages).Page);
        sections[0].Pages.Remove(page);

        // The section had 3 pages; after the delete and this removal it has 1. The recorded
        // position 2 is clamped to 1, the end of the list.
        sections[1].Pages.RemoveAt(0);
        var clamped = service.RestoreLast(index);
        Assert.Equal(1, clamped.PageIndex);
        Assert.Same(page, sections[1].Pages[1]);

        service.Delete(index, page.Id);
        // With the recorded section gone, restore must place the page in the remaining section.
        sections.RemoveAt(1);
        var moved = service.RestoreLast(index);
        Assert.Same(sections[0], moved.Section);
        Assert.Contains(page, sections[0].Pages);
    }
}

/*
 * Finds or creates the page for a given date in a workspace index. It first scans every section of
 * every notebook for a page whose RecordDate matches and returns it flagged as not created.
 * Otherwise it reuses or adds a fixed-name notebook and a month section, both placed first, builds
 * a new page and saves it through the store. Only the page is saved here; the index changes stay
 * in memory.
 */
using Noteboard.Core.Models;
using Noteboard.Core.Storage;

namespace Noteboard.Core.Features;

public sealed class DailyNoteService
{
    private readonly WorkspaceStore _store;

    public DailyNoteService(WorkspaceStore store)
    {
        _store = store;
    }

    public DailyNoteResult Ensure(WorkspaceIndex index, DateOnly date)
    {
        foreach (var notebook in index.Notebooks)
        {
            foreach (var section in notebook.Sections)
            {
                // The first match in notebook and section order wins, so a dated page moved
                // elsewhere is still found and not duplicated.
                var existing = section.Pages.FirstOrDefault(page => page.RecordDate == date);
                if (existing is not null)
                {
                    return new DailyNoteResult(existing, notebook, section, false);
                }
            }
        }

        // The ordinal comparison means a notebook whose name differs in any character is not
        // reused.
        var dailyNotebook = index.Notebooks.FirstOrDefault(notebook => string.Equals(notebook.Name, "每日记录", StringComparison.Ordinal));
        if (dailyNotebook is null)
        {
            dailyNotebook = new NotebookModel { Name = "每日记录" };
            index.Notebooks.Insert(0, dailyNotebook);
        }

        // For example, 2024-03-05 yields the section name "2024年03月".
        var sectionName = $"{date:yyyy年MM月}";
        var monthSection = dailyNotebook.Sections.FirstOrDefault(section => string.Equals(section.Name, sectionName, StringComparison.Ordinal));
        if (monthSection is null)
        {
            monthSection = new SectionModel { Name = sectionName };
            dailyNotebook.Sections.Insert(0, monthSection);
        }

        var page = new PageModel
        {
            Title = $"{date:yyyy年MM月dd日} 记录",
            RecordDate = date,
            CanvasBackground = index.DefaultCanvasBackground,
            CanvasBackgroundPattern = index.DefaultCanvasBackgroundPattern,
            CanvasPatternColor = index.DefaultCanvasPatternColor,
            CanvasPatternSpacing = index.DefaultCanvasPatternSpacing,
            CanvasPatternOpacity = index.DefaultCanvasPatternOpacity,
            Tags = ["每日记录", $"日期:{date:yyyy-MM-dd}"],
            Items =
            [
                CanvasItemModel.CreateText(
                    180,
                    150,
                    $"{date:yyyy年MM月dd日 dddd}\n\n")
            ]
        };

        var metadata = new PageMetadata(page);
        // Inserting at index 0 keeps the newest day first.
        monthSection.Pages.Insert(0, metadata);
        _store.SavePage(page);
        return new DailyNoteResult(metadata, dailyNotebook, monthSection, true);
    }
}

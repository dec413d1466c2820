/*
 * Searches every page listed in a workspace index for a case-insensitive substring and returns
 * result records with a short snippet. Search walks notebooks, sections and pages in index order
 * and loads each page from the store. BuildSearchText flattens the page into one string, and
 * BuildSnippet cuts a window around the first hit. Scanning stops as soon as the result limit is
 * reached, so later pages are never loaded.
 */
using Noteboard.Core.Models;
using Noteboard.Core.Storage;

namespace Noteboard.Core.Features;

/// <summary>Full-text search over titles, tags, and canvas content.</summary>
public sealed class SearchService
{
    private readonly WorkspaceStore _store;

    public SearchService(WorkspaceStore store)
    {
        _store = store;
    }

    public IReadOnlyList<SearchResult> Search(WorkspaceIndex index, string query, int maximumResults = 100)
    {
        query = query.Trim();
        // A query that is empty after trimming returns no results without loading any page.
        if (query.Length == 0)
        {
            return Array.Empty<SearchResult>();
        }

        List<SearchResult> results = [];
        foreach (NotebookModel notebook in index.Notebooks)
        {
            foreach (SectionModel section in notebook.Sections)
            {
                foreach (PageMetadata pageMeta in section.Pages)
                {
                    PageModel? page = _store.LoadPage(pageMeta.Id);
                    // Pages the store returns as null are skipped.
                    if (page is null)
                    {
                        continue;
                    }

                    string content = BuildSearchText(page);
                    int matchIndex = content.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                    if (matchIndex < 0 && pageMeta.Title.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    string snippet = BuildSnippet(content, Math.Max(0, matchIndex), query.Length);
                    results.Add(new SearchResult(
                        pageMeta.Id,
                        pageMeta.Title,
                        notebook.Name,
                        section.Name,
                        snippet,
                        page.RecordDate,
                        [.. page.Tags]));

                    // The check runs after adding, so a limit of zero or less still returns one
                    // result.
                    if (results.Count >= maximumResults)
                    {
                        return results;
                    }
                }
            }
        }

        return results;
    }

    private static string BuildSearchText(PageModel page)
    {
        List<string> parts = [page.Title];
        parts.AddRange(page.Tags);
        if (page.RecordDate is DateOnly date)
        {
            parts.Add(date.ToString("yyyy-MM-dd"));
        }

        // Items are ordered top to bottom, then left to right, which decides which occurrence
        // counts as the first match.
        foreach (CanvasItemModel item in page.Items.OrderBy(item => item.Y).ThenBy(item => item.X))
        {
            if (!string.IsNullOrWhiteSpace(item.Content))
            {
                parts.Add(item.Content);
            }

            if (!string.IsNullOrWhiteSpace(item.Marker))
            {
                parts.Add(item.Marker);
                if (item.IsCompleted)
                {
                    // Completed marked items get an extra fixed term, so searching for that term
                    // finds them.
                    parts.Add("完成");
                }
            }

            if (!string.IsNullOrWhiteSpace(item.OriginalFileName))
            {
                parts.Add(item.OriginalFileName);
            }

            parts.AddRange(item.TableCells.SelectMany(row => row));
        }

        // Blank parts such as empty table cells are dropped before joining with single spaces.
        return string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private static string BuildSnippet(string text, int matchIndex, int matchLength)
    {
        // Runs of whitespace are collapsed to single spaces before the window is cut, and the match
        // index is moved to the same place in the collapsed text.
        string before = string.Join(" ", text[..matchIndex].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Example: in "a  b c" the match "c" is at 5; the collapsed prefix "a b" has length 3, and
        // text[4] is a space, so the index becomes 4, which is "c" in "a b c".
        matchIndex = before.Length + (before.Length > 0 && char.IsWhiteSpace(text[matchIndex - 1]) ? 1 : 0);
        text = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Text of 100 characters or fewer is returned whole, without ellipses.
        if (text.Length <= 100)
        {
            return text;
        }

        // Example: with 300 characters, a match at 200 and a 5-character query, start is 165 and
        // length is 100.
        int start = Math.Clamp(matchIndex - 35, 0, Math.Max(0, text.Length - 100));
        int length = Math.Min(text.Length - start, Math.Max(100, matchLength + 70));
        string snippet = text.Substring(start, length);
        string prefix = start > 0 ? "…" : "";
        string suffix = start + length < text.Length ? "…" : "";
        return prefix + snippet + suffix;
    }
}

public sealed record SearchResult(
    string PageId,
    string PageTitle,
    string NotebookName,
    string SectionName,
    string Snippet,
    DateOnly? RecordDate,
    IReadOnlyList<string> Tags)
{
    public override string ToString() => $"{PageTitle}\n{NotebookName} / {SectionName}\n{Snippet}";
}

/*
 * Bundles a page with its notebook, its section and a Created flag.
 */
using Noteboard.Core.Models;

namespace Noteboard.Core.Features;

public sealed record DailyNoteResult(
    PageMetadata Page,
    NotebookModel Notebook,
    SectionModel Section,
    bool Created);

/*
 * Runs as a console program that takes a data directory and a search term, and returns exit code 1
 * when the argument count is wrong. The index that Initialize returns goes to the daily note step,
 * is saved, and is then reused by search. The exporter and the backup service are both built from
 * the same AppDataPaths.
 */
using Noteboard.Core.Export;
using Noteboard.Core.Features;
using Noteboard.Core.Storage;

// A short tour of the library as an app would join it: open a workspace, make today's daily note,
// search, export the page in all three formats, then back up and verify the backup.
if (args.Length != 2)
{
    Console.Error.WriteLine("用法：Noteboard.Example <数据目录> <搜索词>");
    return 1;
}

var paths = new AppDataPaths(args[0]);
var store = new WorkspaceStore(paths);
var index = store.Initialize();
Console.WriteLine($"数据目录：{paths.Root}");

var daily = new DailyNoteService(store).Ensure(index, DateOnly.FromDateTime(DateTime.Today));
store.SaveIndex(index);
Console.WriteLine($"每日记录：{daily.Page.Title}（{(daily.Created ? "新建" : "已存在")}）");

var hits = new SearchService(store).Search(index, args[1]);
Console.WriteLine($"搜索“{args[1]}”：{hits.Count} 条结果");
foreach (var hit in hits)
{
    Console.WriteLine($"- {hit.PageTitle} [{hit.NotebookName} / {hit.SectionName}] {hit.Snippet}");
}

// Reloads the page by id, so the exports are made from the stored content; a null result stops the
// run with an exception.
var page = store.LoadPage(daily.Page.Id) ?? throw new InvalidDataException("每日记录页面无法读取。");
// Trimming a trailing separator keeps the export folder beside the data root: "/tmp/nb/" becomes
// "/tmp/nb-export", not a "-export" folder inside it.
var exportRoot = paths.Root.TrimEnd(Path.DirectorySeparatorChar) + "-export";
var exporter = new PageExportService(paths);
foreach (var (format, extension) in new[] { (PageExportFormat.Markdown, ".md"), (PageExportFormat.Html, ".html"), (PageExportFormat.PlainText, ".txt") })
{
    var exported = exporter.Export(page, Path.Combine(exportRoot, "daily" + extension), format);
    Console.WriteLine($"导出 {exported.Format}：{exported.Path}，{exported.Bytes} 字节，SHA-256 {exported.Sha256}");
}

var backups = new BackupService(paths);
var backup = backups.CreateBackup();
var verification = backups.Verify(backup.Path);
Console.WriteLine($"备份：{backup.Path}");
Console.WriteLine($"校验：{(verification.IsValid ? "通过" : "失败")}，{verification.FileCount} 个文件，{verification.ContentBytes} 字节，SHA-256 {verification.ArchiveSha256}");
return 0;

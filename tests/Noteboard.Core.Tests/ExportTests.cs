/*
 * Tests PageExportService: single-page export as Markdown, HTML and plain text, and copying a
 * page's original attachment files. Pages are built in memory, with real assets imported through
 * AssetStore where images or attachments are needed. The tests check item ordering, table merges
 * and cell styles, rich-text rendering and its fallback, and Markdown escaping. They also check
 * the reported size and hash of the written file. The attachment tests require name clashes to get
 * suffixes, a checksum list beside the copies, and no destination folder left behind when a source
 * is missing.
 */
using System.Security.Cryptography;
using System.Text;
using Noteboard.Core.Export;
using Noteboard.Core.Models;
using Noteboard.Core.Storage;

namespace Noteboard.Core.Tests;

public sealed class ExportTests
{
    /// <summary>
    /// Wraps the body in a WPF FlowDocument root and Base64-encodes its UTF-8 bytes, the form
    /// RichTextXaml is stored in.
    /// </summary>
    private static string Xaml(string body) => Convert.ToBase64String(Encoding.UTF8.GetBytes(
        "<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + body + "</FlowDocument>"));

    private static string ExportText(PageExportService service, PageModel page, string path, PageExportFormat format)
    {
        service.Export(page, path, format);
        return File.ReadAllText(path);
    }

    [Fact]
    public void Export_writes_a_full_page_as_markdown_html_and_plain_text()
    {
        using var folder = new TempFolder();
        var paths = new AppDataPaths(folder.Data);
        var assets = new AssetStore(paths);
        var image = assets.ImportImageBytes([1, 2, 3]);
        var source = Path.Combine(folder.Root, "合同.pdf");
        File.WriteAllBytes(source, [7, 7]);
        var attachment = assets.ImportAttachment(source);
        var todo = CanvasItemModel.CreateText(0, 0, "交周报");
        todo.Marker = "待办";
        var picture = new CanvasItemModel { Type = "image", Y = 600, AssetPath = image.RelativePath, OriginalFileName = "截图.png" };
        var page = new PageModel
        {
            Title = "项目周会",
            RecordDate = new DateOnly(2024, 3, 7),
            Tags = ["会议"],
            Items = [todo, CanvasItemModel.CreateTable(0, 300), picture, CanvasItemModel.CreateAttachment(0, 900, attachment.RelativePath, "合同.pdf")]
        };
        var service = new PageExportService(paths);
        var dataUri = "data:image/png;base64," + Convert.ToBase64String([1, 2, 3]);

        // The "out" folder does not exist beforehand, so Export has to create the parent folder of
        // the target.
        foreach (var (format, name) in new[] { (PageExportFormat.Markdown, "p.md"), (PageExportFormat.Html, "p.html"), (PageExportFormat.PlainText, "p.txt") })
        {
            var result = service.Export(page, Path.Combine(folder.Root, "out", name), format);

            var bytes = File.ReadAllBytes(result.Path);
            // The result must describe exactly the bytes on disk: their count, their lowercase hex
            // SHA-256, and the format's enum name.
            Assert.Equal(bytes.LongLength, result.Bytes);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), result.Sha256);
            Assert.Equal(format.ToString(), result.Format);
            var text = Encoding.UTF8.GetString(bytes);
            Assert.Contains("项目周会", text);
            Assert.Contains("2024-03-07", text);
            // An uncompleted to-do item renders with an empty "[ ] " box before its text.
            Assert.Contains("[ ] 交周报", text);
            // This text comes from the default cells that CreateTable fills in, not from the page
            // itself.
            Assert.Contains("无限画布", text);
            Assert.Contains(format == PageExportFormat.PlainText ? "截图.png" : dataUri, text);
            Assert.Contains("合同.pdf", text);
        }
    }

    [Fact]
    public void Export_orders_items_and_renders_table_merges_and_cell_formats()
    {
        using var folder = new TempFolder();
        var service = new PageExportService(new AppDataPaths(folder.Data));
        var table = new CanvasItemModel
        {
            Type = "table",
            Y = 50,
            Foreground = "#FF111111",
            TableCells = [["甲", "乙", "丙"], ["丁", "戊", "己"]],
            TableMerges = [new TableCellMerge { Row = 0, Column = 0, RowSpan = 2, ColumnSpan = 2 }],
            TableCellFormats = { ["1:2"] = new TableCellFormat { Foreground = "#FF00AA00", IsItalic = true } }
        };
        var page = new PageModel
        {
            Items = [CanvasItemModel.CreateText(0, 200, "第三"), CanvasItemModel.CreateText(300, 100, "第二"), CanvasItemModel.CreateText(0, 100, "第一"), table]
        };

        var text = ExportText(service, page, Path.Combine(folder.Root, "p.txt"), PageExportFormat.PlainText);
        Assert.True(text.IndexOf("甲", StringComparison.Ordinal) < text.IndexOf("第一", StringComparison.Ordinal));
        Assert.True(text.IndexOf("第一", StringComparison.Ordinal) < text.IndexOf("第二", StringComparison.Ordinal));
        Assert.True(text.IndexOf("第二", StringComparison.Ordinal) < text.IndexOf("第三", StringComparison.Ordinal));

        var html = ExportText(service, page, Path.Combine(folder.Root, "p.html"), PageExportFormat.Html);
        // The merge covers rows 0 to 1 and columns 0 to 1, so its top-left cell carries both
        // spans. Covered cells such as "乙" and "戊" are not emitted.
        Assert.Contains("<th rowspan=\"2\" colspan=\"2\"", html);
        Assert.DoesNotContain("乙", html);
        Assert.DoesNotContain("戊", html);
        // Colors lose their alpha byte: "#FF00AA00" becomes "#00AA00". The key "1:2" styles row 1,
        // column 2, which holds "己". Row 0 renders as th with background #F1F2FA, and later rows
        // as td with #FFFFFF.
        Assert.Contains("color:#00AA00;background-color:#FFFFFF;text-align:left\">己</td>", html);
        Assert.Contains("font-style:italic", html);
        Assert.Contains("color:#111111;background-color:#F1F2FA;text-align:left\">丙</th>", html);
    }

    [Fact]
    public void Rich_text_renders_styles_and_encodes_text_while_bad_input_falls_back()
    {
        using var folder = new TempFolder();
        var service = new PageExportService(new AppDataPaths(folder.Data));
        var rich = CanvasItemModel.CreateText(0, 0, "纯文本");
        // Center alignment maps to text-align:center. The run color "#80FF0000" is written as
        // "#FF0000", and the escaped "&lt;script&gt;" must stay escaped in the output.
        rich.RichTextXaml = Xaml("<Paragraph TextAlignment=\"Center\"><Bold>粗</Bold><Run Foreground=\"#80FF0000\">a&lt;script&gt;</Run></Paragraph>");
        rich.Foreground = "#40123456";
        rich.Highlight = "red;position:fixed";
        var broken = CanvasItemModel.CreateText(0, 100, "备用内容");
        // Invalid Base64, so this item must fall back to its plain Text. The decodable item above
        // must show its rich text instead of "纯文本".
        broken.RichTextXaml = "不是 Base64";
        var page = new PageModel { Items = [rich, broken] };

        // Markdown output embeds the same HTML fragment for rich text as the HTML export does.
        foreach (var (format, name) in new[] { (PageExportFormat.Html, "p.html"), (PageExportFormat.Markdown, "p.md") })
        {
            var output = ExportText(service, page, Path.Combine(folder.Root, name), format);
            Assert.Contains("<p style=\"text-align:center\"><strong>粗</strong><span style=\"color:#FF0000\">a&lt;script&gt;</span></p>", output);
            Assert.Contains("color:#123456", output);
            Assert.DoesNotContain("position:fixed", output);
            Assert.DoesNotContain("纯文本", output);
            Assert.Contains("备用内容", output);
        }
    }

    [Fact]
    public void Markdown_escapes_and_output_files_are_replaced_and_unknown_formats_throw()
    {
        using var folder = new TempFolder();
        var service = new PageExportService(new AppDataPaths(folder.Data));
        var table = CanvasItemModel.CreateTable(0, 0);
        table.TableCells = [["a|b", "c"]];
        var page = new PageModel { Title = "C# 笔记", Items = [table] };
        var path = Path.Combine(folder.Root, "p.md");
        // Pre-existing content that the export must replace entirely.
        File.WriteAllText(path, "旧内容");

        var markdown = ExportText(service, page, path, PageExportFormat.Markdown);

        // "#" in the title and "|" in a cell are backslash-escaped so Markdown does not read them
        // as syntax.
        Assert.StartsWith("# C\\# 笔记", markdown);
        Assert.Contains("| a\\|b | c |", markdown);
        Assert.DoesNotContain("旧内容", markdown);
        Assert.Throws<ArgumentOutOfRangeException>(() => service.Export(page, path, (PageExportFormat)99));
        Assert.Equal(markdown, File.ReadAllText(path));
    }

    [Fact]
    public void ExportOriginalAttachments_copies_files_with_unique_names_and_a_checklist()
    {
        using var folder = new TempFolder();
        var paths = new AppDataPaths(folder.Data);
        var assets = new AssetStore(paths);
        var first = assets.ImportImageBytes([1, 1]);
        var second = assets.ImportImageBytes([2, 2, 2], ".gif");
        var photo = assets.ImportImageBytes([3]);
        var page = new PageModel
        {
            Items =
            [
                CanvasItemModel.CreateAttachment(0, 0, first.RelativePath, "scan.pdf"),
                CanvasItemModel.CreateAttachment(0, 0, second.RelativePath, "SCAN.pdf"),
                new CanvasItemModel { Type = "image", AssetPath = photo.RelativePath, OriginalFileName = "photo.png" },
                CanvasItemModel.CreateText(0, 0, "不导出")
            ]
        };
        var destination = Path.Combine(folder.Root, "附件");

        // Attachments and images are copied; the text item is skipped. That makes 3 files of 2 + 3
        // + 1 = 6 bytes. "SCAN.pdf" clashes with "scan.pdf" without regard to case, so it becomes
        // "SCAN-2.pdf".
        var result = new PageExportService(paths).ExportOriginalAttachments(page, destination);

        Assert.Equal(3, result.FileCount);
        Assert.Equal(6, result.Bytes);
        Assert.Equal([1, 1], File.ReadAllBytes(Path.Combine(destination, "scan.pdf")));
        Assert.Equal([2, 2, 2], File.ReadAllBytes(Path.Combine(destination, "SCAN-2.pdf")));
        var list = File.ReadAllLines(Path.Combine(destination, "附件校验清单.tsv"));
        Assert.Equal(4, list.Length);
        // Checklist columns, tab-separated: exported name, byte count, SHA-256 and the stored
        // relative path. The third line belongs to the second attachment.
        Assert.Equal($"SCAN-2.pdf\t3\t{second.Sha256}\t{second.RelativePath}", list[2]);
        // The three copies plus the checklist, and nothing else.
        Assert.Equal(4, Directory.GetFiles(destination).Length);
    }

    [Fact]
    public void ExportOriginalAttachments_refuses_existing_targets_and_cleans_up_after_a_missing_source()
    {
        using var folder = new TempFolder();
        var paths = new AppDataPaths(folder.Data);
        var service = new PageExportService(paths);
        var kept = new AssetStore(paths).ImportImageBytes([1]);
        var page = new PageModel
        {
            Items =
            [
                CanvasItemModel.CreateAttachment(0, 0, kept.RelativePath, "a.png"),
                CanvasItemModel.CreateAttachment(0, 0, Path.Combine("assets", "gone.pdf"), "gone.pdf")
            ]
        };
        var existing = Directory.CreateDirectory(Path.Combine(folder.Root, "existing")).FullName;
        var destination = Path.Combine(folder.Root, "new");

        // An existing destination is refused even when it is empty.
        Assert.Throws<IOException>(() => service.ExportOriginalAttachments(page, existing));
        Assert.Throws<FileNotFoundException>(() => service.ExportOriginalAttachments(page, destination));
        Assert.False(Directory.Exists(destination));
        Assert.Equal(["data", "existing"], Directory.GetDirectories(folder.Root).Select(Path.GetFileName).Order());
    }
}

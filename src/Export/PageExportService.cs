/*
 * Exports a page model either as one Markdown, HTML or plain-text file, or as a new directory
 * holding copies of the page's image and attachment source files. Both export paths first write to
 * a temporary file or directory with a random name next to the destination. They check the written
 * bytes by SHA-256 and then move the result into place, and a finally block deletes whatever
 * temporary is left. Each renderer walks the items in the order Y, then X, then ZIndex. Text items
 * may carry Base64-encoded rich-text XAML, which is parsed and turned into HTML; on any failure
 * the renderer uses the plain content instead.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Noteboard.Core.Models;
using Noteboard.Core.Storage;

namespace Noteboard.Core.Export;

/// <summary>
/// Holds no state except the asset store, so each call renders and writes on its own.
/// </summary>
public sealed class PageExportService
{
    /// <summary>
    /// Maps an item's relative AssetPath to a file path, both when images are embedded as data URIs
    /// and when original files are copied.
    /// </summary>
    private readonly AssetStore _assets;

    public PageExportService(AppDataPaths paths)
    {
        _assets = new AssetStore(paths);
    }

    /// <summary>
    /// Creates the target directory, then renders the whole page in memory, so an unsupported
    /// format throws ArgumentOutOfRangeException after the directory exists but before any file is
    /// created. Returns the full output path, the byte count, the lowercase hex SHA-256 of the
    /// encoded content and the format name.
    /// </summary>
    public PageExportResult Export(PageModel page, string outputPath, PageExportFormat format)
    {
        outputPath = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        // The temporary file sits in the target's own directory, so the final File.Move stays on
        // one volume. The 32-hex-digit GUID suffix keeps concurrent exports from colliding.
        var temporaryPath = Path.Combine(Path.GetDirectoryName(outputPath)!, $".noteboard-export.tmp-{Guid.NewGuid():N}");
        var content = format switch
        {
            PageExportFormat.Markdown => RenderMarkdown(page),
            PageExportFormat.Html => RenderHtml(page),
            PageExportFormat.PlainText => RenderPlainText(page),
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
        // Encodes as UTF-8 without a byte order mark. The same array is written, hashed for the
        // check and hashed again for the result, so the reported length and hash match exactly
        // what was written.
        var bytes = new UTF8Encoding(false).GetBytes(content);
        try
        {
            // CreateNew fails rather than reuse an existing file. WriteThrough together with
            // Flush(true) pushes the bytes to the device before the read-back check.
            using (var target = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
            {
                target.Write(bytes, 0, bytes.Length);
                target.Flush(flushToDisk: true);
            }
            // Reads the file back and compares SHA-256 digests. On a mismatch it throws
            // IOException, and the finally block removes the temporary file, so any earlier output
            // file stays as it was.
            var writtenBytes = File.ReadAllBytes(temporaryPath);
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), SHA256.HashData(writtenBytes)))
            {
                throw new IOException("导出文件写入校验失败。");
            }
            // Replaces an existing output file in one move. After this succeeds the temporary path
            // no longer exists, so the cleanup below does nothing.
            File.Move(temporaryPath, outputPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
        return new PageExportResult(outputPath, bytes.LongLength,
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), format.ToString());
    }

    /// <summary>
    /// Copies only image and attachment items that have a non-blank AssetPath. Each copy is
    /// verified, then hashed again from the target, and a tab-separated checksum list goes next to
    /// the copies. The destination must not exist yet. Everything is built in a sibling temporary
    /// directory and moved into place at the end, so a failure on any item leaves no partial
    /// destination.
    /// </summary>
    public AttachmentExportResult ExportOriginalAttachments(PageModel page, string destinationRoot)
    {
        destinationRoot = Path.GetFullPath(destinationRoot);
        if (File.Exists(destinationRoot) || Directory.Exists(destinationRoot))
        {
            throw new IOException("附件导出目标必须是尚不存在的新目录，已拒绝覆盖。");
        }
        // A root path has no parent and so no place for the sibling temporary directory, so it is
        // refused with InvalidDataException.
        var parent = Directory.GetParent(destinationRoot)
            ?? throw new InvalidDataException("附件导出目标不能是磁盘根目录。");
        Directory.CreateDirectory(parent.FullName);
        var temporaryRoot = Path.Combine(parent.FullName, $".noteboard-attachments.tmp-{Guid.NewGuid():N}");
        // The header row ends with a bare newline, while each line added later uses AppendLine and
        // so ends with Environment.NewLine.
        var checksumList = new StringBuilder("文件名\t字节数\tSHA-256\t原工作区相对路径\n");
        // Names are compared case-insensitively, so names that differ only in case still get
        // distinct files. For example, Photo.png followed by photo.png gives Photo.png and
        // photo-2.png.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var count = 0;
        // Sum of the copied files' lengths, measured on the targets after copying.
        long bytes = 0;
        try
        {
            Directory.CreateDirectory(temporaryRoot);
            foreach (var item in page.Items.Where(item =>
                         item.Type is "image" or "attachment" && !string.IsNullOrWhiteSpace(item.AssetPath)))
            {
                // A missing source stops the whole export with FileNotFoundException instead of
                // skipping that item.
                var source = _assets.ResolveOwnedAsset(item.AssetPath!);
                if (!File.Exists(source)) throw new FileNotFoundException("页面引用的附件原文件不存在。", source);
                // Prefers the item's original file name and falls back to the stored file's name.
                // The name is cleaned before the duplicate check, so uniqueness is tested on the
                // final name.
                var safeName = UniqueFileName(
                    SanitizeFileName(item.OriginalFileName ?? Path.GetFileName(source)), names);
                var target = Path.Combine(temporaryRoot, safeName);
                CopyVerified(source, target);
                using (var stream = File.OpenRead(target))
                {
                    // This hash is taken from the copied target, so the list describes what was
                    // actually exported.
                    var hash = Convert.ToHexString(Hashing.Sha256(stream)).ToLowerInvariant();
                    var length = new FileInfo(target).Length;
                    checksumList.AppendLine($"{safeName}\t{length}\t{hash}\t{item.AssetPath}");
                    count++;
                    bytes += length;
                }
            }
            // Written last, so it lists only items already copied. It is not counted in count or
            // bytes.
            File.WriteAllText(Path.Combine(temporaryRoot, "附件校验清单.tsv"), checksumList.ToString(),
                new UTF8Encoding(false));
            // If destinationRoot appears in the meantime, Directory.Move throws and the finally
            // block deletes the temporary tree.
            Directory.Move(temporaryRoot, destinationRoot);
        }
        finally
        {
            // After a successful move the temporary directory is gone, so this cleanup acts only
            // after a failure.
            if (Directory.Exists(temporaryRoot)) Directory.Delete(temporaryRoot, recursive: true);
        }
        return new AttachmentExportResult(destinationRoot, count, bytes);
    }

    /// <summary>
    /// A text or icon item whose rich text parses is written as a raw HTML div inside the Markdown;
    /// otherwise it is written as its marker prefix plus plain content. Images are inlined as
    /// Base64 data URIs, tables as pipe tables and attachments as list lines. Other item types
    /// produce nothing.
    /// </summary>
    private string RenderMarkdown(PageModel page)
    {
        var output = new StringBuilder();
        output.AppendLine($"# {EscapeMarkdown(page.Title)}");
        AppendMetadataMarkdown(output, page);
        foreach (var item in OrderedItems(page))
        {
            switch (item.Type)
            {
                case "text":
                case "icon":
                    // RenderRichTextHtml returns null when the XAML is missing, too large or
                    // unparsable, which selects the plain Content branch.
                    if (RenderRichTextHtml(item) is { } richText)
                    {
                        output.AppendLine($"<div class=\"noteboard-rich\" style=\"{HtmlTextStyle(item)}\">{WebUtility.HtmlEncode(MarkerPrefix(item))}{richText}</div>");
                        output.AppendLine();
                    }
                    else
                    {
                        output.AppendLine($"{MarkerPrefix(item)}{item.Content}");
                        output.AppendLine();
                    }
                    break;
                case "table":
                    AppendMarkdownTable(output, item.TableCells);
                    break;
                // The when guard lets no case match an image without an AssetPath, so such an
                // image is skipped instead of failing inside ReadDataUri.
                case "image" when !string.IsNullOrWhiteSpace(item.AssetPath):
                    var dataUri = ReadDataUri(item.AssetPath);
                    output.AppendLine($"![{EscapeMarkdown(item.OriginalFileName ?? "图片")}]({dataUri})");
                    output.AppendLine();
                    break;
                case "attachment":
                    output.AppendLine($"- 附件：{EscapeMarkdown(item.OriginalFileName ?? item.Content)}");
                    break;
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// Builds a standalone HTML document with its CSS inline. All user text passes through
    /// HtmlEncode except rich-text output, which RenderXamlNode has already encoded at the
    /// text-node level.
    /// </summary>
    private string RenderHtml(PageModel page)
    {
        var output = new StringBuilder("<!doctype html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>"
            + WebUtility.HtmlEncode(page.Title) + "</title><style>body{font:16px/1.65 system-ui,'Microsoft YaHei',sans-serif;max-width:1100px;margin:40px auto;padding:0 24px;color:#172033}table{border-collapse:collapse;margin:16px 0}th,td{border:1px solid #ccd0dc;padding:8px 12px;text-align:left}img{max-width:100%;height:auto}.meta{color:#667085}.note{white-space:pre-wrap;margin:16px 0}</style></head><body>");
        output.Append($"<h1>{WebUtility.HtmlEncode(page.Title)}</h1>");
        output.Append("<div class=\"meta\">");
        if (page.RecordDate is { } date) output.Append($"日期：{date:yyyy-MM-dd}<br>");
        if (page.Tags.Count > 0) output.Append($"标签：{WebUtility.HtmlEncode(string.Join("、", page.Tags))}");
        output.Append("</div>");

        foreach (var item in OrderedItems(page))
        {
            switch (item.Type)
            {
                case "text":
                case "icon":
                    var richText = RenderRichTextHtml(item);
                    // Uses rich text when it is available. Otherwise the raw Content is encoded,
                    // and the .note class keeps its line breaks through white-space:pre-wrap.
                    output.Append("<div class=\"note\" style=\"" + HtmlTextStyle(item) + "\">" + WebUtility.HtmlEncode(MarkerPrefix(item)) + (richText ?? WebUtility.HtmlEncode(item.Content)) + "</div>");
                    break;
                case "table":
                    output.Append("<table>");
                    // Rows may have different lengths; each row writes only the cells it has.
                    for (var row = 0; row < item.TableCells.Count; row++)
                    {
                        output.Append("<tr>");
                        for (var column = 0; column < item.TableCells[row].Count; column++)
                        {
                            // Finds the merge region that covers this cell. The region's top-left
                            // cell gets rowspan and colspan, and every other cell inside it is
                            // skipped. For example, a merge at row 0, column 1 with RowSpan 2 and
                            // ColumnSpan 2 writes one th at (0,1) and skips (0,2), (1,1) and
                            // (1,2).
                            var merge = item.TableMerges.FirstOrDefault(candidate =>
                                row >= candidate.Row && row < candidate.Row + candidate.RowSpan
                                && column >= candidate.Column && column < candidate.Column + candidate.ColumnSpan);
                            if (merge is not null && (merge.Row != row || merge.Column != column)) continue;
                            // The first row is always written as header cells, which also makes
                            // them bold and gives them the header background in
                            // HtmlTableCellStyle.
                            var tag = row == 0 ? "th" : "td";
                            var span = merge is not null ? $" rowspan=\"{merge.RowSpan}\" colspan=\"{merge.ColumnSpan}\"" : "";
                            // Cell formats are keyed as "row:column". When there is no entry,
                            // cellFormat stays null and the item-level formatting applies.
                            item.TableCellFormats.TryGetValue($"{row}:{column}", out var cellFormat);
                            var cellStyle = HtmlTableCellStyle(item, cellFormat, row == 0);
                            output.Append($"<{tag}{span} style=\"{cellStyle}\">{WebUtility.HtmlEncode(item.TableCells[row][column])}</{tag}>");
                        }
                        output.Append("</tr>");
                    }
                    output.Append("</table>");
                    break;
                case "image" when !string.IsNullOrWhiteSpace(item.AssetPath):
                    output.Append($"<figure><img alt=\"{WebUtility.HtmlEncode(item.OriginalFileName ?? "图片")}\" src=\"{ReadDataUri(item.AssetPath)}\"></figure>");
                    break;
                case "attachment":
                    output.Append($"<p>📎 附件：{WebUtility.HtmlEncode(item.OriginalFileName ?? item.Content)}</p>");
                    break;
            }
        }
        output.Append("</body></html>");
        return output.ToString();
    }

    /// <summary>
    /// Ignores rich text and all formatting. Tables become tab-separated lines, and images and
    /// attachments become a bracketed label followed by a name. The rule under the title matches
    /// the title's UTF-16 length but is at least four characters long, so a 2-character title gets
    /// "====".
    /// </summary>
    private static string RenderPlainText(PageModel page)
    {
        var output = new StringBuilder();
        output.AppendLine(page.Title);
        output.AppendLine(new string('=', Math.Max(4, page.Title.Length)));
        if (page.RecordDate is { } date) output.AppendLine($"日期：{date:yyyy-MM-dd}");
        if (page.Tags.Count > 0) output.AppendLine($"标签：{string.Join("、", page.Tags)}");
        output.AppendLine();
        foreach (var item in OrderedItems(page))
        {
            switch (item.Type)
            {
                case "text":
                case "icon":
                    output.AppendLine($"{MarkerPrefix(item)}{item.Content}");
                    output.AppendLine();
                    break;
                case "table":
                    foreach (var row in item.TableCells) output.AppendLine(string.Join('\t', row));
                    output.AppendLine();
                    break;
                case "image":
                    output.AppendLine($"[图片] {item.OriginalFileName ?? item.AssetPath}");
                    break;
                case "attachment":
                    output.AppendLine($"[附件] {item.OriginalFileName ?? item.Content}");
                    break;
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// Reads the whole file into memory and Base64-encodes it. The MIME type comes only from the
    /// file extension, matched case-insensitively; unknown extensions are labelled
    /// application/octet-stream.
    /// </summary>
    private string ReadDataUri(string relativePath)
    {
        var path = _assets.ResolveOwnedAsset(relativePath);
        var mime = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            _ => "application/octet-stream"
        };
        return $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(path))}";
    }

    /// <summary>
    /// Sets the reading order for all three formats: top to bottom by Y, then left to right by X,
    /// then by ZIndex. OrderBy is stable, so exact ties keep the page's list order.
    /// </summary>
    private static IEnumerable<CanvasItemModel> OrderedItems(PageModel page) =>
        page.Items.OrderBy(item => item.Y).ThenBy(item => item.X).ThenBy(item => item.ZIndex);

    /// <summary>
    /// A blank marker always gives no prefix, even when IsCompleted is true. The flag or either of
    /// the two task markers gives a checkbox, which is checked when IsCompleted is set or the
    /// marker is "完成". Any other marker is shown in brackets.
    /// </summary>
    private static string MarkerPrefix(CanvasItemModel item)
    {
        if (string.IsNullOrWhiteSpace(item.Marker)) return "";
        if (item.Marker is "待办" or "完成" || item.IsCompleted)
        {
            return item.IsCompleted || item.Marker == "完成" ? "[x] " : "[ ] ";
        }
        return $"[{item.Marker}] ";
    }

    /// <summary>
    /// Clamps the font size to 10–96 and prints it with invariant culture and at most two decimals,
    /// so 14.5 gives font-size:14.5px and 120 gives 96px in any locale. Underline and strikethrough
    /// share one text-decoration value. Colors are added only when CssColor accepts them, and
    /// alignment only for the four CSS keywords.
    /// </summary>
    private static string HtmlTextStyle(CanvasItemModel item)
    {
        var parts = new List<string>
        {
            $"font-size:{Math.Clamp(item.FontSize, 10, 96).ToString("0.##", CultureInfo.InvariantCulture)}px"
        };
        if (item.IsBold) parts.Add("font-weight:700");
        if (item.IsItalic) parts.Add("font-style:italic");
        var decorations = new List<string>();
        if (item.IsUnderline) decorations.Add("underline");
        if (item.IsStrikethrough) decorations.Add("line-through");
        if (decorations.Count > 0) parts.Add("text-decoration:" + string.Join(' ', decorations));
        if (CssColor(item.Foreground) is { } fg) parts.Add("color:" + fg);
        if (CssColor(item.Highlight) is { } bg) parts.Add("background-color:" + bg);
        var alignment = item.TextAlignment?.ToLowerInvariant();
        if (alignment is "left" or "center" or "right" or "justify") parts.Add("text-align:" + alignment);
        return string.Join(';', parts);
    }

    /// <summary>
    /// Each property uses the cell's own format when it is set and falls back to the item's. Header
    /// cells are always bold. A cell background wins; otherwise header cells use
    /// TableHeaderBackground and body cells use TableCellBackground.
    /// </summary>
    private static string HtmlTableCellStyle(CanvasItemModel item, TableCellFormat? cell, bool header)
    {
        var parts = new List<string>
        {
            $"font-size:{Math.Clamp(cell?.FontSize ?? item.FontSize, 10, 96).ToString("0.##", CultureInfo.InvariantCulture)}px"
        };
        if ((cell?.IsBold ?? item.IsBold) || header) parts.Add("font-weight:700");
        if (cell?.IsItalic ?? item.IsItalic) parts.Add("font-style:italic");
        var decorations = new List<string>();
        if (cell?.IsUnderline ?? item.IsUnderline) decorations.Add("underline");
        if (cell?.IsStrikethrough ?? item.IsStrikethrough) decorations.Add("line-through");
        if (decorations.Count > 0) parts.Add("text-decoration:" + string.Join(' ', decorations));
        if (CssColor(cell?.Foreground ?? item.Foreground) is { } fg) parts.Add("color:" + fg);
        var background = cell?.Background;
        background ??= header ? item.TableHeaderBackground : item.TableCellBackground;
        if (CssColor(background) is { } bg) parts.Add("background-color:" + bg);
        var alignment = (cell?.TextAlignment ?? item.TextAlignment)?.ToLowerInvariant();
        if (alignment is "left" or "center" or "right" or "justify") parts.Add("text-align:" + alignment);
        return string.Join(';', parts);
    }

    /// <summary>
    /// Accepts only #RRGGBB or #AARRGGBB hex after trimming. The nine-character form drops its
    /// alpha pair, so "#80FF0000" becomes "#FF0000". Blank values, "transparent" and every other
    /// form, including named colors, return null so that the property is left out.
    /// </summary>
    private static string? CssColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "transparent") return null;
        var trimmed = value.Trim();
        return (trimmed.Length == 9 && trimmed[0] == '#' && trimmed[1..].All(Uri.IsHexDigit))
            ? "#" + trimmed[3..]
            : trimmed.Length == 7 && trimmed[0] == '#' && trimmed[1..].All(Uri.IsHexDigit)
                ? trimmed
                : null;
    }

    /// <summary>
    /// RichTextXaml holds Base64-encoded XML, and decoded data over 8 MiB is ignored. The reader
    /// prohibits DTDs, uses no resolver and skips comments and processing instructions. Any
    /// exception from decoding, parsing or rendering is caught and reported as null, so callers
    /// fall back to plain Content.
    /// </summary>
    private static string? RenderRichTextHtml(CanvasItemModel item)
    {
        if (string.IsNullOrWhiteSpace(item.RichTextXaml)) return null;
        try
        {
            var bytes = Convert.FromBase64String(item.RichTextXaml);
            if (bytes.Length > 8 * 1024 * 1024) return null;
            using var stream = new MemoryStream(bytes, writable: false);
            using var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            });
            var document = XDocument.Load(reader, LoadOptions.None);
            return document.Root is null ? null : RenderXamlNode(document.Root);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Renders the children first: text nodes are HTML-encoded and other node kinds are dropped.
    /// The result is wrapped in a span when the element has inline styling, and known local names
    /// are mapped to HTML, with unknown elements passed through. List and ListItem wrap the bare
    /// children, so their own inline style attributes are not applied.
    /// </summary>
    private static string RenderXamlNode(XElement element)
    {
        var localName = element.Name.LocalName;
        var children = string.Concat(element.Nodes().Select(node => node switch
        {
            XElement child => RenderXamlNode(child),
            XText text => WebUtility.HtmlEncode(text.Value),
            _ => ""
        }));
        var style = XamlInlineStyle(element);
        var rendered = string.IsNullOrEmpty(style) ? children : $"<span style=\"{style}\">{children}</span>";
        return localName switch
        {
            "FlowDocument" or "Section" or "Span" or "Run" => rendered,
            "Paragraph" => $"<p style=\"{XamlParagraphStyle(element)}\">{rendered}</p>",
            "Bold" => "<strong>" + rendered + "</strong>",
            "Italic" => "<em>" + rendered + "</em>",
            "Underline" => "<u>" + rendered + "</u>",
            "LineBreak" => "<br>",
            "List" => string.Equals(AttributeValue(element, "MarkerStyle"), "Decimal", StringComparison.OrdinalIgnoreCase)
                ? "<ol>" + children + "</ol>" : "<ul>" + children + "</ul>",
            "ListItem" => "<li>" + children + "</li>",
            _ => rendered
        };
    }

    /// <summary>
    /// Bold and SemiBold both map to weight 700. FontSize is parsed with invariant culture and
    /// clamped to 6–256. Decorations are matched by substring, so a value containing both Underline
    /// and Strikethrough gives "underline line-through", and Baseline is also drawn as
    /// line-through.
    /// </summary>
    private static string XamlInlineStyle(XElement element)
    {
        var styles = new List<string>();
        var weight = AttributeValue(element, "FontWeight");
        if (string.Equals(weight, "Bold", StringComparison.OrdinalIgnoreCase) || string.Equals(weight, "SemiBold", StringComparison.OrdinalIgnoreCase))
        {
            styles.Add("font-weight:700");
        }
        if (string.Equals(AttributeValue(element, "FontStyle"), "Italic", StringComparison.OrdinalIgnoreCase))
        {
            styles.Add("font-style:italic");
        }
        if (double.TryParse(AttributeValue(element, "FontSize"), NumberStyles.Float, CultureInfo.InvariantCulture, out var fontSize))
        {
            styles.Add($"font-size:{Math.Clamp(fontSize, 6, 256).ToString("0.##", CultureInfo.InvariantCulture)}px");
        }
        if (CssColor(AttributeValue(element, "Foreground")) is { } foreground) styles.Add("color:" + foreground);
        if (CssColor(AttributeValue(element, "Background")) is { } background) styles.Add("background-color:" + background);
        var decorations = AttributeValue(element, "TextDecorations") ?? "";
        var htmlDecorations = new List<string>();
        if (decorations.Contains("Underline", StringComparison.OrdinalIgnoreCase)) htmlDecorations.Add("underline");
        if (decorations.Contains("Strikethrough", StringComparison.OrdinalIgnoreCase) || decorations.Contains("Baseline", StringComparison.OrdinalIgnoreCase)) htmlDecorations.Add("line-through");
        if (htmlDecorations.Count > 0) styles.Add("text-decoration:" + string.Join(' ', htmlDecorations));
        return string.Join(';', styles);
    }

    private static string XamlParagraphStyle(XElement element)
    {
        var alignment = AttributeValue(element, "TextAlignment")?.ToLowerInvariant();
        return alignment is "left" or "center" or "right" or "justify" ? "text-align:" + alignment : "";
    }

    /// <summary>
    /// Matches on local name only, ignoring any namespace. The first matching attribute wins, and
    /// null means the attribute is absent.
    /// </summary>
    private static string? AttributeValue(XElement element, string localName) =>
        element.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == localName)?.Value;

    /// <summary>
    /// Writes the date and tags as list items and always ends with a blank line, even when both are
    /// missing.
    /// </summary>
    private static void AppendMetadataMarkdown(StringBuilder output, PageModel page)
    {
        if (page.RecordDate is { } date) output.AppendLine($"- 日期：{date:yyyy-MM-dd}");
        if (page.Tags.Count > 0)
        {
            output.AppendLine($"- 标签：{string.Join("、", page.Tags.Select(EscapeMarkdown))}");
        }
        output.AppendLine();
    }

    /// <summary>
    /// Pads each row with empty cells up to the widest row, because pipe tables need equal column
    /// counts, and always treats the first row as the header. For example, rows of 2 and 3 cells
    /// give three columns, with the first row padded. Merges and cell formats are not shown, and an
    /// empty table writes nothing.
    /// </summary>
    private static void AppendMarkdownTable(StringBuilder output, IReadOnlyList<List<string>> rows)
    {
        if (rows.Count == 0) return;
        var columns = rows.Max(row => row.Count);
        var normalized = rows.Select(row =>
        {
            var copy = row.Select(EscapeMarkdownCell).ToList();
            while (copy.Count < columns) copy.Add("");
            return copy;
        }).ToList();
        output.AppendLine($"| {string.Join(" | ", normalized[0])} |");
        output.AppendLine($"| {string.Join(" | ", Enumerable.Repeat("---", columns))} |");
        foreach (var row in normalized.Skip(1)) output.AppendLine($"| {string.Join(" | ", row)} |");
        output.AppendLine();
    }

    /// <summary>
    /// Backslashes are escaped before #, so the backslashes added for # are not doubled again. Null
    /// becomes an empty string.
    /// </summary>
    private static string EscapeMarkdown(string value) => (value ?? "").Replace("\\", "\\\\").Replace("#", "\\#");
    /// <summary>
    /// Also escapes | and flattens line breaks, so a cell never splits its table row. For example,
    /// "a\r\nb" becomes "a &lt;br&gt;b".
    /// </summary>
    private static string EscapeMarkdownCell(string value) => value.Replace("\\", "\\\\").Replace("|", "\\|")
        .Replace("\r", " ").Replace("\n", "<br>");

    /// <summary>
    /// Hashes the source, copies it through a second read, then hashes the target and compares; a
    /// mismatch throws IOException. CreateNew refuses to overwrite an existing file. A target left
    /// behind after a mismatch is removed when the caller deletes its temporary directory.
    /// </summary>
    private static void CopyVerified(string source, string target)
    {
        byte[] sourceHash;
        using (var input = File.OpenRead(source)) sourceHash = Hashing.Sha256(input);
        using (var input = File.OpenRead(source))
        using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536,
                   FileOptions.WriteThrough))
        {
            input.CopyTo(output);
            output.Flush(flushToDisk: true);
        }
        using var targetStream = File.OpenRead(target);
        if (!CryptographicOperations.FixedTimeEquals(sourceHash, Hashing.Sha256(targetStream)))
        {
            throw new IOException("附件原文件复制校验失败。");
        }
    }

    /// <summary>
    /// Records and returns the name if it is unused. Otherwise it tries stem-2, stem-3 and so on
    /// while keeping the extension, so report.pdf taken twice gives report-2.pdf and then
    /// report-3.pdf.
    /// </summary>
    private static string UniqueFileName(string name, ISet<string> used)
    {
        if (used.Add(name)) return name;
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var index = 2; ; index++)
        {
            var candidate = $"{stem}-{index}{extension}";
            if (used.Add(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Removes any directory part, then replaces each character that is invalid in a file name on
    /// the current platform with an underscore. A blank result falls back to a fixed default name.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var name = Path.GetFileName(value);
        foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
        return string.IsNullOrWhiteSpace(name) ? "附件.bin" : name;
    }
}

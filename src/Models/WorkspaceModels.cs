/*
 * Plain data classes that are saved as JSON and describe a workspace. The index holds notebooks,
 * each notebook holds sections, and each section holds PageMetadata summaries, while the full
 * content of a page lives in a separate PageModel with its canvas items. PageMetadata is built
 * from a PageModel by copying its id, title, time, record date and tags, so the two must be kept
 * in step by whoever saves them. CreateDefault builds a first notebook, section and page and
 * selects all three. Every id comes from IdFactory.NewId.
 */
using System.Text.Json.Serialization;

namespace Noteboard.Core.Models;

public sealed class WorkspaceIndex
{
	public int SchemaVersion { get; set; } = 1;

	public string ProductVersion { get; set; } = "1.3.7";

	public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

	public double SidebarWidth { get; set; } = 320;

	public string DefaultCanvasBackground { get; set; } = "#FFFAFAFC";

	public string DefaultCanvasBackgroundPattern { get; set; } = "blank";

	public string DefaultCanvasPatternColor { get; set; } = "";

	public double DefaultCanvasPatternSpacing { get; set; } = 24;

	public double DefaultCanvasPatternOpacity { get; set; } = 0.55;

	public List<NotebookModel> Notebooks { get; set; } = [];

	public List<DeletedPageRecord> DeletedPages { get; set; } = [];

	/// <summary>
	/// These three ids refer by Id to objects in Notebooks; CreateDefault sets them to the
	/// notebook, section and page it creates.
	/// </summary>
	public string? SelectedNotebookId { get; set; }

	public string? SelectedSectionId { get; set; }

	public string? SelectedPageId { get; set; }

	/// <summary>
	/// Returns the page apart from the index because the index stores only its PageMetadata, so the
	/// caller must save the page itself, as WorkspaceStore.Initialize does.
	/// </summary>
	public static (WorkspaceIndex Index, PageModel Page) CreateDefault()
	{
		// DateTime.Today is the local date, so the title, tags, text and section name follow the
		// machine's clock, not UTC.
		var today = DateOnly.FromDateTime(DateTime.Today);
		var page = new PageModel
		{
			Title = $"{today:yyyy年MM月dd日} 记录",
			RecordDate = today,
			Tags = ["每日记录", $"日期:{today:yyyy-MM-dd}"],
			Items =
			[
				CanvasItemModel.CreateText(
					180,
					150,
					$"{today:yyyy年MM月dd日 dddd}\n\n欢迎使用 Noteboard / 无界笔记。\n在画布任意空白位置单击即可继续书写。"),
				CanvasItemModel.CreateIcon(760, 150, "🌌"),
				CanvasItemModel.CreateTable(180, 430)
			]
		};
		var section = new SectionModel
		{
			Name = $"{today:yyyy年MM月}",
			Pages = [new PageMetadata(page)]
		};
		var notebook = new NotebookModel
		{
			Name = "每日记录",
			Sections = [section]
		};
		var index = new WorkspaceIndex
		{
			SelectedNotebookId = notebook.Id,
			SelectedSectionId = section.Id,
			SelectedPageId = page.Id,
			Notebooks = [notebook]
		};
		return (index, page);
	}
}

/// <summary>
/// Pairs a removed page's metadata with a notebook id, a section id and an integer index; DeletedAt
/// defaults to construction time in UTC.
/// </summary>
public sealed class DeletedPageRecord
{
	public string NotebookId { get; set; } = "";

	public string SectionId { get; set; } = "";

	public int PageIndex { get; set; }

	public DateTimeOffset DeletedAt { get; set; } = DateTimeOffset.UtcNow;

	public PageMetadata Page { get; set; } = new();
}

public sealed class NotebookModel
{
	public string Id { get; set; } = IdFactory.NewId();

	public string Name { get; set; } = "新笔记本";

	public List<SectionModel> Sections { get; set; } = [];

	public override string ToString() => Name;
}

public sealed class SectionModel
{
	public string Id { get; set; } = IdFactory.NewId();

	public string Name { get; set; } = "新分区";

	public List<PageMetadata> Pages { get; set; } = [];

	public override string ToString() => Name;
}

public sealed class PageMetadata
{
	/// <summary>
	/// With two public constructors and none marked for JSON, System.Text.Json builds instances
	/// through this parameterless one.
	/// </summary>
	public PageMetadata()
	{
	}

	public PageMetadata(PageModel page)
	{
		Id = page.Id;
		Title = page.Title;
		UpdatedAt = page.UpdatedAt;
		RecordDate = page.RecordDate;
		// ToList copies the tags, so later changes to the page's list do not reach this metadata.
		Tags = page.Tags.ToList();
	}

	/// <summary>
	/// The generated default id is replaced when the copy constructor runs.
	/// </summary>
	public string Id { get; set; } = IdFactory.NewId();

	public string Title { get; set; } = "新页面";

	public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

	public DateOnly? RecordDate { get; set; }

	public List<string> Tags { get; set; } = [];

	public override string ToString() => Title;
}

public sealed class PageModel
{
	public int SchemaVersion { get; set; } = 1;

	public string Id { get; set; } = IdFactory.NewId();

	public string Title { get; set; } = "新页面";

	public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

	public DateOnly? RecordDate { get; set; }

	public double ViewOffsetX { get; set; }

	public double ViewOffsetY { get; set; }

	public double ViewScale { get; set; } = 1;

	public string CanvasBackground { get; set; } = "#FFFAFAFC";

	public string CanvasBackgroundPattern { get; set; } = "blank";

	public string CanvasPatternColor { get; set; } = "";

	public double CanvasPatternSpacing { get; set; } = 24;

	public double CanvasPatternOpacity { get; set; } = 0.55;

	public List<string> Tags { get; set; } = [];

	public List<CanvasItemModel> Items { get; set; } = [];
}

/// <summary>
/// One class serves every item kind: Type decides which members matter, such as the Table* members
/// for "table" or AssetPath and OriginalFileName for "attachment".
/// </summary>
public sealed class CanvasItemModel
{
	public string Id { get; set; } = IdFactory.NewId();

	public string Type { get; set; } = "text";

	public double X { get; set; }

	public double Y { get; set; }

	public double Width { get; set; } = 360;

	public double Height { get; set; } = 220;

	public int ZIndex { get; set; }

	public string Content { get; set; } = "";

	public string? AssetPath { get; set; }

	public string? OriginalFileName { get; set; }

	public double FontSize { get; set; } = 18;

	public string Foreground { get; set; } = "#172033";

	public string Background { get; set; } = "#FFFFFFFF";

	public string Highlight { get; set; } = "#00FFFFFF";

	public string TextAlignment { get; set; } = "left";

	public bool IsBold { get; set; }

	public bool IsItalic { get; set; }

	public bool IsUnderline { get; set; }

	public bool IsStrikethrough { get; set; }

	public string? RichTextXaml { get; set; }

	public bool IsCompleted { get; set; }

	public string Marker { get; set; } = "";

	public string TableBorderColor { get; set; } = "#FFD2D5E0";

	public string TableHeaderBackground { get; set; } = "#FFF1F2FA";

	public string TableCellBackground { get; set; } = "#FFFFFFFF";

	/// <summary>
	/// Rows of cell strings; CreateTable fills three rows of three cells.
	/// </summary>
	public List<List<string>> TableCells { get; set; } = [];

	public List<double> TableColumnWidths { get; set; } = [];

	public List<double> TableRowHeights { get; set; } = [];

	/// <summary>
	/// Each merge names a starting cell by Row and Column; a span of 1 covers only that cell.
	/// </summary>
	public List<TableCellMerge> TableMerges { get; set; } = [];

	public Dictionary<string, TableCellFormat> TableCellFormats { get; set; } = [];

	/// <summary>
	/// Computed from Type and left out of the JSON; any Type not listed falls to the last label.
	/// </summary>
	[JsonIgnore]
	public string DisplayType => Type switch
	{
		"text" => "文本",
		"table" => "表格",
		"image" => "图片",
		"icon" => "图标",
		"attachment" => "附件",
		_ => "素材"
	};

	/// <summary>
	/// Each factory overrides the default 360 by 220 size and sets its own Type and Content.
	/// </summary>
	public static CanvasItemModel CreateText(double x, double y, string content = "") => new()
	{
		Type = "text",
		X = x,
		Y = y,
		Width = 430,
		Height = 140,
		Content = content,
		Background = "#00FFFFFF"
	};

	public static CanvasItemModel CreateIcon(double x, double y, string icon = "⭐") => new()
	{
		Type = "icon",
		X = x,
		Y = y,
		Width = 180,
		Height = 180,
		Content = icon,
		FontSize = 72,
		Background = "#00FFFFFF"
	};

	public static CanvasItemModel CreateTable(double x, double y) => new()
	{
		Type = "table",
		X = x,
		Y = y,
		Width = 520,
		Height = 280,
		Background = "#00FFFFFF",
		TableCells =
		[
			["项目", "负责人", "状态"],
			["无限画布", "我", "进行中"],
			["自动保存", "我", "已启用"]
		]
	};

	/// <summary>
	/// Content also gets the file name, so the item has text to show beside its stored path.
	/// </summary>
	public static CanvasItemModel CreateAttachment(
		double x,
		double y,
		string relativePath,
		string originalFileName) => new()
	{
		Type = "attachment",
		X = x,
		Y = y,
		Width = 320,
		Height = 72,
		AssetPath = relativePath,
		OriginalFileName = originalFileName,
		Content = originalFileName,
		Background = "#00FFFFFF"
	};
}

public sealed class TableCellMerge
{
	public int Row { get; set; }

	public int Column { get; set; }

	public int RowSpan { get; set; } = 1;

	public int ColumnSpan { get; set; } = 1;
}

/// <summary>
/// Every member is nullable, so a format can hold only some settings.
/// </summary>
public sealed class TableCellFormat
{
	public double? FontSize { get; set; }

	public bool? IsBold { get; set; }

	public bool? IsItalic { get; set; }

	public bool? IsUnderline { get; set; }

	public bool? IsStrikethrough { get; set; }

	public string? Foreground { get; set; }

	public string? Background { get; set; }

	public string? TextAlignment { get; set; }
}

public static class IdFactory
{
	/// <summary>
	/// The "N" format gives 32 hex digits with no hyphens.
	/// </summary>
	public static string NewId() => Guid.NewGuid().ToString("N");
}

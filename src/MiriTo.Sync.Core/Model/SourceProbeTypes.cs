/*
 * Describes a first look at a workbook before any mapping exists: WorkbookProbe lists the sheets,
 * the chosen sheet, its header row and its data row count, and each ColumnInfo carries sample
 * values and a suggested role.
 */
namespace MiriTo.Sync.Core.Model;

public sealed class ColumnInfo
{
    /// <summary>
    /// This index counts from 0, while the row numbers in these models count from 1.
    /// </summary>
    public int Index { get; init; }                         // 0-based
    public string Letter { get; init; } = "";
    public string Header { get; init; } = "";
    public List<string> Samples { get; init; } = [];
    public ColumnRole Suggested { get; init; }
    public bool LooksConfidential { get; init; }            // stock / reserved / qty
    public bool IsBlank { get; init; }                      // padding past the last named column
}

public sealed class WorkbookProbe
{
    public string FullPath { get; init; } = "";
    public List<string> Sheets { get; init; } = [];
    public string Sheet { get; init; } = "";
    public int HeaderRow { get; init; }                     // 1-based
    public List<ColumnInfo> Columns { get; init; } = [];
    public int DataRows { get; init; }
}

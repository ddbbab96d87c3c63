/*
 * Holds one parsed supplier price list: a SourceFile records the file's path, hash, modification
 * time, the sheet and header row read and the header signature, plus the SourceRow list and
 * per-row SourceWarning entries. Each SourceRow keeps one data row's code, prices, stock and
 * supplier fields.
 */
namespace MiriTo.Sync.Core.Model;

public sealed class SourceRow
{
    public int RowNumber { get; init; }                     // 1-based within data
    public string Code { get; init; } = "";                 // col A, verbatim minus whitespace
    public string? Description { get; init; }
    public decimal?[] Prices { get; init; } = new decimal?[4]; // P1 at index 0
    public decimal? Stock { get; init; }
    public string? Barcode { get; init; }
    public string? SupplierCode { get; init; }              // col E
    public string? Category { get; init; }                  // supplier's
    public string? Brand { get; init; }                     // supplier's
    public string? Unit { get; init; }                      // col O, display only
    public string? ImageLinks { get; init; }                // col P.1; live export, empty in the sample

    /// <summary>
    /// Maps Price1 through Price4 to Prices[0] through Prices[3]. Any other role gives null instead
    /// of throwing, as does an empty cell. A Prices array set shorter than four throws for the
    /// missing slots.
    /// </summary>
    public decimal? Price(ColumnRole role) => role switch
    {
        ColumnRole.Price1 => Prices[0],
        ColumnRole.Price2 => Prices[1],
        ColumnRole.Price3 => Prices[2],
        ColumnRole.Price4 => Prices[3],
        _ => null,
    };
}

public sealed class SourceWarning
{
    public int RowNumber { get; init; }
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed class SourceFile
{
    public string FullPath { get; init; } = "";
    public string FileName => Path.GetFileName(FullPath);
    public string Sha256 { get; init; } = "";
    public DateTimeOffset Modified { get; init; }
    public string Sheet { get; init; } = "";
    public int HeaderRow { get; init; }                     // 1-based
    public string HeaderSignature { get; init; } = "";      // lowercase headers joined
    public List<SourceRow> Rows { get; init; } = [];
    public List<SourceWarning> Warnings { get; init; } = [];
}

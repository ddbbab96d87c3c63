using System.Text.Json.Nodes;

namespace MiriTo.Sync.Core.Planning;

/// <summary>
/// What to change on an existing product. A field left null means "leave the store's value
/// alone" - an empty workbook cell is not a request to wipe the store.
/// </summary>
public sealed class ProductChanges
{
    public string? Name { get; set; }
    public string? RegularPrice { get; set; }
    public string? SalePrice { get; set; }
    /// <summary>
    /// Nullable so that a stock of zero is a real value, separate from leaving stock alone.
    /// </summary>
    public int? StockQuantity { get; set; }
    public string? Status { get; set; }
    public List<long>? CategoryIds { get; set; }
    public List<long>? BrandIds { get; set; }
}

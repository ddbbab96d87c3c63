using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.App.ViewModels;

/// <summary>A catalogue product loaded from the server, as a <b>read-only</b> row (edits go through the editor).
/// Flat row for the DataGrid; the category and brand text come from the functions passed in.</summary>
public sealed class ProductRow : ObservableObject
{
    /// <summary>
    /// Category and brand text are computed on every read, so Changed() picks up new option lists
    /// as well as item edits.
    /// </summary>
    private readonly Func<StoreItem, string> _cats, _brands;
    public StoreItem Item { get; }

    public ProductRow(StoreItem item, string code, Func<StoreItem, string> cats, Func<StoreItem, string> brands)
    { Item = item; Code = code; _cats = cats; _brands = brands; }

    public long Id => Item.Id;
    public string Name => Item.Name;
    public string Sku => Item.Sku;
    public string Type => Item.Type;
    public string Status => Item.Status;
    public string Price => Item.RegularPrice;
    public string Sale => Item.SalePrice;
    /// <summary>
    /// Managed stock shows the quantity (blank when null). Otherwise it shows the stock status
    /// text.
    /// </summary>
    public string Stock => Item.ManageStock ? (Item.StockQuantity?.ToString() ?? "") : Item.StockStatus;
    public string Categories => _cats(Item);
    public string Brand => _brands(Item);
    /// <summary>The linked file code, passed in when the row is created.</summary>
    public string Code { get; }
    public bool IsVariation => Item.Type == "variation";

    /// <summary>Raises PropertyChanged for all columns (<c>""</c>).</summary>
    public void Changed() => OnPropertyChanged(string.Empty);
}

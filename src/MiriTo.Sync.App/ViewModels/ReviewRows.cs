/*
 * View-model rows that wrap core sync objects so grids can bind to them as plain display strings.
 * ChangeRow turns a PlannedChange into localised text for stock, price, sale price, percentage
 * change, match method and hold reasons, and writes its selection straight back to the planned
 * change. FileRow wraps a source-file row with editable category, price and brand choices, and
 * reports real edits through its Edited callback unless Quiet is set. ImageRow, WebRow and
 * SuggestionRow present image fills, store items and match suggestions in the same read-only
 * style.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;

namespace MiriTo.Sync.App.ViewModels;

public sealed class ChangeRow : ObservableObject
{
    public PlannedChange Planned { get; }
    public ChangeRow(PlannedChange c) { Planned = c; }
    /// <summary>
    /// The tick is stored on the PlannedChange itself, so it survives rebuilding the row; there is
    /// no backing field, so the change notice is raised by hand.
    /// </summary>
    public bool Selected { get => Planned.Selected; set { Planned.Selected = value; OnPropertyChanged(nameof(Selected)); } }
    public string Code => Planned.Row.Code;
    public string Sku => Planned.Item.Sku;
    public string Barcode => Planned.Row.Barcode ?? "";
    public string Name => Planned.Item.Name;
    public string Category => Planned.Row.Category ?? "";
    // "not tracked" is turned into the localised text
    static string Tracked(string v) => v == "not tracked" ? Loc.I["Review.NotTracked"] : v;
    /// <summary>
    /// The arrow form is used only when the plan changes stock; both sides pass through Tracked, so
    /// "not tracked" shows localised on either side.
    /// </summary>
    public string Stock => Planned.ChangesStock ? Tracked(Planned.StockBefore) + " → " + Tracked(Planned.StockAfter) : Tracked(Planned.StockBefore);
    /// <summary>
    /// The arrow appears only when Set holds a regular_price key, for example "10.00 → 12.50";
    /// otherwise only the current price shows.
    /// </summary>
    public string Price => Planned.Set.ContainsKey("regular_price") ? Planned.PriceBefore + " → " + Planned.PriceAfter : Planned.PriceBefore;
    // Sale price: in the table, live (old) → to be written (new). A missing old or new value shows as "—".
    public string Sale {
        get
        {
            // With no sale_price key in Set, the sale price is not being written, so the live
            // value (or empty) is shown without "—".
            if (!Planned.Set.TryGetValue("sale_price", out var sv)) return Planned.Item.SalePrice.Length > 0 ? Planned.Item.SalePrice : "";
            var before = Planned.Item.SalePrice.Length > 0 ? Planned.Item.SalePrice : "—";
            // A non-string or empty new value shows as "—", so clearing a sale reads as "5.00 →
            // —".
            var after = sv is string s && s.Length > 0 ? s : "—";
            return before + " → " + after;
        }
    }
    // Percentage change against the live price
    public string Change
    {
        get
        {
            // Empty when the live price is missing, zero or negative, or when no regular_price is
            // being set. Example: 10 → 12.5 gives 2.5 / 10 * 100 = 25, shown as "+25.0%"; 10 → 9
            // gives "-10.0%"; an unchanged price gives "0%".
            var before = Norm.ParsePrice(Planned.Item.RegularPrice);
            decimal? after = Planned.Set.TryGetValue("regular_price", out var v) ? Norm.ParsePrice((string?)v) : null;
            if (before is not > 0 || after is null) return "";
            return ((after.Value - before.Value) / before.Value * 100).ToString("+0.0;-0.0;0") + "%";
        }
    }
    public string Rule => Planned.RuleName;
    /// <summary>
    /// The new-link label is added when LinkCode is set, meaning this match also records a link.
    /// </summary>
    public string By => MatchLabel(Planned.MatchedBy) + (Planned.LinkCode != null ? " " + Loc.I["Match.NewLink"] : "");
    /// <summary>
    /// Known match descriptions map to localised labels; any other text is shown unchanged.
    /// </summary>
    public static string MatchLabel(string by) => by switch
    {
        "Stored link" => Loc.I["Match.Stored"],
        "Supplier code = SKU" => Loc.I["Match.SupplierSku"],
        "Code = SKU" => Loc.I["Match.CodeSku"],
        "Barcode" => Loc.I["Match.Barcode"],
        "Manual link" => Loc.I["Match.Manual"],
        _ => by,
    };
    /// <summary>
    /// Gives one localised message per hold, joined by spaces; PriceJump reuses Change for its
    /// percentage, and an unlisted reason falls back to its Detail text.
    /// </summary>
    public string Holds => string.Join(" ", Planned.Holds.Select(h => h.Reason switch
    {
        HoldReason.ZeroPrice => Loc.I["Hold.ZeroPrice"],
        HoldReason.PriceJump => Loc.F("Hold.PriceJump", Change, Planned.PriceBefore, Planned.PriceAfter),
        HoldReason.NegativeStock => Loc.F("Hold.NegativeStock", Planned.Row.Stock?.ToString("0.##") ?? ""),
        HoldReason.Duplicate => Loc.I["Hold.Duplicate"],
        HoldReason.SaleJump => Loc.F("Hold.SaleJump", Percent(Planned.SaleBefore, Planned.SaleAfter), Planned.SaleBefore, Planned.SaleAfter),
        HoldReason.SaleNotLower => Loc.F("Hold.SaleNotLower", Planned.SaleAfter, Planned.PriceAfter),
        HoldReason.BadStock => Loc.F("Hold.BadStock", Planned.Row.Stock?.ToString("0.##") ?? ""),
        _ => h.Detail,
    }));
    static string Percent(string before, string after)
    {
        // Same sign-aware format as Change, but worked from the sale texts; empty unless before
        // parses to a positive number and after parses at all.
        return Norm.ParsePrice(before) is > 0 and var b && Norm.ParsePrice(after) is { } a ? ((a - b) / b * 100).ToString("+0.0;-0.0;0") + "%" : "";
    }
    public bool IsHeld => Planned.IsHeld;
    public bool HasStock => Planned.ChangesStock;
    public bool HasPrice => Planned.ChangesPrice;
}

public sealed class FileRow : ObservableObject
{
    bool _ticked;
    /// <summary>
    /// Every string property starts empty so bindings never see null; CanCreate starts true.
    /// </summary>
    public FileRow(Core.Model.SourceRow r, string? note = null) { Row = r; Note = note ?? ""; WebCategory = ""; _categoryTip = ""; _draftPrice = ""; _variantText = ""; CanCreate = true; _photos = ""; _photosTip = ""; }
    public Core.Model.SourceRow Row { get; }
    public bool Ticked { get => _ticked; set => SetProperty(ref _ticked, value); }
    public string Code => Row.Code;
    public string Description => Row.Description ?? "";
    public string SupplierCode => Row.SupplierCode ?? "";
    public string Barcode => Row.Barcode ?? "";
    public string Category => Row.Category ?? "";
    public string Stock => Row.Stock?.ToString("0.##") ?? "";
    /// <summary>
    /// Shows the first entry of Prices with three decimals, or empty when that entry is null.
    /// </summary>
    public string Price => Row.Prices[0]?.ToString("0.000") ?? "";
    public string Note { get; set; }
    public string WebCategory { get; set; }
    string _categoryTip;
    public string CategoryTip { get => _categoryTip; set => SetProperty(ref _categoryTip, value); }
    // While set, changes (category, price, brand) don't fire Edited
    internal bool Quiet { get; set; }
    /// <summary>
    /// Called with the row and a key, "cat", "price" or "brand", that names what was edited.
    /// </summary>
    internal Action<FileRow, string>? Edited { get; set; }
    public IReadOnlyList<CategoryOption>? Options { get; set; }
    CategoryOption? _categoryChoice;
    // Can't be cleared — a null value is ignored
    public CategoryOption? CategoryChoice { get => _categoryChoice; set { if (value is not null && SetProperty(ref _categoryChoice, value) && !Quiet) Edited?.Invoke(this, "cat"); } }
    string _draftPrice;
    /// <summary>
    /// Null is stored as empty; Edited fires only when the value really changed and Quiet is off.
    /// </summary>
    public string DraftPrice { get => _draftPrice; set { if (SetProperty(ref _draftPrice, value ?? "") && !Quiet) Edited?.Invoke(this, "price"); } }
    string _variantText;
    public string VariantText { get => _variantText; set => SetProperty(ref _variantText, value); }
    public IReadOnlyList<CategoryOption>? BrandOptions { get; set; }
    CategoryOption? _brandChoice;
    /// <summary>
    /// Follows the same rule as CategoryChoice: null is ignored, and "brand" is reported only on a
    /// real change outside Quiet.
    /// </summary>
    public CategoryOption? BrandChoice { get => _brandChoice; set { if (value is not null && SetProperty(ref _brandChoice, value) && !Quiet) Edited?.Invoke(this, "brand"); } }
    bool _brandByHand;
    public bool BrandByHand { get => _brandByHand; set => SetProperty(ref _brandByHand, value); }
    // Flags for price/category changed by hand
    bool _priceByHand, _categoryByHand;
    public bool PriceByHand { get => _priceByHand; set => SetProperty(ref _priceByHand, value); }
    public bool CategoryByHand { get => _categoryByHand; set => SetProperty(ref _categoryByHand, value); }
    public bool CanCreate { get; set; }
    string _photos;
    public string Photos { get => _photos; set => SetProperty(ref _photos, value); }
    string _photosTip;
    public string PhotosTip { get => _photosTip; set => SetProperty(ref _photosTip, value); }
}

/// <summary>A row on the Add images page</summary>
public sealed class ImageRow(ImageFill f, string hint = "") : ObservableObject
{
    string _hint = hint;
    public ImageFill Fill { get; } = f;
    // Rows with no photos found at all can't be selected — nothing can be done for them
    public bool HasPictures => Fill.Sources.Count > 0;
    /// <summary>
    /// Selection is forced to false when no pictures were found, whatever value is set, and the
    /// notice is raised even if nothing changed.
    /// </summary>
    public bool Selected { get => Fill.Selected; set { Fill.Selected = value && HasPictures; OnPropertyChanged(nameof(Selected)); } }
    public string Code => Fill.Code;
    public string Sku => Fill.Item.Sku;
    public string Name => Fill.Item.Name;
    public string Kind => Fill.Item.Type switch { "variation" => Loc.I["Images.KindVariant"], "variable" => Loc.I["Images.KindVariable"], _ => Loc.I["Images.KindProduct"] };
    /// <summary>
    /// Shows the count and up to three source names; with no pictures, the hint given at
    /// construction is shown instead.
    /// </summary>
    public string Found => HasPictures ? Loc.F("Images.FoundCount", Fill.Sources.Count) + "  ·  " + string.Join(", ", Fill.Sources.Take(3).Select(s => s.Name)) : _hint;
    public string Tip => HasPictures ? string.Join("\n", Fill.Sources.Select(s => s.Location)) : _hint;
}

public sealed class WebRow(StoreItem i, string? note = null)
{
    public StoreItem Item { get; } = i;
    public long Id => Item.Id;
    public string Sku => Item.Sku;
    public string Name => Item.Name;
    public string Type => Item.Type;
    public string Price => Item.RegularPrice;
    /// <summary>
    /// Shows the quantity when the item manages stock, otherwise its stock status text.
    /// </summary>
    public string Stock => Item.ManageStock ? Item.StockQuantity?.ToString() ?? "" : Item.StockStatus;
    /// <summary>
    /// Only these three statuses are localised, through a key built from the status; anything else
    /// is shown raw.
    /// </summary>
    public string Status => Item.Status is "publish" or "draft" or "private" ? Loc.I["Products.Status." + Item.Status] : Item.Status;
    public string Note { get; } = note ?? "";
}

public sealed class SuggestionRow(FileRow row, double score, string reason)
{
    double _score = score;
    string _reason = reason;
    public FileRow Row { get; } = row;
    public string Code => Row.Code;
    public string Barcode => Row.Barcode;
    public string Description => Row.Description;
    public string SupplierCode => Row.SupplierCode;
    /// <summary>
    /// An empty reason hides the score too; otherwise the score shows as a whole percentage, so
    /// 0.87 appears as 87 percent in the current culture's format.
    /// </summary>
    public string Why => _reason.Length == 0 ? "" : $"{_reason} ({_score:P0})";
}

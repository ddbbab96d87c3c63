/*
 * Backs the Shop tab. It loads the store's catalogue through the shared AppState cache, turns each
 * item into a ProductRow, and offers a filtered, searchable view beside an inline editor for the
 * selected row. A load fetches store info, then the category and brand lists, then the catalogue,
 * and rebuilds the rows only when the cache version differs from the one shown or a refresh was
 * asked for. Selecting a row copies its values into the Edit properties under a loading flag, so
 * changes the program makes to the category and brand pickers are not taken for user edits. Saving
 * turns the edited fields into a ProductChanges and asks ProductEdit for a batch item, which is
 * published through the engine and, once applied, copied onto the cached item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Store;

namespace MiriTo.Sync.App.ViewModels;

/// <summary>The Shop tab: every product on the store with its sync link, category,
/// stock, and an inline editor.</summary>
public sealed partial class ProductsViewModel : ObservableObject
{
    private readonly AppState _s;
    /// <summary>
    /// Number of price decimals, replaced from the store info on each load and passed to
    /// ProductEdit.Item when saving; 3 holds only until the first load completes.
    /// </summary>
    private int _priceDecimals = 3;

    public ProductsViewModel(AppState s)
    {
        _s = s;
        // This first filter option has an empty value, which the filter treats as no status
        // restriction.
        var statuses = new[] { new Option<string>("", Loc.I["Products.AllStatuses"]) };
        StatusFilters = [.. statuses.Concat(Statuses)];
        RowsView = CollectionViewSource.GetDefaultView(Rows);
        // A row passes only when all four tests hold. Variations need ShowVariations. Stock is
        // checked only when HideZeroStock is on. The status must match exactly unless the filter
        // value is empty. The trimmed search text must appear, ignoring case, in a string that
        // joins the name, SKU, code, categories, brand and id.
        RowsView.Filter = o => o is ProductRow r && (ShowVariations || !r.IsVariation)
            && (!HideZeroStock || _inStock.Contains(r.Id))
            && (string.IsNullOrEmpty(StatusFilter?.Value) || r.Status == StatusFilter.Value)
            && (string.IsNullOrWhiteSpace(Search)
                || $"{r.Name} {r.Sku} {r.Code} {r.Categories} {r.Brand} {r.Id}"
                    .Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase));
        StatusFilter = StatusFilters[0];
        // The constructor cannot await, so the task is discarded; LoadAsync catches store, HTTP
        // and invalid-operation errors into Error itself.
        _ = LoadAsync();
    }

    public ObservableCollection<ProductRow> Rows { get; } = [];
    public ICollectionView RowsView { get; }

    /// <summary>Statuses offered in the editor (WordPress's set).</summary>
    public IReadOnlyList<Option<string>> Statuses { get; } =
        [.. ProductEdit.Statuses.Select(s => new Option<string>(s, Loc.I["Products.Status." + s]))];
    public IReadOnlyList<Option<string>> StatusFilters { get; }
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _showVariations;
    /// <summary>Hide products with no stock, so catalogue you won't order right now
    /// doesn't clutter the list. Read live from the account settings.</summary>
    public bool HideZeroStock
    {
        get => _s.HideZeroStock;
        set
        {
            // The setting lives in AppState rather than a field. The view is refreshed because the
            // filter reads this value.
            if (_s.HideZeroStock == value) return;
            _s.HideZeroStock = value;
            OnPropertyChanged(nameof(HideZeroStock));
            RowsView.Refresh();
        }
    }
    [ObservableProperty] private Option<string> _statusFilter;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _dataAge = "";
    [ObservableProperty] private IReadOnlyList<CategoryOption> _categoryOptions = [];
    [ObservableProperty] private IReadOnlyList<CategoryOption> _brandOptions = [];
    /// <summary>
    /// True only with at least two brand options. LoadAsync raises its change by hand, because
    /// setting BrandOptions does not raise it.
    /// </summary>
    public bool HasBrands => BrandOptions.Count > 1;
    [ObservableProperty] private ProductRow? _selected;
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private string _editPrice = "";
    [ObservableProperty] private string _editSale = "";
    [ObservableProperty] private string _editStock = "";
    [ObservableProperty] private Option<string>? _editStatus;
    [ObservableProperty] private CategoryOption? _editCategory;
    [ObservableProperty] private CategoryOption? _editBrand;
    /// <summary>
    /// Saving sends category or brand ids only when the matching flag is set. A picker that was
    /// merely defaulted on selection therefore never overwrites the product's assignments.
    /// </summary>
    private bool _categoryTouched, _brandTouched;
    [ObservableProperty] private string _editCategories = "";
    [ObservableProperty] private string _editNote = "";

    public bool HasSelection => Selected != null;
    public bool CanEditDetails => Selected is { IsVariation: false };
    public bool CanEditPrice => Selected?.Item.IsSyncable == true;

    /// <summary>
    /// Ids counted as having stock, rebuilt by Fill and read by the HideZeroStock filter.
    /// </summary>
    private HashSet<long> _inStock = [];
    /// <summary>
    /// Cache version last put into Rows; -1 means nothing is shown yet, so the first load shows
    /// busy even when it reads cached data.
    /// </summary>
    private int _shownVersion = -1;
    private bool _loading;

    /// <summary>An item has stock when its managed quantity is above zero or, when
    /// stock isn't managed, when it is in stock or on backorder.</summary>
    private static bool HasStock(StoreItem i) => i.ManageStock
        ? (i.StockQuantity ?? 0) > 0 : i.StockStatus is "instock" or "onbackorder";

    /// <summary>
    /// The command form always forces Freshness.Refresh.
    /// </summary>
    [RelayCommand]
    private Task LoadAsync() => LoadAsync(Freshness.Refresh);

    /// <summary>Tab activation: refetch only when the cached data is stale.</summary>
    public void Activated() => _ = LoadAsync(Freshness.Cached);

    private async Task LoadAsync(Freshness f)
    {
        if (_s.Profile == null) return;
        // Busy shows at once for a first load or a forced refresh. A cached load on a filled list
        // turns busy only if the progress callback reports.
        Busy = _shownVersion < 0 || f != Freshness.Cached;
        Error = "";
        try
        {
            using var store = _s.Connect();
            var cache = _s.Cache;
            var info = await cache.InfoAsync(store, f == Freshness.Cached ? Freshness.Cached : Freshness.Refresh);
            _priceDecimals = info.PriceDecimals;
            await _s.LoadListsAsync(store, f);
            CategoryOptions = CategoryOption.Build(_s.Categories);
            BrandOptions = _s.BrandOptions();
            OnPropertyChanged(nameof(HasBrands));
            var catalogue = await cache.CatalogueAsync(store, f, new Progress<(int, int)>(
                p => { Busy = true; Status = Loc.F("Products.Loading", p.Item1, p.Item2); }));
            // Rows are rebuilt when the cache changed since the last fill, or on any non-cached
            // load. A cached activation at the same version leaves the list and selection
            // untouched.
            if (cache.Version != _shownVersion || f != Freshness.Cached)
            {
                Fill(catalogue);
                _shownVersion = cache.Version;
            }
            DataAge = _s.DataAge;
        }
        catch (Exception e) when (e is StoreException or InvalidOperationException or HttpRequestException)
        {
            Error = e.Message;
        }
        finally
        {
            Busy = false;
            Status = "";
        }
    }

    private void Fill(List<StoreItem> catalogue)
    {
        var src = _s.Profile!.SourceId;
        // The selected id is kept so the same product is reselected after Rows is rebuilt;
        // reselecting refills the editor through OnSelectedChanged.
        var keep = Selected?.Id;
        // The stock set is built in three passes: syncable items with stock; the parent of each
        // such variation; then non-syncable items with stock that are not variable products. For
        // example, variation 11 (managed, quantity 0) and variation 12 (managed, quantity 3) of
        // parent 10, all syncable, put 12 and 10 in the set, so 11 is hidden when HideZeroStock is
        // on.
        _inStock = catalogue.Where(i => i.IsSyncable && HasStock(i))
            .Select(i => i.Id).ToHashSet();
        // The parent ids are collected into a list before any are added to the set.
        foreach (var parentId in catalogue.Where(i => i.Type == "variation" && _inStock.Contains(i.Id))
                     .Select(i => i.ParentId).ToList()) _inStock.Add(parentId);
        foreach (var i in catalogue.Where(i => !i.IsSyncable && i.Type != "variable" && HasStock(i)))
            _inStock.Add(i.Id);
        Rows.Clear();
        // Each parent is placed just before its variations. The group key is the item's own id at
        // top level and the parent id for variations; within a group the parent comes first, then
        // ids ascend. For example, ids 5, 7 (parent 5) and 6 give 5, 7, 6.
        foreach (var i in catalogue.OrderBy(i => i.ParentId == 0 ? i.Id : i.ParentId)
                     .ThenBy(i => i.ParentId != 0 ? 1 : 0).ThenBy(i => i.Id))
            Rows.Add(new ProductRow(i, i.LinkFor(src) ?? "",
                x => CategoryOption.Deepest(CategoryOptions, x.CategoryIds)?.Path ?? "",
                x => string.Join(", ", x.BrandIds.Select(id =>
                    BrandOptions.FirstOrDefault(o => o.Id == id)?.Path ?? "#" + id))));
        // The counts are: non-variation products, variations, draft non-variation products, and
        // items linked for the profile's source.
        Summary = Loc.F("Products.Summary",
            catalogue.Count(i => i.Type != "variation"),
            catalogue.Count(i => i.Type == "variation"),
            catalogue.Count(i => i.Type != "variation" && i.Status == "draft"),
            catalogue.Count(i => i.LinkFor(src) != null));
        RowsView.Refresh();
        // Selected becomes null if the kept id is no longer in the catalogue.
        Selected = keep == null ? null : Rows.FirstOrDefault(r => r.Id == keep);
    }

    /// <summary>
    /// Each filter input only re-runs the view filter; Rows itself is unchanged.
    /// </summary>
    partial void OnSearchChanged(string value) => RowsView.Refresh();

    partial void OnShowVariationsChanged(bool value) => RowsView.Refresh();

    partial void OnStatusFilterChanged(Option<string> value) => RowsView.Refresh();

    partial void OnEditCategoryChanged(CategoryOption? value)
    {
        if (!_loading) _categoryTouched = true;
    }

    partial void OnEditBrandChanged(CategoryOption? value)
    {
        if (!_loading) _brandTouched = true;
    }

    /// <summary>
    /// Discards editor changes by refilling the editor from the selected row's item.
    /// </summary>
    [RelayCommand]
    private void ResetEdits() => OnSelectedChanged(Selected);

    /// <summary>Fill the editor from the selected row.</summary>
    partial void OnSelectedChanged(ProductRow? value)
    {
        // The flag is cleared in finally, so a throw while filling cannot leave later user picks
        // unrecorded.
        _loading = true;
        try
        {
        Error = "";
        EditNote = "";
        var i = value?.Item;
        EditName = i?.Name ?? "";
        EditPrice = i?.RegularPrice ?? "";
        EditSale = i?.SalePrice ?? "";
        // Stock is shown only when it is managed, and is formatted invariantly so that SaveAsync's
        // invariant parse reads it back.
        EditStock = i is { ManageStock: true } ? i.StockQuantity?.ToString(
            System.Globalization.CultureInfo.InvariantCulture) ?? "" : "";
        EditStatus = Statuses.FirstOrDefault(o => o.Value == i?.Status);
        // Shows the deepest of the item's categories and falls back to the first option; because
        // _categoryTouched is reset below, that fallback is not saved.
        EditCategory = i == null ? null
            : CategoryOption.Deepest(CategoryOptions, i.CategoryIds) ?? CategoryOptions.FirstOrDefault();
        EditCategories = i == null || i.CategoryIds.Count == 0 ? ""
            : Loc.F("Products.Now", string.Join(" + ", i.CategoryIds.Select(id =>
                CategoryOptions.FirstOrDefault(o => o.Id == id)?.Path ?? "#" + id)));
        // Only the first brand is shown. For an item with no brands, FirstOrDefault yields 0,
        // which matches an option with id 0 if there is one; otherwise the first option is used.
        EditBrand = i == null ? null
            : BrandOptions.FirstOrDefault(o => o.Id == i.BrandIds.FirstOrDefault())
              ?? BrandOptions.FirstOrDefault();
        _categoryTouched = _brandTouched = false;
        }
        finally { _loading = false; }
        // The derived flags are raised after the loading block so that bindings see the final
        // editor state.
        foreach (var e in new[] { nameof(HasSelection), nameof(CanEditDetails), nameof(CanEditPrice) })
            OnPropertyChanged(e);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (_s.Profile == null || Selected is not { } sel) return;
        var item = sel.Item;
        Error = ""; EditNote = "";
        // A null field means leave it unchanged. The name, category and brand apply only to
        // non-variations, and prices only to syncable items. The status is always passed. A brand
        // option with id 0 clears brands with an empty list.
        var changes = new ProductChanges
        {
            Name = CanEditDetails ? EditName : null,
            RegularPrice = CanEditPrice ? EditPrice : null,
            SalePrice = CanEditPrice ? EditSale : null,
            Status = EditStatus?.Value,
            CategoryIds = CanEditDetails && _categoryTouched
                ? EditCategory?.Ids(_s.Profile.NewProducts.AddParentCategories) : null,
            BrandIds = CanEditDetails && _brandTouched && EditBrand is { } b
                ? (b.Id != 0 ? [b.Id] : []) : null,
        };
        // Empty stock text leaves the quantity unset. Otherwise it must parse as an invariant
        // integer: "12" passes, while "12.5" or "1,2" stop the save with BadStock.
        if (CanEditPrice && EditStock.Trim().Length > 0)
        {
            if (!int.TryParse(EditStock.Trim(),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var quantity))
            { Error = Loc.F("Products.BadStock", EditStock); return; }
            changes.StockQuantity = quantity;
        }
        JsonObject? batchItem;
        // ProductEdit.Item reports invalid values as ArgumentException, shown in Error. It returns
        // null when nothing differs from the item.
        try { batchItem = ProductEdit.Item(item, changes, _priceDecimals); }
        catch (ArgumentException e) { Error = e.Message; return; }
        if (batchItem == null) { EditNote = Loc.I["Products.NothingChanged"]; return; }
        // When the change would drop the sale price, the user must press OK; Cancel aborts before
        // anything is sent.
        if (ProductEdit.DropsSale(item, changes)
            && MessageBox.Show(Loc.F("Products.SaleWillGo", item.SalePrice, EditPrice.Trim()),
                   "MiriTo Sync", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        Busy = true;
        try
        {
            using var store = _s.Connect();
            var status = await _s.Engine.PublishItemsAsync(_s.Profile, _s.Store!.SiteId,
                RunBuilder.BuildItems(_s.Profile, [batchItem], Loc.F("Products.EditLabel", item.Name)),
                Loc.F("Products.EditLabel", item.Name), store);
            // Success is judged by the applied count. The edit is then copied onto the cached item
            // and the cache is touched; recording its version as shown stops the next cached load
            // from rebuilding the list. The editor is then refilled from the updated item.
            if (status.Applied > 0)
            {
                ProductEdit.Apply(item, batchItem);
                _s.Cache.Touch();
                _shownVersion = _s.Cache.Version;
                sel.Changed();
                OnSelectedChanged(sel);
                EditNote = Loc.I["Products.Saved"];
                _s.Preview = null;
            }
            else
            {
                // When nothing was applied, the run's failed items are fetched and their messages
                // joined into the note.
                var run = await store.GetRunAsync(status.RunId, "failed", 1);
                EditNote = Loc.F("Products.NotSaved", string.Join(" ",
                    (run.Items ?? []).Select(i => i.Message)));
            }
        }
        catch (Exception e) when (e is StoreException or InvalidOperationException or HttpRequestException)
        {
            Error = e.Message;
        }
        finally { Busy = false; }
    }

    /// <summary>Open the product's editor in WordPress — the last resort for anything
    /// this tab doesn't model.</summary>
    [RelayCommand]
    private void OpenInWordPress()
    {
        if (Selected == null || _s.Store is not { } st) return;
        // Only an absolute http or https site address is used. The added trailing slash makes the
        // relative wp-admin path resolve under the site's own path, so a site ending in /shop
        // keeps /shop.
        if (!Uri.TryCreate(st.SiteUrl.TrimEnd('/') + "/", UriKind.Absolute, out var home)
            || home.Scheme != Uri.UriSchemeHttps && home.Scheme != Uri.UriSchemeHttp) return;
        // Variations are edited on their parent's page.
        var id = Selected.IsVariation ? Selected.Item.ParentId : Selected.Id;
        var url = new Uri(home, "wp-admin/post.php?post=" + id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "&action=edit");
        try
        {
            // Shell execution hands the address to the system's default handler; a launch failure
            // is shown in Error.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception e) { Error = e.Message; }
    }
}

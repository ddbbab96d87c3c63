/*
 * Backs the page where the user sets how products new to the shop are created: one price rule
 * based on the first price column, the SKU source, name casing, and a mapping from each file
 * category to shop categories and a brand. The constructor builds the option lists, copies the
 * profile's saved rules into the bound properties, then starts a load without awaiting it. Loading
 * reuses the shared preview when it belongs to the current profile and otherwise prepares a new
 * one. It then builds one row per distinct file category. Save writes everything back into the
 * profile, persists it and drops the shared preview.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.App.ViewModels;

/// <summary>New products page — set up new products <b>without touching the file</b>: suggested categories
/// (pre-selected, kept with "Save settings") + price method + SKU + name formatting</summary>
public sealed partial class NewProductsViewModel : ObservableObject
{
    /// <summary>
    /// Shared application state: profile, preview, store connection and cached category lists. This
    /// class reads it and writes it.
    /// </summary>
    private readonly AppState _s;

    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _onlyWithNew = true;
    /// <summary>
    /// Stays null when there is no profile; otherwise ReadRules picks one entry of PriceModes.
    /// </summary>
    [ObservableProperty] private Option<DraftPriceMode>? _priceMode;
    [ObservableProperty] private string _priceValue = "";
    [ObservableProperty] private Option<SkuSource>? _skuFrom;
    [ObservableProperty] private bool _titleCase = true;
    [ObservableProperty] private bool _addParents = true;
    [ObservableProperty] private string _priceExample = "";
    [ObservableProperty] private bool _hasBrands;
    /// <summary>Rounding steps to choose from</summary>
    public IReadOnlyList<decimal> RoundSteps { get; } = new decimal[]
    { 0.001m, 0.005m, 0.01m, 0.05m, 0.1m, 0.25m, 0.5m, 1m };
    /// <summary>
    /// Fallback step, also used when the saved rule has no positive step.
    /// </summary>
    [ObservableProperty] private decimal _roundStep = 0.01m;
    [ObservableProperty] private Option<RoundingMode>? _roundMode;

    public NewProductsViewModel(AppState s)
    {
        _s = s;
        Rows = new ObservableCollection<CategoryMapRow>();
        RowsView = CollectionViewSource.GetDefaultView(Rows);
        // A row is kept only if it has new items (or OnlyWithNew is off) and, when Search isn't
        // blank, the trimmed text occurs case-insensitively in the source name or the chosen
        // category's path.
        RowsView.Filter = o => o is CategoryMapRow r
            && (!OnlyWithNew || r.New > 0)
            && (string.IsNullOrWhiteSpace(Search)
                || r.Source.Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase)
                || r.Chosen?.Path.Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase) == true);
        // Each enum value is paired with a label looked up by its name. ReadRules selects from
        // these lists with First, so they must be built before it runs.
        PriceModes = Enum.GetValues<DraftPriceMode>().Select(m => new Option<DraftPriceMode>(m, Loc.I["NewProducts.Price." + m])).ToList();
        SkuSources = Enum.GetValues<SkuSource>().Select(m => new Option<SkuSource>(m, Loc.I["NewProducts.Sku." + m])).ToList();
        RoundModes = Enum.GetValues<RoundingMode>().Select(m => new Option<RoundingMode>(m, Loc.I["Rounding." + m])).ToList();
        ReadRules();
        // Not awaited; LoadAsync reports the exceptions it handles through Error and clears Busy
        // itself.
        _ = LoadAsync();
    }

    public System.Collections.ObjectModel.ObservableCollection<CategoryMapRow> Rows { get; }
    public System.ComponentModel.ICollectionView RowsView { get; }
    public IReadOnlyList<Option<DraftPriceMode>> PriceModes { get; }
    public IReadOnlyList<Option<SkuSource>> SkuSources { get; }
    public IReadOnlyList<Option<RoundingMode>> RoundModes { get; }

    /// <summary>
    /// Only dividing and markup need a number typed in.
    /// </summary>
    public bool HasPriceValue => PriceMode?.Value is DraftPriceMode.Divide or DraftPriceMode.Markup;

    public bool HasRoundStep => RoundMode?.Value is RoundingMode.Nearest or RoundingMode.Up or RoundingMode.Down;

    public bool HasRoundStepShown => HasPriceValue && HasRoundStep;

    /// <summary>
    /// With no step shown, Step 0 is stored. ReadRules treats a zero step as rounding None, so this
    /// setting survives a save and reload.
    /// </summary>
    private Rounding CurrentRounding => HasRoundStep
        ? new Rounding { Mode = RoundMode!.Value, Step = RoundStep }
        : new Rounding { Mode = RoundingMode.Nearest, Step = 0 };

    /// <summary>Name used in the example label and in the price rule's name</summary>
    private string BaseName => _s.Profile?.PriceName(ColumnRole.Price1) ?? "Price";

    // ───────────────────────────── Load/show settings


    private void ReadRules()
    {
        var p = _s.Profile;
        // Without a profile, the selections stay null and the page shows defaults.
        if (p is null) return;
        // Only the first rule is read; Save never writes more than one.
        var rule = p.NewProducts.PriceRules.FirstOrDefault();
        // No rule, or a formula other than these three, shows as SameAsSync.
        var mode = rule is null ? DraftPriceMode.SameAsSync : rule.Formula switch
        {
            PriceFormula.MarginPercent => DraftPriceMode.Markup,
            PriceFormula.Divide => DraftPriceMode.Divide,
            PriceFormula.KeepWebsite => DraftPriceMode.None,
            _ => DraftPriceMode.SameAsSync,
        };
        PriceMode = PriceModes.First(o => o.Value == mode);
        // Invariant format with up to four decimals: 1.25 shows as "1.25" and 20 as "20".
        PriceValue = rule is not null && mode != DraftPriceMode.None ? rule.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) : "";
        var rm = rule is not null && rule.Rounding.Step > 0 ? rule.Rounding.Mode : RoundingMode.None;
        // A positive step marks rounding as active; otherwise mode None with the default step.
        RoundMode = RoundModes.First(o => o.Value == rm); RoundStep = rule is not null && rule.Rounding.Step > 0 ? rule.Rounding.Step : 0.01m;
        SkuFrom = SkuSources.First(o => o.Value == p.NewProducts.SkuFrom);
        TitleCase = p.NewProducts.TitleCaseNames;
        AddParents = p.NewProducts.AddParentCategories;
    }


    /// <summary>
    /// Blank or unparsable text counts as 0, and only values above zero pass. This keeps Divide
    /// from dividing by zero. v is set even when the check fails.
    /// </summary>
    private bool TryValue(out decimal v) => (v = Norm.ParsePrice(PriceValue) ?? 0) > 0;


    private void UpdateExample()
    {
        // Uses a fixed base of 21.5. For example, Markup 20 gives 21.5 × 1.2 = 25.8 and Divide 2
        // gives 10.75, each then rounded by CurrentRounding and shown with three decimals.
        string Ex(decimal raw) => Loc.F("NewProducts.Example", BaseName, 21.5m.ToString("0.000"), Core.Pricing.PriceEngine.Round(raw, CurrentRounding, 3).ToString("0.000"));
        PriceExample = PriceMode?.Value switch
        {
            DraftPriceMode.Divide => TryValue(out var d) ? Ex(21.5m / d) : Loc.I["NewProducts.EnterValue"],
            DraftPriceMode.Markup => TryValue(out var p) ? Ex(21.5m * (1m + p / 100m)) : Loc.I["NewProducts.EnterValue"],
            DraftPriceMode.None => Loc.I["NewProducts.NoPriceNote"],
            _ => Loc.I["NewProducts.SameAsSyncNote"],
        };
    }

    /// <summary>
    /// The view doesn't re-filter on its own, so each change of Search or OnlyWithNew asks it to.
    /// </summary>
    partial void OnSearchChanged(string value) => RowsView.Refresh();

    partial void OnOnlyWithNewChanged(bool value) => RowsView.Refresh();

    partial void OnPriceModeChanged(Option<DraftPriceMode>? value)
    {
        // The derived flags get no notification of their own, so they are raised here.
        OnPropertyChanged(nameof(HasPriceValue));
        OnPropertyChanged(nameof(HasRoundStepShown));
        UpdateExample();
    }

    partial void OnPriceValueChanged(string value) => UpdateExample();

    partial void OnRoundModeChanged(Option<RoundingMode>? value)
    {
        // Same as for PriceMode: HasRoundStep and HasRoundStepShown depend on RoundMode.
        OnPropertyChanged(nameof(HasRoundStep));
        OnPropertyChanged(nameof(HasRoundStepShown));
        UpdateExample();
    }

    partial void OnRoundStepChanged(decimal value) => UpdateExample();

    // ───────────────────────────── Load categories + suggestions


    public void Activated() => _ = LoadAsync();       // coming back to the page = read afresh

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (_s.Profile is null) return;
        Busy = true; Error = "";
        try
        {
            // The store connection is disposed when the load ends, whether it succeeds or fails.
            using var store = _s.Connect();
            var preview = _s.Preview;
            // The preview is rebuilt when it is missing or was made for another profile; Save sets
            // it to null, which forces a rebuild.
            if (preview is null || preview.Profile.Id != _s.Profile.Id)
            {
                // Progress messages appear in Status, which the finally block clears.
                preview = await _s.Engine.PrepareAsync(_s.Profile, store, _s.ManualLinks,
                    new Progress<string>(m => Status = m), default, _s.Cache);
                _s.Preview = preview;
            }
            // Refreshes the shop lists so Fill sees current categories and brands.
            await _s.LoadListsAsync(store);
            Fill(preview, _s.Categories);
        }
        catch (Exception e) when (e is Core.Store.StoreException or InvalidOperationException or System.Net.Http.HttpRequestException)
        { Error = e.Message; }
        finally { Busy = false; Status = ""; }
    }


    private void Fill(Preview pv, List<StoreCategory> cats)
    {
        // options[0] serves as the fallback; Save treats an option with Id 0 as "no category".
        var options = CategoryOption.Build(cats);
        var map = _s.Profile!.NewProducts.CategoryMap;     // multi-map (List<long>)
        var brandOptions = _s.BrandOptions();
        var brandMap = _s.Profile!.NewProducts.BrandMap;
        // More than one option means there is something besides the first entry.
        HasBrands = brandOptions.Count > 1;                // brands aren't a core feature — this column only shows once the shop has brands
        var newCodes = pv.Plan.NewItems.Select(n => n.Row.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts already matched rows per trimmed file category, case-insensitively, to match the
        // grouping below.
        var linkedBySource = pv.Matches.Matched.Where(m => m.Row.Category is not null)
            .GroupBy(m => m.Row.Category!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        // Cleared first so a reload doesn't duplicate rows.
        Rows.Clear();
        // Grouping trims and ignores case, so "Shoes " and "shoes" form one row; rows are sorted
        // by that key.
        foreach (var g in pv.File.Rows.Where(r => !string.IsNullOrWhiteSpace(r.Category))
                     .GroupBy(r => r.Category!.Trim(), StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            pv.CategorySuggestions.TryGetValue(g.Key, out var sug);
            pv.BrandSuggestions.TryGetValue(g.Key, out var brandSug);
            var suggested = sug is null ? null : CategoryOption.Deepest(options, sug.CategoryIds);
            CategoryOption? chosen;
            bool assigned = false;
            List<long> ids;
            // Precedence: saved mapping, then suggestion, then options[0]. Only a saved mapping
            // marks the row IsSet; a suggestion is just preselected until Save.
            if (map.TryGetValue(g.Key, out var mapped))
            {                                              // saved earlier ("accepted")
                chosen = CategoryOption.Deepest(options, mapped) ?? options[0];
                // Copied so later edits to the row don't change the profile's list directly.
                ids = [.. mapped]; assigned = true;
            }
            else if (suggested is not null)
            {
                chosen = suggested;
                ids = [.. sug!.CategoryIds];
            }
            else
            {
                chosen = options[0];
                ids = [];
            }
            // Brand precedence: first saved id, then first suggested id, then brandOptions[0] when
            // no option has that id.
            var brand = !brandMap.TryGetValue(g.Key, out var bids)
                ? brandOptions.FirstOrDefault(o => brandSug is not null && o.Id == brandSug.CategoryIds.FirstOrDefault()) ?? brandOptions[0]
                : brandOptions.FirstOrDefault(o => o.Id == bids.FirstOrDefault()) ?? brandOptions[0];
            Rows.Add(new CategoryMapRow
            {
                Source = g.Key, InFile = g.Count(),
                New = g.Count(r => newCodes.Contains(r.Code)),
                Linked = linkedBySource.GetValueOrDefault(g.Key),
                Suggestion = sug is null || suggested is null ? "" : Loc.F("NewProducts.SuggestedFrom",
                    CategoryOption.Describe(options, sug.CategoryIds), sug.Votes, sug.Of),
                Options = options,
                Expand = o => o.Ids(AddParents),
                BrandOptions = brandOptions,
                BrandSuggestion = brandSug is null ? "" : Loc.F("NewProducts.SuggestedFrom",
                    string.Join(" + ", brandSug.CategoryIds.Select(id => brandOptions.FirstOrDefault(o => o.Id == id)?.Path ?? "#" + id)),
                    brandSug.Votes, brandSug.Of),
                Brand = brand,
                BrandIsSet = brandMap.ContainsKey(g.Key),
                Chosen = chosen,
                Ids = ids,
                IsSet = assigned,
            });
        }
        RowsView.Refresh();
    }

    // ───────────────────────────── Save

    [RelayCommand]
    private void Save()
    {
        var p = _s.Profile;
        if (p is null) return;
        Error = "";
        var rules = p.NewProducts;
        switch (PriceMode?.Value)
        {
            case DraftPriceMode.Divide or DraftPriceMode.Markup:
                // A missing or non-positive value stops the whole save, so nothing in the profile
                // is changed.
                if (!TryValue(out var v)) { Error = Loc.I["NewProducts.EnterValue"]; return; }
                var div = PriceMode!.Value == DraftPriceMode.Divide;
                var r = CurrentRounding;
                // rounding is also spelled out in the rule name
                var round = r.Step > 0 ? $", round {r.Mode.ToString().ToLowerInvariant()} to {r.Step.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}" : "";
                rules.PriceRules =
                [
                    new() { Name = $"New products: {BaseName} {(div ? "÷" : "+")} {v:0.####}{(div ? "" : "%")}{round}",
                            Scope = new() { Kind = ScopeKind.All },
                            Base = ColumnRole.Price1,
                            Formula = div ? PriceFormula.Divide : PriceFormula.MarginPercent,
                            Value = v, Rounding = r },
                ];
                break;
            case DraftPriceMode.None:
                rules.PriceRules =
                [
                    new() { Name = "New products: no price", Formula = PriceFormula.KeepWebsite },
                ];
                break;
            default:
                // SameAsSync is stored as an empty list, which ReadRules reads back as SameAsSync.
                rules.PriceRules = [];
                break;
        }
        rules.SkuFrom = SkuFrom?.Value ?? SkuSource.SupplierCodeThenCode;
        rules.TitleCaseNames = TitleCase;
        rules.AddParentCategories = AddParents;
        int n = 0;
        // Rows are written if they were saved before or a real category is chosen. A saved row
        // reset to Id 0 stores an empty list, an explicit "none". Untouched rows left on
        // options[0] are not written.
        foreach (var row in Rows.Where(r => r.IsSet || (r.Chosen?.Id ?? 0) != 0))
        {
            // Ids from the row take precedence; when it has none, the chosen option is expanded,
            // with parents if AddParents is on.
            rules.CategoryMap[row.Source] = row.Chosen is { Id: not 0 } ? (row.Ids.Count > 0 ? [.. row.Ids] : row.Chosen.Ids(AddParents)) : [];
            row.IsSet = true;
            n++;
        }
        foreach (var row in Rows.Where(r => r.BrandIsSet || (r.Brand?.Id ?? 0) != 0))
        {
            // Only one brand id is stored per file category.
            rules.BrandMap[row.Source] = row.Brand is { Id: not 0 } ? [row.Brand.Id] : [];
            row.BrandIsSet = true;
        }
        _s.SaveProfile();
        // Dropping the preview makes the next LoadAsync prepare again under the new rules.
        _s.Preview = null;
        // n counts the category rows written, not the brand rows.
        Status = Loc.F("NewProducts.Saved", n);
    }
}

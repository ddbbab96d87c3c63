/*
 * Holds one comparison between a source file and a store's catalogue, and turns chosen rows into
 * planned drafts. ChooseDrafts keeps only rows that the plan lists as new items and fills in their
 * variant groups. It then has DraftPlanner build the drafts and blocks them in stages: first by
 * store capabilities, then for missing parent products, duplicate rows, and groups left with fewer
 * than two creatable variants. The result replaces Plan.Drafts. Category and brand suggestions are
 * built on first use and then reused.
 */
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Core.Storage;

namespace MiriTo.Sync.Core;

public sealed class Preview
{
    public required Profile Profile { get; init; }
    public required SourceFile File { get; init; }
    public required StoreInfo Store { get; init; }
    public required List<StoreItem> Catalogue { get; init; }
    public required MatchSet Matches { get; init; }
    public required Plan Plan { get; init; }
    public DateTimeOffset BuiltAt { get; init; } = DateTimeOffset.UtcNow;
    public int OrdersSubtracted { get; init; }
    public IReadOnlyDictionary<long, int>? Orders { get; init; }
    /// <summary>The store's products came from the local cache, not from the store.</summary>
    public bool FromCache { get; init; }

    public List<ImageFill> ImageFills { get; } = [];

    Dictionary<string, CategorySuggestion>? _categorySuggestions;
    Dictionary<string, CategorySuggestion>? _brandSuggestions;

    /// <summary>
    /// Cached after the first read, so later changes to Matches.Matched are not picked up.
    /// </summary>
    public Dictionary<string, CategorySuggestion> CategorySuggestions =>
        _categorySuggestions ??= DraftPlanner.SuggestCategories(Matches.Matched);

    public Dictionary<string, CategorySuggestion> BrandSuggestions =>
        _brandSuggestions ??= DraftPlanner.SuggestBrands(Matches.Matched);

    public bool StoreCanCreateDrafts => Store.Capabilities.Contains("create_draft");
    public bool StoreCanCreateVariants => Store.Capabilities.Contains("create_variable");
    public bool StoreHasAttributes => Store.Capabilities.Contains("global_attributes");
    public bool StoreCanCreateLive => Store.Capabilities.Contains("create_live");
    public bool StoreTakesImages => Store.Capabilities.Contains("images");

    public List<PlannedDraft> ChooseDrafts(IEnumerable<SourceRow> rows)
    {
        // Codes are compared ignoring case, so a row coded "ab1" counts as the new item "AB1".
        var newCodes = new HashSet<string>(Plan.NewItems.Select(n => n.Row.Code), StringComparer.OrdinalIgnoreCase);
        var chosen = rows.Where(r => newCodes.Contains(r.Code)).ToList();

        var have = chosen.Select(r => r.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var g in Profile.NewProducts.Groups)
        {
            // If any member of a group was chosen, every new item in that group is added too;
            // have.Add returns false for codes already present, so no row is added twice. Example:
            // choosing A from group {A, B, C}, where B is a new item, also adds B.
            if (g.Members.Any(m => have.Contains(m.Code)))
                foreach (var n in Plan.NewItems.Where(n => g.Members.Any(m => m.Code.Equals(n.Row.Code, StringComparison.OrdinalIgnoreCase))
                                                           && have.Add(n.Row.Code)))
                    chosen.Add(n.Row);
        }

        var drafts = DraftPlanner.Plan(Profile, chosen, Catalogue, CategorySuggestions,
            Store.PriceDecimals, BrandSuggestions);
        // Every later stage leaves already-blocked drafts alone, so the first reason given is the
        // one kept.
        if (!StoreCanCreateDrafts)
            drafts = [.. drafts.Select(d => Blocked(d, "The MiriTo Connector plugin on the store must be updated before drafts can be created."))];
        else if (!StoreCanCreateVariants)
            drafts = [.. drafts.Select(d => d.Group is null || d.Blocked is not null ? d : Blocked(d,
                "Update the MiriTo Connector plugin to 1.0.3 or later to create products with variants."))];

        drafts = [.. drafts.Select(d =>
        {
            var g = d.Group;
            // Only drafts that add variants to an existing product are checked. They need
            // add_variations, also convert_to_variable when the parent must be converted, and a
            // parent that is still in Catalogue.
            if (g is null || !g.AddsToExisting || d.Blocked is not null) return d;
            if (!Store.Capabilities.Contains("add_variations"))
                return Blocked(d, "Update the MiriTo Connector plugin to 1.0.8 or later to add variants to products already on the website.");
            if (g.Converts && !Store.Capabilities.Contains("convert_to_variable"))
                return Blocked(d, "Update the MiriTo Connector plugin to 1.0.8 or later to add variants to products already on the website.");
            return Catalogue.Any(i => i.Id == g.ParentId)
                ? d
                : Blocked(d, $"Website product {g.ParentId} is no longer on the website.");
        })];

        if (Profile.Holds.HoldDuplicates)
        {
            // Duplicate rows are found by the "Duplicate" prefix of a file warning's message and
            // matched to drafts by row number.
            var dupRows = Plan.FileWarnings.Where(w => w.Message.StartsWith("Duplicate")).Select(w => w.RowNumber).ToHashSet();
            drafts = [.. drafts.Select(d => d.Blocked is null && dupRows.Contains(d.Row.RowNumber)
                ? Blocked(d, "The code or barcode appears more than once in the file.") : d)];
        }

        // Only unblocked drafts count toward a group's size. Example: in a three-variant group
        // where two drafts were already blocked, the one left is blocked as well.
        var lone = drafts.Where(d => d.Blocked is null && d.Group is { AddsToExisting: false })
                         .GroupBy(d => d.Group!).Where(g => g.Count() < 2).SelectMany(g => g).ToHashSet();
        drafts = [.. drafts.Select(d => lone.Contains(d)
            ? Blocked(d, "A product with variants needs at least two variants that can be created.") : d)];

        // The plan's list is replaced in place, so it always holds the latest choice.
        Plan.Drafts.Clear();
        Plan.Drafts.AddRange(drafts);
        return drafts;
    }

    /// <summary>
    /// Builds a new draft with the reason attached, copying the listed fields; the input draft is
    /// not modified.
    /// </summary>
    static PlannedDraft Blocked(PlannedDraft d, string why) => new()
    {
        Row = d.Row, Name = d.Name, Sku = d.Sku, Price = d.Price, Stock = d.Stock,
        Barcode = d.Barcode, CategoryIds = d.CategoryIds, CategoryFrom = d.CategoryFrom,
        PriceFrom = d.PriceFrom, Group = d.Group, VariantValue = d.VariantValue,
        BrandIds = d.BrandIds, BrandFrom = d.BrandFrom, Blocked = why
    };
}

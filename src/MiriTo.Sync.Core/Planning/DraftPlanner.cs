using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Pricing;

namespace MiriTo.Sync.Core.Planning;

/// <summary>Category and brand suggestions and the plan for new products: pure reads over the catalogue, no writes.</summary>
public static class DraftPlanner
{
    public static Dictionary<string, CategorySuggestion> SuggestCategories(IEnumerable<RowMatch> matched) =>
        SuggestTerms(matched, i => i.CategoryIds);

    public static Dictionary<string, CategorySuggestion> SuggestBrands(IEnumerable<RowMatch> matched) =>
        SuggestTerms(matched, i => i.BrandIds);

    static Dictionary<string, CategorySuggestion> SuggestTerms(IEnumerable<RowMatch> matched,
        Func<StoreItem, List<long>> terms)
    {
        var map = new Dictionary<string, CategorySuggestion>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in matched
                     .Where(m => m.Item != null && !string.IsNullOrWhiteSpace(m.Row.Category))
                     .GroupBy(m => m.Row.Category!.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var best = group
                .Select(m => terms(m.Item!).Distinct().OrderBy(id => id).ToList())
                .Where(set => set.Count > 0)
                .GroupBy(set => string.Join(",", set))
                .Select(v => (Set: v.First(), Count: v.Count()))
                .OrderByDescending(v => v.Count).ThenByDescending(v => v.Set.Count).ThenBy(v => v.Set[0])
                .FirstOrDefault();
            if (best.Count > 0)
                map[group.Key] = new CategorySuggestion(best.Set, best.Count, group.Count());
        }
        return map;
    }

    /// <summary>The SKU a new product gets: its own code, its supplier's code, or by default
    /// the supplier's code where there is one and its own code otherwise, per the new-products profile.</summary>
    public static string SkuFor(Profile profile, SourceRow row) =>
        profile.NewProducts.SkuFrom switch
        {
            SkuSource.Code         => row.Code,
            SkuSource.SupplierCode => row.SupplierCode ?? "",
            _ => string.IsNullOrWhiteSpace(row.SupplierCode) ? row.Code : row.SupplierCode,
        };

    /// <summary>Pure plan for "Create the missing products": no writes — the list for the
    /// operator is exactly the list that gets written.
    ///
    /// Blocking: duplicate SKUs (against the catalogue snapshot and within the selection)
    /// merely defer a row to the next run — once the SKU is taken, the row matches and the
    /// next cycle handles it as an ordinary stock line. Name, price, and stock are never
    /// blocking: a blank name falls back to the code, a blank or unpriceable price is left
    /// empty, and stock is clamped into WooCommerce's range.</summary>
    public static List<PlannedDraft> Plan(Profile profile, IEnumerable<SourceRow> rows,
        IReadOnlyCollection<StoreItem> catalogue,
        IReadOnlyDictionary<string, CategorySuggestion> suggestions, int dp,
        IReadOnlyDictionary<string, CategorySuggestion>? brandSuggestions = null)
    {
        var onSite = new HashSet<string>(catalogue.Where(i => i.Sku.Length > 0).Select(i => i.Sku.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var drafts = new List<PlannedDraft>();
        var variant = new Dictionary<string, (VariantGroup Group, string Value)>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in profile.NewProducts.Groups)
            foreach (var m in g.Members)
                variant[m.Code] = (g, m.Value);

        foreach (var row in rows)
        {
            var name = profile.NewProducts.TitleCaseNames
                ? Norm.TitleCase(row.Description) : (row.Description ?? "").Trim();
            if (name.Length == 0) name = row.Code;
            if (name.Length > 200) name = name[..200];

            var sku = SkuFor(profile, row).Trim();
            string? blocked = null;
            if (sku.Length > 0 && onSite.Contains(sku))
                blocked = "SKU " + sku + " is already used on the website.";
            else if (sku.Length > 0 && !chosen.Add(sku))
                blocked = "SKU " + sku + " appears twice in this selection.";

            var raw = row.Stock ?? 0m;
            if (raw < 0 && profile.Stock.ClampNegativeToZero) raw = 0;
            raw -= profile.Stock.Buffers.Where(b => PriceEngine.InScope(b.Scope, row))
                .Select(b => b.Units).DefaultIfEmpty(0).Max();
            var whole = Math.Floor(raw);
            var stock = whole > int.MaxValue ? 0 : (int)Math.Max(0, whole);
            if (whole > int.MaxValue && blocked == null)
                blocked = "The stock in the file is more than the website can hold.";

            var decision = PriceEngine.Decide(profile.NewProducts.PriceRules.Count > 0
                ? profile.NewProducts.PriceRules : profile.PriceRules, row, null, dp);
            var price = decision.Regular is > 0 ? Norm.Price(decision.Regular.Value, dp) : null;
            var priceFrom = "rule";
            profile.NewProducts.Items.TryGetValue(row.Code, out var itemCfg);
            if (itemCfg?.Price is > 0)
            {
                price = Norm.Price(itemCfg.Price.Value, dp);
                priceFrom = "item";
            }

            List<long> cats;
            var catFrom = "";
            var catName = row.Category?.Trim() ?? "";
            if (itemCfg?.CategoryIds is { } ic)
            {
                cats = [.. ic];
                catFrom = "item";
            }
            else if (catName.Length > 0 && profile.NewProducts.CategoryMap.TryGetValue(catName, out var mapped))
            {
                cats = [.. mapped];
                catFrom = "map";
            }
            else if (catName.Length > 0 && suggestions.TryGetValue(catName, out var suggested))
            {
                cats = [.. suggested.CategoryIds];
                catFrom = "suggested";
            }
            else
                cats = [];

            var brands = new List<long>();
            var brandFrom = "";
            var brandName = row.Category?.Trim() ?? "";
            if (itemCfg?.BrandIds is { } ib)
            {
                brands = [.. ib];
                brandFrom = "item";
            }
            else if (brandName.Length > 0 && profile.NewProducts.BrandMap.TryGetValue(brandName, out var brandMapped))
            {
                brands = [.. brandMapped];
                brandFrom = "map";
            }
            else if (brandName.Length > 0 && brandSuggestions != null
                   && brandSuggestions.TryGetValue(brandName, out var brandSuggested))
            {
                brands = [.. brandSuggested.CategoryIds];
                brandFrom = "suggested";
            }

            variant.TryGetValue(row.Code, out var variantFor);
            drafts.Add(new PlannedDraft
            {
                Group = variantFor.Group, VariantValue = variantFor.Value ?? "",
                BrandIds = brands, BrandFrom = brandFrom,
                Row = row, Name = name, Sku = sku,
                Price = price, Stock = stock, Barcode = row.Barcode?.Trim() ?? "",
                CategoryIds = cats, CategoryFrom = catFrom, PriceFrom = priceFrom, Blocked = blocked,
            });
        }
        return drafts;
    }
}

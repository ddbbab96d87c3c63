using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Import;

/// <summary>Guesses what each column of a supplier file holds, from its header and, once the
/// store is known, from which column's values the store's SKUs and barcodes are.</summary>
public static class ColumnSuggester
{
    // The words of a header, tried in this order; the first role found for a header wins.
    private static readonly (ColumnRole Role, string[] Words)[] Words =
    [
        (ColumnRole.Barcode, ["barcode", "ean", "upc", "gtin"]),
        (ColumnRole.SupplierCode, ["supplier", "vendor", "manufacturer code", "mpn"]),
        (ColumnRole.ImageLink, ["image", "picture", "photo"]),
        (ColumnRole.Code, ["code", "sku", "item", "article", "ref"]),
        (ColumnRole.Description, ["description", "name", "title", "product"]),
        (ColumnRole.Stock, ["stock", "qty", "quantity", "available", "on hand"]),
        (ColumnRole.Price1, ["price", "retail", "rrp", "selling"]),
        (ColumnRole.Category, ["category", "group", "department"]),
        (ColumnRole.Brand, ["brand", "make"]),
        (ColumnRole.Unit, ["unit", "uom"]),
    ];

    /// <summary>
    /// Matched as substrings, so "Cost price" and "Purchase ref" both count.
    /// </summary>
    private static readonly string[] Confidential = ["cost", "purchase", "margin", "profit"];

    /// <summary>A column whose values are not for the preview (cost, margin): none of its values are kept.</summary>
    public static bool LooksConfidential(string header)
    {
        var h = header.ToLowerInvariant();
        return Confidential.Any(h.Contains);
    }

    /// <summary>One role a header; each role goes to the first column that names it.</summary>
    public static List<ColumnRole> Suggest(IReadOnlyList<string> headers)
    {
        var roles = new List<ColumnRole>();
        var taken = new HashSet<ColumnRole>();
        foreach (var header in headers)
        {
            var h = header.ToLowerInvariant();
            // The confidential test comes first, or "Cost price" would become Price1. Word order
            // decides the rest: "Barcode" is Barcode, not Code, and "Product code" is Code, not
            // Description.
            var role = LooksConfidential(header) ? ColumnRole.NotUsed
                : Words.FirstOrDefault(w => w.Words.Any(h.Contains)).Role;
            // A later column naming a role already taken becomes NotUsed. With "Price" then
            // "Selling price", the second is NotUsed.
            roles.Add(taken.Add(role) ? role : ColumnRole.NotUsed);
        }
        return roles;
    }

    /// <summary>The column most of whose values are the store's SKUs is the code; the one with the
    /// store's barcodes is the barcode. Changes <paramref name="roles"/> in place.</summary>
    public static void RefineWithStore(List<ColumnRole> roles, IReadOnlyDictionary<int, List<string>> values,
        IReadOnlyCollection<StoreItem> catalogue)
    {
        Move(ColumnRole.Code, catalogue.Select(i => i.Sku));
        Move(ColumnRole.Barcode, catalogue.Select(i => i.Barcode));

        void Move(ColumnRole role, IEnumerable<string> known)
        {
            // Empty SKUs or barcodes are ignored. With no known values, roles stay as they were.
            var set = known.Where(k => k.Length > 0).Select(Norm.Key).ToHashSet();
            if (set.Count == 0) return;
            // Share is the column's matching values over all its values, so 30 of 40 gives 0.75.
            // At least half must match, ties keep dictionary order, and indexes beyond roles are
            // skipped.
            var best = values.Where(v => v.Key < roles.Count && v.Value.Count > 0)
                .Select(v => (Index: v.Key, Share: v.Value.Count(x => set.Contains(Norm.Key(x))) / (double)v.Value.Count))
                .Where(v => v.Share >= 0.5).OrderByDescending(v => v.Share).FirstOrDefault();
            // A zero share means no column reached half.
            if (best.Share == 0 || roles[best.Index] == role) return;
            for (var i = 0; i < roles.Count; i++)
                if (roles[i] == role) roles[i] = ColumnRole.NotUsed;
            roles[best.Index] = role;
        }
    }
}

using System.Text.Json.Nodes;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Planning;

/// <summary>
/// Metadata the new-product file must set up before the products arrive,
/// so slivers don't full-match and attach stock to a phantom product.
/// </summary>
public static class StoreCreate
{
    /// <summary>
    /// Names typed into the metadata window. Paste a column from a sheet and it
    /// comes over one per line; walking the file's let columns is the bigger
    /// job, and waits until someone asks.
    /// </summary>
    public static List<string> Names(string text, bool commas) =>
        text.Split(commas ? ['\n', '\r', ','] : ['\n', '\r'],
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Categories nest under Whole Store, the root. Even a
    /// flat list has to land somewhere, and Whole Store is always right.</summary>
    public static List<JsonObject> Categories(IEnumerable<string> names, long parentId) =>
        names.Select((n, i) => new JsonObject
        {
            ["op_id"] = i + 1,
            ["op"] = "create_category",
            ["set"] = new JsonObject { ["name"] = n, ["parent_id"] = parentId }
        }).ToList();

    /// <summary>One level under the catalogue's one parent. <c>parent_id</c>
    /// stays out: the API doesn't accept it on brands.</summary>
    public static List<JsonObject> Brands(IEnumerable<string> names) =>
        names.Select((n, i) => new JsonObject
        {
            ["op_id"] = i + 1,
            ["op"] = "create_brand",
            ["set"] = new JsonObject { ["name"] = n }
        }).ToList();

    /// <summary>An attribute before its options, in one list because the planner
    /// reads op-id links as intra-list even though the client can
    /// intra-reference (verified 2026-07-16).</summary>
    public static List<JsonObject> Attribute(string name) =>
    [
        new JsonObject
        {
            // The only item, so op_id 1. Options follow in their own list, keyed by the
            // attribute's id once it exists.
            ["op_id"] = 1,
            ["op"] = "create_attribute",
            ["set"] = new JsonObject { ["name"] = name.Trim() }
        },
    ];

    /// <summary>Options under an attribute that exists now (the extension write,
    /// `attribute_id` as the set key).
    ///
    /// Values are matched to the attribute's existing options, and a value that
    /// names an existing option folds into it: "XL" into Size, "1" into Stock's
    /// "1 FEATURED" (both found in create mode, 2026-07-25). The API takes the
    /// duplicate: <c>create_option</c> doesn't fold names to it, and a product
    /// then lists "1" and "1 FEATURED" as separate characteristics (verified).
    /// The supplier's own values don't go through <c>create_option</c> (their export
    /// arrives with every value flagged <c>"is_new": false</c>, including
    /// letters), so where this begins folding is the test's first job. Matching
    /// is the same ignore-blanks comparison as the mapping panel, which is how
    /// "XL" reaches Size's "L/XL" in the first place.
    ///
    /// A name fold misses is a separate test: the same section said "XL" would
    /// be "LIKELY BUT NOT CERTAIN", enough to get a committee passing. Named
    /// here instead, under the file's own spelling, and the batch says so.</summary>
    public static (List<JsonObject> Ops, List<string> New, List<string> Folded) Options(
        StoreAttribute attribute, IEnumerable<string> names)
    {
        // A name matching an existing term folds into it and gets no op. A repeat of an earlier
        // new name, compared by Normalize, also folds. The rest get create_option.
        var fresh = new List<string>();
        var folded = new List<string>();
        foreach (var n in names)
        {
            var term = AttributeMatcher.FindTerm(attribute, n);
            if (term is not null)
            {
                // When the spelling differs beyond case, the entry reads as "name = term".
                // Example: "XL" folded into "L/XL" is listed as "XL = L/XL".
                folded.Add(term.Name.Equals(n, StringComparison.OrdinalIgnoreCase)
                    ? n : $"{n} = {term.Name}");
                continue;
            }
            // The same value twice: the second would fold into the first at
            // create_option, the characteristic product attributes don't take.
            if (fresh.Any(x => AttributeMatcher.Normalize(x) == AttributeMatcher.Normalize(n)))
            {
                // The repeat is listed under its own spelling and gets no op.
                folded.Add(n);
                continue;
            }
            fresh.Add(n);
        }
        // op_ids restart at 1 in this list.
        var ops = fresh.Select((n, i) => new JsonObject
        {
            ["op_id"] = i + 1,
            ["op"] = "create_option",
            ["set"] = new JsonObject { ["attribute_id"] = attribute.Id, ["name"] = n }
        }).ToList();
        return (ops, fresh, folded);
    }
}

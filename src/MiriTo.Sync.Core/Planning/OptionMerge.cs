using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Planning;

/// Options of one attribute whose names normalise to the same text are the same choice
/// written more than once. One is kept; every product wearing the others is moved to it,
/// and the others are deleted together.
///
/// Products only move when the others had one. A choice nothing carries is still deleted -
/// it adds nothing over the one we keep.
public sealed class LookAlikeGroup
{
    public required StoreAttribute Attribute { get; init; }
    public required List<StoreAttributeTerm> Terms { get; init; }
    /// <summary>
    /// Drop is worked out from Keep's Id on each read, so reassigning Keep changes which terms are
    /// dropped.
    /// </summary>
    public required StoreAttributeTerm Keep { get; set; }

    public IEnumerable<StoreAttributeTerm> Drop => Terms.Where(t => t.Id != Keep.Id);

    /// Counted once per product even when it carried both options, which is the point:
    /// after the merge it carries one, not two.
    public int ProductsToChange => Drop.Any(t => t.Products.Count > 0)
        ? Drop.SelectMany(t => t.Products).Distinct().Count()
        : Drop.Sum(t => t.Count);
}

public static class OptionMerge
{
    public static List<LookAlikeGroup> Find(StoreAttribute attribute)
    {
        // How often each style of name is used on this attribute: the keep is whichever of
        // the near-identical set is written in the style already spread over more products.
        var styleUse = attribute.Terms.GroupBy(t => Style(t.Name))
            .ToDictionary(g => g.Key, g => g.Count() + g.Sum(t => t.Uses));

        // Names that normalise to nothing are left alone. Ties in style use go to the option with
        // more uses, then the lowest Id, so the same input always picks the same keep.
        return attribute.Terms
            .GroupBy(t => AttributeMatcher.Normalize(t.Name))
            .Where(g => g.Key.Length > 0 && g.Count() > 1)
            .Select(g => g.OrderByDescending(t => styleUse[Style(t.Name)])
                .ThenByDescending(t => t.Uses)
                .ThenBy(t => t.Id).ToList())
            .Select(ts => new LookAlikeGroup { Attribute = attribute, Terms = ts, Keep = ts[0] })
            .OrderBy(g => g.Keep.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// The name in lower case with its digits, separators and spacing collapsed.
    private static string Style(string name) =>
        Regex.Replace(name.ToLowerInvariant(), @"[\d.,x/\s]+", " ").Trim();

    public static List<JsonObject> Items(IEnumerable<LookAlikeGroup> groups)
    {
        var ops = new List<JsonObject>();
        int opId = 0;

        // One merge per attribute: the moves from every group go into it together, then the
        // deletes, so a product is never left pointing at an option that no longer exists.
        foreach (var attr in groups.GroupBy(g => g.Attribute.Id))
        {
            var dropped = new List<long>();

            foreach (var group in attr)
            {
                var drop = group.Drop.Select(t => t.Id).ToList();
                dropped.AddRange(drop);

                // A product wearing two dropped options gets one move. Sorting by Id keeps the
                // output order stable.
                foreach (var productId in group.Drop.SelectMany(t => t.Products).Distinct().OrderBy(x => x))
                {
                    ops.Add(new JsonObject
                    {
                        ["op_id"] = ++opId,
                        ["op"] = "merge_option",
                        ["product_id"] = productId,
                        ["set"] = new JsonObject
                        {
                            ["attribute_id"] = attr.Key,
                            ["from"] = new JsonArray(drop.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray()),
                            ["to"] = group.Keep.Id
                        }
                    });
                }
            }

            // Emitted even when no product moved, so options nothing carries are still deleted.
            ops.Add(new JsonObject
            {
                ["op_id"] = ++opId,
                ["op"] = "delete_option",
                ["set"] = new JsonObject
                {
                    ["attribute_id"] = attr.Key,
                    ["term_ids"] = new JsonArray(dropped.Distinct()
                        .Select(id => (JsonNode)JsonValue.Create(id)!).ToArray())
                }
            });
        }
        return ops;
    }
}

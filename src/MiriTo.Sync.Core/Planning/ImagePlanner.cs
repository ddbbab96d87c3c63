/*
 * Plans picture uploads for store items that have no image. Each matched row whose item lacks one
 * gets whatever the finder returns for that row and SKU, cut to one picture for a variation.
 * Variable parents without an image are then handled once each, but only if one of their
 * variations was matched and the parent has no fill yet.
 */
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Planning;

public static class ImagePlanner
{
    public static List<ImageFill> Missing(IEnumerable<RowMatch> matched, IReadOnlyCollection<StoreItem> catalogue, ImageFinder finder)
    {
        var fills = new List<ImageFill>();
        // Materialised because the matches are walked twice: once here and again when collecting
        // parent ids.
        var matches = matched.ToList();

        foreach (var match in matches)
        {
            var item = match.Item;
            if (item == null || !item.HasNoImage) continue;

            var found = finder.Find(match.Row, item.Sku);
            if (found.Count == 0) continue;

            // A variation carries a single picture.
            fills.Add(new ImageFill
            {
                Item = item,
                Code = match.Row.Code,
                Sources = item.Type == "variation" ? found.Take(1).ToList() : found
            });
        }

        // Parent products without a picture: their own code is tried first, else the first
        // picture found for one of their variations.
        var parents = catalogue.Where(i => i.Type == "variable" && i.HasNoImage).ToDictionary(i => i.Id);

        // For each parent, this keeps the first picture of its first variation fill, in match
        // order.
        var fromVariations = fills
            .Where(f => f.Item.Type == "variation" && parents.ContainsKey(f.Item.ParentId))
            .GroupBy(f => f.Item.ParentId)
            .ToDictionary(g => g.Key, g => g.First().Sources.Take(1).ToList());

        var parentIds = matches
            .Where(m => m.Item != null && m.Item.Type == "variation")
            .Select(m => m.Item!.ParentId)
            .Where(id => parents.ContainsKey(id) && !fills.Any(f => f.Item.Id == id))
            .Distinct();

        foreach (var parentId in parentIds)
        {
            var parent = parents[parentId];
            // A blank parent SKU skips the lookup. An empty SourceRow stands in because the parent
            // has no workbook row.
            var own = string.IsNullOrWhiteSpace(parent.Sku)
                ? new List<ImageSource>()
                : finder.Find(new SourceRow(), parent.Sku);
            // GetValueOrDefault gives null when no variation of this parent got a picture, so the
            // parent is skipped.
            var sources = own.Count > 0 ? own : fromVariations.GetValueOrDefault(parentId);

            if (sources != null && sources.Count > 0)
                fills.Add(new ImageFill { Item = parent, Code = parent.Sku, Sources = sources });
        }

        return fills;
    }
}

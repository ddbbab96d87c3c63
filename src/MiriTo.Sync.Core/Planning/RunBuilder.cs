/*
 * Turns selected planned changes, ready drafts and image fills into one flat list of JSON
 * operations, then splits that list into numbered parts of a run. Build numbers the operations
 * with one counter in a fixed order: updates and links first, then single products, then
 * variable-product groups, then image fills. Pack hashes the whole list and copies each slice into
 * its own part body. Build records which PlannedChange or PlannedDraft produced each op id. The
 * counting helpers apply the same Blocked filter and VariantGroups threshold that Build uses.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Planning;

public static class RunBuilder
{
    /// <summary>
    /// Largest number of items in one part; for example, 1200 items give parts of 500, 500 and 200.
    /// </summary>
    public const int ItemsPerPart = 500;

    /// <summary>
    /// The id is "r", then the current Unix milliseconds in lowercase hex with no padding, then 12
    /// lowercase hex characters from 6 random bytes.
    /// </summary>
    public static string NewRunId() =>
        "r" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x", System.Globalization.CultureInfo.InvariantCulture) +
        Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();

    /// <summary>
    /// Op ids start at 1 and stay consecutive across every section. A null runId gets a fresh id.
    /// When images is null, no images are attached and no fill ops are made.
    /// </summary>
    public static BuiltRun Build(Profile profile, SourceFile file,
        IEnumerable<PlannedChange> selected, string? runId = null,
        IEnumerable<PlannedDraft>? drafts = null, bool live = false, ImageIds? images = null)
    {
        // Turns a sequence of ids into a JsonArray of numbers.
        static JsonArray Arr(IEnumerable<long> ids) => new((from id in ids select (JsonNode?)JsonValue.Create(id)).ToArray());
        runId ??= NewRunId();
        var items = new List<JsonObject>();
        var changes = new Dictionary<int, PlannedChange>();
        var draftsByOpId = new Dictionary<int, PlannedDraft>();
        var opId = 0;
        foreach (var c in selected)
        {
            opId++;
            // When the change sets no fields, the op is only a link. The expect and set
            // dictionaries go through ToJson.
            var op = new JsonObject
            {
                ["op_id"] = opId,
                ["op"] = c.Set.Count == 0 ? "link" : "update",
                ["product_id"] = c.Item.Id,
                ["expect"] = ToJson(c.Expect),
                ["set"] = ToJson(c.Set)
            };
            // A link op also records the item's current link for this source under expect "_link".
            // The cast is valid because ToJson always returns a JsonObject.
            if (c.LinkCode != null)
            {
                op["link"] = new JsonObject { ["source_id"] = profile.SourceId, ["code"] = c.LinkCode };
                ((JsonObject)op["expect"]!)["_link"] = c.Item.LinkFor(profile.SourceId);
            }
            items.Add(op);
            changes[opId] = c;
        }

        // Returns the image ids for a row code, or an empty list when there are no images or the
        // code has no entry.
        List<long> Imgs(string code)
            => images != null && images.ByCode.TryGetValue(code, out var l) ? l : [];

        // Drafts with a non-null Blocked value are dropped here, so they produce no operation at
        // all.
        var ready = (drafts ?? []).Where(d => d.Blocked == null).ToList();
        var groups = VariantGroups(ready);
        var inGroups = groups.SelectMany(g => g).ToHashSet();

        // Drafts that have a Group whose group fails the VariantGroups threshold are skipped here
        // and in the group loop. For example, a lone draft meant for a new variable product emits
        // nothing.
        foreach (var d in ready.Where(d => !inGroups.Contains(d) && d.Group == null))
        {
            opId++;
            var imageIds = Imgs(d.Row.Code);
            var set = new JsonObject
            {
                ["name"] = d.Name,
                ["manage_stock"] = true,
                ["stock_quantity"] = d.Stock
            };
            if (d.Sku.Length > 0) set["sku"] = d.Sku;
            if (d.Price != null) set["regular_price"] = d.Price;
            if (d.Barcode.Length > 0) set["barcode"] = d.Barcode;
            // Status is written only for live runs with a price. In every other case status is
            // left out and not set to any value.
            if (live && d.Price != null) set["status"] = "publish";
            if (d.CategoryIds.Count > 0)
                set["category_ids"] = new JsonArray((from id in d.CategoryIds select (JsonNode?)JsonValue.Create(id)).ToArray());
            if (d.BrandIds.Count > 0)
                set["brand_ids"] = new JsonArray((from id in d.BrandIds select (JsonNode?)JsonValue.Create(id)).ToArray());
            // The first image becomes the main image and up to 20 more become the gallery. With 25
            // images, ids[0] is the main image, ids[1..20] form the gallery, and the last 4 are
            // dropped.
            if (imageIds.Count > 0) set["image_id"] = imageIds[0];
            if (imageIds.Count > 1)
                set["gallery_ids"] = Arr(imageIds.Skip(1).Take(20));

            items.Add(new JsonObject
            {
                ["op_id"] = opId,
                ["op"] = "create_product",
                ["set"] = set,
                ["link"] = new JsonObject { ["source_id"] = profile.SourceId, ["code"] = d.Row.Code }
            });
            draftsByOpId[opId] = d;
        }

        foreach (var g in groups)
        {
            opId++;
            var order = g.Key.Members.Select(m => m.Code).ToList();
            var variations = new JsonArray();
            // Variations follow the order of the group's Members, compared without case. A code
            // missing from Members gets index -1, so it sorts first.
            foreach (var d in g.OrderBy(d => order.FindIndex(c => c.Equals(d.Row.Code, StringComparison.OrdinalIgnoreCase))))
            {
                var imageIds = Imgs(d.Row.Code);
                var v = new JsonObject
                {
                    ["code"] = d.Row.Code,
                    ["value"] = d.VariantValue,
                    ["manage_stock"] = true,
                    ["stock_quantity"] = d.Stock
                };
                if (d.Sku.Length > 0) v["sku"] = d.Sku;
                if (d.Price != null) v["regular_price"] = d.Price;
                if (d.Barcode.Length > 0) v["barcode"] = d.Barcode;
                // Each variation carries only its first image and no gallery.
                if (imageIds is { Count: > 0 }) v["image_id"] = imageIds[0];
                variations.Add(v);
            }

            // A group joining an existing parent becomes one add_variations op on ParentId. The
            // convert block is added only when Converts is set.
            if (g.Key.AddsToExisting)
            {
                var set = new JsonObject { ["variations"] = variations };
                if (g.Key.Converts)
                    set["convert"] = new JsonObject
                    {
                        ["value"] = g.Key.ParentValue,
                        ["attribute"] = g.Key.Attribute,
                        ["attribute_id"] = g.Key.AttributeId
                    };
                items.Add(new JsonObject
                {
                    ["op_id"] = opId,
                    ["op"] = "add_variations",
                    ["product_id"] = g.Key.ParentId,
                    ["set"] = set,
                    ["link"] = new JsonObject { ["source_id"] = profile.SourceId }
                });
                // Only the group's first draft is recorded for this op id, and the same happens
                // for create_variable below.
                draftsByOpId[opId] = g.First();
                continue;
            }

            var group = new JsonObject
            {
                ["name"] = g.Key.Name,
                ["attribute"] = g.Key.Attribute,
                ["variations"] = variations
            };
            // The parent's images come from the first draft, in grouping order rather than the
            // sorted variation order, that has any images.
            var imgs = g.Select(d => Imgs(d.Row.Code)).FirstOrDefault(p => p.Count > 0);
            if (imgs != null)
            {
                group["image_id"] = imgs[0];
                if (imgs.Count > 1) group["gallery_ids"] = Arr(imgs.Skip(1).Take(20));
            }
            // A new variable product is published only in a live run where every one of its drafts
            // has a price.
            if (live && g.All(d => d.Price != null)) group["status"] = "publish";
            // attribute_id is sent only when it is positive.
            if (g.Key.AttributeId > 0) group["attribute_id"] = g.Key.AttributeId;
            // Categories and brands come from the first draft that has any; the other drafts'
            // lists are ignored.
            var cats = g.Select(d => d.CategoryIds).FirstOrDefault(c => c.Count > 0);
            if (cats != null)
                group["category_ids"] = new JsonArray((from id in cats select (JsonNode?)JsonValue.Create(id)).ToArray());
            var brands = g.Select(d => d.BrandIds).FirstOrDefault(b => b.Count > 0);
            if (brands != null)
                group["brand_ids"] = new JsonArray((from id in brands select (JsonNode?)JsonValue.Create(id)).ToArray());
            items.Add(new JsonObject
            {
                ["op_id"] = opId,
                ["op"] = "create_variable",
                ["set"] = group,
                ["link"] = new JsonObject { ["source_id"] = profile.SourceId }
            });
            draftsByOpId[opId] = g.First();
        }

        // Each fill sets an image on an existing item, with expect image_id 0. Fills with no ids
        // produce no op and use no op id.
        foreach (var (item, ids) in images?.Fills ?? new List<(StoreItem, List<long>)>())
        {
            if (ids.Count == 0) continue;
            opId++;
            var set = new JsonObject { ["image_id"] = ids[0] };
            var expect = new JsonObject { ["image_id"] = 0 };
            // A gallery is filled only for non-variation items that have more than one new id and
            // an empty gallery, and it expects that gallery to still be empty.
            if (item.Type != "variation" && ids.Count > 1 && item.GalleryIds.Count == 0)
            {
                set["gallery_ids"] = Arr(ids.Skip(1).Take(20));
                expect["gallery_ids"] = new JsonArray();
            }
            items.Add(new JsonObject
            {
                ["op_id"] = opId,
                ["op"] = "update",
                ["product_id"] = item.Id,
                ["expect"] = expect,
                ["set"] = set
            });
        }

        // Source file metadata, with the modified time written in UTC to whole seconds.
        var sourceFile = new JsonObject
        {
            ["name"] = file.FileName,
            ["modified"] = file.Modified.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["sha256"] = file.Sha256,
            ["rows"] = file.Rows.Count
        };
        var run = Pack(profile, runId, items, sourceFile);
        // Pack sees only the item JSON, so the op-id maps are copied onto the returned run
        // afterwards.
        foreach (var (k, v) in changes) run.ByOpId[k] = v;
        foreach (var (k, v) in draftsByOpId) run.DraftsByOpId[k] = v;
        return run;
    }

    /// <summary>
    /// Packs ready-made items under a fresh run id with a label and zero rows. No op ids are mapped
    /// back to changes or drafts.
    /// </summary>
    public static BuiltRun BuildItems(Profile profile, List<JsonObject> items, string label) =>
        Pack(profile, NewRunId(), items, new JsonObject { ["name"] = label, ["rows"] = 0 });

    private static BuiltRun Pack(Profile profile, string runId, List<JsonObject> items, JsonObject sourceFile)
    {
        // The hash covers the compact JSON of every item, in order, before splitting. Every part
        // carries this same hash.
        var allItems = new JsonArray(items.Select(i => (JsonNode?)i.DeepClone()).ToArray());
        var itemsHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(allItems.ToJsonString()))).ToLowerInvariant();

        var run = new BuiltRun { RunId = runId, ItemsHash = itemsHash, ItemCount = items.Count };
        var chunks = items.Chunk(ItemsPerPart).ToList();
        // An empty item list still gives one part with an empty items array, so a run always has
        // at least one part.
        if (chunks.Count == 0) chunks.Add([]);
        for (var p = 0; p < chunks.Count; p++)
        {
            // Parts are numbered from 1. Nodes are deep-cloned because a System.Text.Json node can
            // belong to only one parent.
            var part = new JsonObject
            {
                ["run_id"] = runId,
                ["profile_id"] = profile.Id,
                ["source_id"] = profile.SourceId,
                ["source_file"] = sourceFile.DeepClone(),
                ["part"] = p + 1,
                ["parts"] = chunks.Count,
                ["items_hash"] = itemsHash,
                ["items"] = new JsonArray(chunks[p].Select(i => (JsonNode?)i.DeepClone()).ToArray())
            };
            run.Parts.Add(new RunPart
            {
                RunId = runId,
                Part = p + 1,
                Parts = chunks.Count,
                Body = part,
                ItemCount = chunks[p].Length
            });
        }
        return run;
    }

    /// Ready drafts grouped by their variable product; a new product needs at least two of them.
    public static List<IGrouping<VariantGroup, PlannedDraft>> VariantGroups(IEnumerable<PlannedDraft> ready) =>
        ready.Where(d => d.Group != null).GroupBy(d => d.Group!)
            .Where(g => g.Count() >= (g.Key.AddsToExisting ? 1 : 2)).ToList();

    /// Products that will be published: priced single drafts and new variable
    /// products whose drafts are all priced.
    public static int CountLive(IEnumerable<PlannedDraft> drafts)
    {
        var ready = drafts.Where(d => d.Blocked == null).ToList();
        var groups = VariantGroups(ready);
        // Single drafts count as live only when priced. Drafts from groups below the threshold are
        // counted nowhere.
        var solo = ready.Count(d => d.Group == null && d.Price != null);
        // Groups that add to existing parents are never counted, because Build never gives
        // add_variations a status.
        var variable = groups.Count(g => !g.Key.AddsToExisting && g.All(d => d.Price != null));
        return solo + variable;
    }

    /// New variations that will land on parents that already exist, and the parents.
    public static (int Parents, int Variations) CountAdded(IEnumerable<PlannedDraft> drafts)
    {
        // Parents are the add-to-existing groups that pass VariantGroups, and variations are the
        // total drafts in them.
        var groups = VariantGroups(drafts.Where(d => d.Blocked == null))
            .Where(g => g.Key.AddsToExisting).ToList();
        return (groups.Count, groups.Sum(g => g.Count()));
    }

    /// Products a run moves, as the per-run limit counts them: the items it changes and the new products.
    public static int CountMoved(IEnumerable<PlannedChange> changes, IEnumerable<PlannedDraft> drafts) =>
        changes.Select(c => c.Item.Id).Distinct().Count() + CountProducts(drafts).Total;

    /// <summary>
    /// Total is ungrouped ready drafts plus new variable groups, Variable is the number of those
    /// groups, and Products is the variations inside them. For example, 3 singles and one new group
    /// of 4 give (4, 1, 4).
    /// </summary>
    public static (int Total, int Variable, int Products) CountProducts(IEnumerable<PlannedDraft> drafts)
    {
        var ready = drafts.Where(d => d.Blocked == null).ToList();
        var groups = VariantGroups(ready);
        var variants = groups.Where(g => !g.Key.AddsToExisting).ToList();
        var variations = variants.Sum(g => g.Count());
        return (ready.Count(d => d.Group == null) + variants.Count, variants.Count, variations);
    }

    /// <summary>
    /// Null, bool, int, long and string values keep their JSON type. Any other value becomes an
    /// invariant-culture string, so a decimal 12.5 becomes "12.5".
    /// </summary>
    private static JsonObject ToJson(Dictionary<string, object?> d)
    {
        var o = new JsonObject();
        foreach (var (k, v) in d)
            o[k] = v switch
            {
                null => null,
                bool b => JsonValue.Create(b),
                int i => JsonValue.Create(i),
                long l => JsonValue.Create(l),
                string s => JsonValue.Create(s),
                _ => JsonValue.Create(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))
            };
        return o;
    }

    /// <summary>
    /// Writes compact JSON with no indentation.
    /// </summary>
    public static string Serialize(JsonNode n) => n.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
}

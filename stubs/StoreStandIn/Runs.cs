// Runs of the stand-in store (see Program.cs). The parts of a run are collected, and at
// commit its operations are applied to the catalogue one by one, each all-or-nothing. Each
// item keeps snapshots of what it changed, so a run can be undone where nobody changed
// those fields since.

using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Catalogue;

sealed class Runs(Catalogue c)
{
    const int ItemsPerPage = 100, RunsPerPage = 20;
    readonly Dictionary<string, Run> _byId = new();
    readonly List<Run> _all = new();

    public JsonObject ReceivePart(string clientId, JsonObject b)
    {
        var id = (string?)b["run_id"] ?? "";
        int part = Int(b["part"]), parts = Int(b["parts"]);
        if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,64}$") || parts < 1 || part < 1 || part > parts || b["items"] is not JsonArray items)
            throw new ApiError(400, "mirito_bad_request", "A run part needs run_id, part, parts and items.");
        if (!_byId.TryGetValue(id, out var run))
        {
            run = new Run
            {
                Id = id,
                Type = "sync",
                ClientId = clientId,
                ProfileId = (string?)b["profile_id"] ?? "",
                SourceId = (string?)b["source_id"] ?? "",
                SourceFile = b["source_file"]?.DeepClone(),
                Parts = parts
            };
            Add(run);
        }
        else if (run.ClientId != clientId || run.Status != "receiving")
            throw new ApiError(409, "mirito_run_exists", $"Run {id} was already sent.");
        else if (run.Parts != parts)
            throw new ApiError(400, "mirito_bad_request", "The parts of this run do not agree on their number.");
        run.Received[part] = (JsonArray)items.DeepClone();
        return Status(run, "none", 1);
    }

    public JsonObject Commit(string id)
    {
        var run = Find(id);
        if (run.Status != "receiving")
            return Status(run, "none", 1);
        if (run.Received.Count < run.Parts)
            throw new ApiError(409, "mirito_parts_missing", $"Only {run.Received.Count} of {run.Parts} parts of the run arrived.");
        run.CommittedAt = DateTimeOffset.UtcNow;
        foreach (var op in run.Received.Values.SelectMany(a => a))
            run.Items.Add(Apply(op as JsonObject ?? new JsonObject(), run.SourceId));
        Finish(run);
        Console.WriteLine($"Run {run.Id}: {run.Status}, {run.Items.Count} items");
        return Status(run, "none", 1);
    }

    public JsonObject Get(string id, string items, string page) =>
        Status(Find(id), items.Length == 0 ? "none" : items, page.Length == 0 ? 1 : int.Parse(page, CultureInfo.InvariantCulture));

    public JsonObject List(string page)
    {
        int pg = Math.Max(1, page.Length == 0 ? 1 : int.Parse(page, CultureInfo.InvariantCulture));
        return new JsonObject
        {
            ["runs"] = new JsonArray([.. Enumerable.Reverse(_all).Skip((pg - 1) * RunsPerPage).Take(RunsPerPage).Select(r => Status(r, "none", 1))]),
            ["total"] = _all.Count,
            ["pages"] = Math.Max(1, (_all.Count + RunsPerPage - 1) / RunsPerPage)
        };
    }

    /// <summary>A new run of type "undo" that puts back what the run's applied items changed.</summary>
    public JsonObject Undo(string id, string clientId)
    {
        var orig = Find(id);
        if (orig.Status == "receiving")
            throw new ApiError(409, "mirito_run_not_finished", "The run has not been carried out.");
        if (_all.Any(r => r.UndoOf == id && r.Status == "completed"))
            throw new ApiError(409, "mirito_already_undone", "This run was already undone.");
        var run = new Run
        {
            Id = "u" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x", CultureInfo.InvariantCulture)
                 + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
            Type = "undo",
            ClientId = clientId,
            ProfileId = orig.ProfileId,
            SourceId = orig.SourceId,
            SourceFile = orig.SourceFile?.DeepClone(),
            UndoOf = id,
            Parts = 1,
            CommittedAt = DateTimeOffset.UtcNow
        };
        run.Received[1] = new JsonArray();
        foreach (var item in Enumerable.Reverse(orig.Items).Where(i => i.Status.StartsWith("applied") && !i.Undone))
            run.Items.Add(UndoItem(item));
        Finish(run);
        Add(run);
        Console.WriteLine($"Run {run.Id} (undo of {id}): {run.Status}, {run.Items.Count} items");
        return Status(run, "none", 1);
    }

    void Add(Run run)
    {
        _byId[run.Id] = run;
        _all.Add(run);
    }

    Run Find(string id) => _byId.GetValueOrDefault(id) ?? throw new ApiError(404, "mirito_run_not_found", $"There is no run {id}.");

    static void Finish(Run run)
    {
        run.FinishedAt = DateTimeOffset.UtcNow;
        bool Failed(ItemResult i) => i.Status.StartsWith("failed");
        run.Status = run.Items.Count > 0 && run.Items.All(Failed) ? "failed"
            : run.Items.Any(i => Failed(i) || i.Status.StartsWith("skipped:conflict")) ? "completed_with_errors"
            : "completed";
    }

    static JsonObject Status(Run r, string items, int page)
    {
        var counts = new JsonObject();
        foreach (var g in r.Items.GroupBy(i => i.Status))
            counts[g.Key] = g.Count();
        var wanted = r.Items.Where(i => Wanted(i.Status, items)).ToList();
        var pages = Math.Max(1, (wanted.Count + ItemsPerPage - 1) / ItemsPerPage);
        var o = new JsonObject
        {
            ["run_id"] = r.Id,
            ["type"] = r.Type,
            ["status"] = r.Status,
            ["client_id"] = r.ClientId,
            ["profile_id"] = r.ProfileId,
            ["source_id"] = r.SourceId,
            ["counts"] = counts,
            ["undo_of"] = r.UndoOf,
            ["source_file"] = r.SourceFile?.DeepClone(),
            ["parts"] = r.Parts,
            ["parts_received"] = r.Received.Count,
            ["total"] = r.CommittedAt == null ? r.Received.Values.Sum(a => a.Count) : r.Items.Count,
            ["done"] = r.Items.Count,
            ["created_at"] = Iso(r.CreatedAt),
            ["committed_at"] = Iso(r.CommittedAt),
            ["finished_at"] = Iso(r.FinishedAt),
            ["items_page"] = page,
            ["items_pages"] = pages
        };
        if (items != "none")
            o["items"] = new JsonArray([.. wanted.Skip((page - 1) * ItemsPerPage).Take(ItemsPerPage).Select(i => i.Info.DeepClone())]);
        return o;
    }

    /// <summary>items=all, none, failed (failed and conflicts) or a list of statuses.</summary>
    static bool Wanted(string status, string filter) => filter.Split(',').Any(f => f switch
    {
        "all" => true,
        "none" => false,
        "failed" => status.StartsWith("failed") || status == "skipped:conflict",
        _ => status == f || status.StartsWith(f + ":")
    });

    static string? Iso(DateTimeOffset? t) => t?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------ operations

    ItemResult Apply(JsonObject op, string runSource)
    {
        var name = op["op"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        var info = new JsonObject
        {
            ["op_id"] = op["op_id"]?.DeepClone() ?? 0,
            ["product_id"] = op["product_id"]?.DeepClone() ?? 0,
            ["op"] = name,
            ["status"] = "",
            ["message"] = "",
            ["link"] = op["link"]?.DeepClone(),
            ["set"] = op["set"]?.DeepClone(),
            ["before"] = null,
            ["after"] = null
        };
        var result = new ItemResult { Info = info };
        var tx = new Tx(c);
        var source = (string?)(op["link"] as JsonObject)?["source_id"] ?? runSource;
        try
        {
            var set = op["set"] as JsonObject ?? new JsonObject();
            var (kind, id) = name switch
            {
                "update" or "link" => ("product", Update(tx, op, set, source)),
                "create_product" => ("product", CreateProduct(tx, op, set, source)),
                "create_variable" => ("product", CreateVariable(tx, set, source)),
                "add_variations" => ("product", AddVariations(tx, op, set, source)),
                "create_category" => ("category", CreateCategory(tx, set)),
                "create_brand" => ("brand", CreateNamed(tx, "brand", c.Brands, set)),
                "create_attribute" => ("attribute", CreateNamed(tx, "attribute", c.Attributes, set)),
                "create_option" => ("term", CreateOption(tx, set)),
                "merge_option" => ("product", MergeOption(tx, op, set)),
                "delete_option" => ("term", DeleteOption(tx, set)),
                _ => throw new OpFailed("failed:unknown_op", $"The store does not know the operation \"{name}\".")
            };
            tx.Commit();
            info["status"] = tx.Changes.Count == 0 ? "skipped:unchanged" : "applied";
            if (kind == "product") info["product_id"] = id;
            if (tx.Changes.FirstOrDefault(ch => ch.Kind == kind && ch.Id == id) is { } main)
                (info["before"], info["after"]) = Describe(main, source);
            result.Changes = tx.Changes;
        }
        catch (Exception e)
        {
            tx.Rollback();
            info["status"] = e is OpFailed f ? f.Status : "failed:invalid";
            info["message"] = e.Message;
        }
        return result;
    }

    /// <summary>"update" and "link": checks "expect" against the product, then writes "set" and the link.</summary>
    long Update(Tx tx, JsonObject op, JsonObject set, string source)
    {
        var id = Long(op["product_id"]);
        var p = tx.Edit("product", id);
        foreach (var (k, want) in op["expect"] as JsonObject ?? new JsonObject())
        {
            if (k != "_link" && !p.ContainsKey(k))
                throw new OpFailed("failed:invalid", $"Unknown field {k}.");
            var have = k == "_link" ? LinkFor(p, source) : p[k];
            if (!Matches(k, have, want))
                throw new OpFailed("skipped:conflict", $"{(k == "_link" ? "link" : k)} is {Show(have)} on the store, not {Show(want)}.");
        }
        SetFields(p, set);
        if ((op["link"] as JsonObject)?["code"] is JsonNode code && (string?)code is { Length: > 0 } text)
            SetLink(p, source, text);
        return id;
    }

    long CreateProduct(Tx tx, JsonObject op, JsonObject set, string source)
    {
        var p = NewProduct("simple", 0);
        p["status"] = "draft";
        SetFields(p, set);
        if ((string)p["name"]! == "")
            throw new OpFailed("failed:invalid", "A new product needs a name.");
        tx.Add("product", p);
        if ((string?)(op["link"] as JsonObject)?["code"] is { Length: > 0 } code)
            SetLink(p, source, code);
        return Long(p["id"]);
    }

    long CreateVariable(Tx tx, JsonObject set, string source)
    {
        var parent = NewProduct("variable", 0);
        parent["status"] = "draft";
        var own = new JsonObject();
        foreach (var k in new[] { "name", "status", "category_ids", "brand_ids", "image_id", "gallery_ids" })
            if (set.ContainsKey(k)) own[k] = set[k]?.DeepClone();
        SetFields(parent, own);
        if ((string)parent["name"]! == "")
            throw new OpFailed("failed:invalid", "A new product needs a name.");
        var attrId = Long(set["attribute_id"]);
        parent["var_attribute"] = new JsonObject
        {
            ["attribute_id"] = attrId,
            ["name"] = AttributeName(attrId, (string?)set["attribute"]),
            ["options"] = new JsonArray()
        };
        tx.Add("product", parent);
        AddVariationsTo(tx, parent, set["variations"], source);
        return Long(parent["id"]);
    }

    /// <summary>New variations on a variable product, or on a simple product that "convert"
    /// turns into a variable one (its own stock, prices and links move to its first variation).</summary>
    long AddVariations(Tx tx, JsonObject op, JsonObject set, string source)
    {
        var id = Long(op["product_id"]);
        var parent = tx.Edit("product", id);
        if (set["convert"] is JsonObject convert)
        {
            if ((string?)parent["type"] != "simple")
                throw new OpFailed("skipped:conflict", $"Product {id} is no longer a simple product.");
            var attrId = Long(convert["attribute_id"]);
            var attrName = AttributeName(attrId, (string?)convert["attribute"]);
            var value = OptionName(tx, attrId, (string?)convert["value"]);
            var first = NewProduct("variation", id);
            foreach (var k in new[] { "sku", "barcode", "regular_price", "sale_price", "sale_from", "sale_to", "stock_status", "manage_stock", "stock_quantity", "links" })
                first[k] = parent[k]?.DeepClone();
            first["name"] = (string?)parent["name"] + " - " + value;
            first["_option"] = value;
            foreach (var k in new[] { "sku", "barcode", "regular_price", "sale_price" })
                parent[k] = "";
            parent["type"] = "variable";
            parent["sale_from"] = parent["sale_to"] = parent["stock_quantity"] = null;
            parent["manage_stock"] = false;
            parent["links"] = new JsonArray();
            parent["var_attribute"] = new JsonObject { ["attribute_id"] = attrId, ["name"] = attrName, ["options"] = new JsonArray(value) };
            tx.Add("product", first);
        }
        else if ((string?)parent["type"] != "variable" || parent["var_attribute"] is not JsonObject)
            throw new OpFailed("skipped:conflict", $"Product {id} is not a product with variants.");
        AddVariationsTo(tx, parent, set["variations"], source);
        return id;
    }

    void AddVariationsTo(Tx tx, JsonObject parent, JsonNode? variations, string source)
    {
        var list = Items(variations).ToList();
        if (list.Count == 0)
            throw new OpFailed("failed:invalid", "No variations were given.");
        var va = (JsonObject)parent["var_attribute"]!;
        var options = (JsonArray)va["options"]!;
        var parentId = Long(parent["id"]);
        foreach (var v in list)
        {
            var value = OptionName(tx, Long(va["attribute_id"]), (string?)v["value"]);
            if (options.Any(o => Same((string?)o, value)))
                throw new OpFailed("failed:exists", $"Product {parentId} already has the option {value}.");
            options.Add(value);
            var p = NewProduct("variation", parentId);
            p["name"] = (string?)parent["name"] + " - " + value;
            SetFields(p, new JsonObject(v.Where(kv => kv.Key is not ("code" or "value")).Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone()))));
            p["_option"] = value;
            tx.Add("product", p);
            if ((string?)v["code"] is { Length: > 0 } code)
                SetLink(p, source, code);
        }
        // In this stub, a parent is in stock only when some variation is "instock", and otherwise
        // out of stock. WooCommerce's own stock sync for a variable product gives "onbackorder"
        // when no variation is in stock but one is on backorder.
        parent["stock_status"] = c.Products.Values.Any(p => Long(p["parent_id"]) == parentId && (string?)p["stock_status"] == "instock")
            ? "instock" : "outofstock";
    }

    string AttributeName(long attrId, string? name)
    {
        if (attrId > 0)
            return (string?)(c.Attributes.GetValueOrDefault(attrId) ?? throw new OpFailed("failed:not_found", $"Attribute {attrId} is not on the store."))["name"] ?? "";
        return string.IsNullOrWhiteSpace(name) ? throw new OpFailed("failed:invalid", "The attribute has no name.") : name.Trim();
    }

    /// <summary>The option's name: for a global attribute its term's spelling, made if it is new.</summary>
    string OptionName(Tx tx, long attrId, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new OpFailed("failed:invalid", "A variation has no value.");
        value = value.Trim();
        if (attrId == 0)
            return value;
        if (c.Terms.Values.FirstOrDefault(t => Long(t["attribute_id"]) == attrId && Same((string?)t["name"], value)) is { } term)
            return (string)term["name"]!;
        tx.Add("term", new JsonObject { ["id"] = 0L, ["attribute_id"] = attrId, ["name"] = value, ["slug"] = Slug(value) });
        return value;
    }

    long CreateCategory(Tx tx, JsonObject set)
    {
        var name = Name(set);
        var parent = Long(set["parent_id"]);
        if (parent > 0 && !c.Categories.ContainsKey(parent))
            throw new OpFailed("failed:not_found", $"Category {parent} is not on the store.");
        if (c.Categories.Values.Any(x => Long(x["parent"]) == parent && Same((string?)x["name"], name)))
            throw new OpFailed("failed:exists", $"The category {name} already exists there.");
        return Long(tx.Add("category", new JsonObject { ["id"] = 0L, ["name"] = name, ["parent"] = parent })["id"]);
    }

    static long CreateNamed(Tx tx, string kind, SortedDictionary<long, JsonObject> table, JsonObject set)
    {
        var name = Name(set);
        if (table.Values.Any(x => Same((string?)x["name"], name)))
            throw new OpFailed("failed:exists", $"The {kind} {name} already exists.");
        return Long(tx.Add(kind, new JsonObject { ["id"] = 0L, ["name"] = name })["id"]);
    }

    long CreateOption(Tx tx, JsonObject set)
    {
        var attrId = Long(set["attribute_id"]);
        var name = Name(set);
        if (!c.Attributes.ContainsKey(attrId))
            throw new OpFailed("failed:not_found", $"Attribute {attrId} is not on the store.");
        if (c.Terms.Values.Any(t => Long(t["attribute_id"]) == attrId && Same((string?)t["name"], name)))
            throw new OpFailed("failed:exists", $"The option {name} already exists.");
        return Long(tx.Add("term", new JsonObject { ["id"] = 0L, ["attribute_id"] = attrId, ["name"] = name, ["slug"] = Slug(name) })["id"]);
    }

    /// <summary>The product's options "from" become the option "to", on the product and its variations.</summary>
    long MergeOption(Tx tx, JsonObject op, JsonObject set)
    {
        var id = Long(op["product_id"]);
        var attrId = Long(set["attribute_id"]);
        var to = c.Terms.GetValueOrDefault(Long(set["to"]));
        if (to == null || Long(to["attribute_id"]) != attrId)
            throw new OpFailed("failed:not_found", "The option to keep is not on the store.");
        var from = (set["from"] as JsonArray ?? throw new OpFailed("failed:invalid", "from is missing."))
            .Select(t => c.Terms.GetValueOrDefault(Long(t))).OfType<JsonObject>().Select(t => (string)t["name"]!).ToList();
        var toName = (string)to["name"]!;
        bool Merged(string? s) => from.Any(f => Same(f, s));

        var p = tx.Edit("product", id);
        if (p["var_attribute"] is not JsonObject va || Long(va["attribute_id"]) != attrId)
            throw new OpFailed("skipped:conflict", $"Product {id} does not vary by this attribute.");
        var options = ((JsonArray)va["options"]!).Select(o => (string)o!).Select(o => Merged(o) ? toName : o)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        va["options"] = new JsonArray([.. options.Select(o => (JsonNode)o)]);
        foreach (var v in c.Products.Values.Where(v => Long(v["parent_id"]) == id && Merged((string?)v["_option"])).ToList())
            tx.Edit("product", Long(v["id"]))["_option"] = toName;
        return id;
    }

    long DeleteOption(Tx tx, JsonObject set)
    {
        var attrId = Long(set["attribute_id"]);
        if (!c.Attributes.ContainsKey(attrId))
            throw new OpFailed("failed:not_found", $"Attribute {attrId} is not on the store.");
        foreach (var t in set["term_ids"] as JsonArray ?? throw new OpFailed("failed:invalid", "term_ids is missing."))
            if (c.Terms.GetValueOrDefault(Long(t)) is { } term && Long(term["attribute_id"]) == attrId)
                tx.Delete("term", Long(t));
        return 0;
    }

    /// <summary>Writes the StoreItem fields of "set" onto a product, with WooCommerce's stock status rule.</summary>
    void SetFields(JsonObject p, JsonObject set)
    {
        foreach (var (k, v) in set)
            p[k] = k switch
            {
                "name" => string.IsNullOrWhiteSpace((string?)v) ? throw new OpFailed("failed:invalid", "The name cannot be empty.") : ((string)v!).Trim(),
                "sku" => Sku(p, (string?)v ?? ""),
                "barcode" => (string?)v ?? "",
                "regular_price" or "sale_price" => Price(k, v),
                "sale_from" or "sale_to" => (string?)v,
                "manage_stock" => (bool)v!,
                "stock_quantity" => v is null ? null : Int(v),
                "stock_status" => OneOf(k, (string?)v, "instock", "outofstock", "onbackorder"),
                "status" => OneOf(k, (string?)v, "publish", "draft", "private", "pending"),
                "category_ids" => Ids(v, c.Categories, "Category"),
                "brand_ids" => Ids(v, c.Brands, "Brand"),
                "gallery_ids" => Ids(v, null, "Image"),
                "image_id" => Long(v),
                _ => throw new OpFailed("failed:invalid", $"The field {k} cannot be set.")
            };
        if ((bool)p["manage_stock"]!)
        {
            var q = Int(p["stock_quantity"]);
            p["stock_quantity"] = q;
            if ((string?)p["stock_status"] != "onbackorder" || q > 0)
                p["stock_status"] = q > 0 ? "instock" : "outofstock";
        }
    }

    string Sku(JsonObject p, string sku)
    {
        sku = sku.Trim();
        if (sku.Length > 0 && c.Products.Values.FirstOrDefault(x => Same((string?)x["sku"], sku) && Long(x["id"]) != Long(p["id"])) is { } other)
            throw new OpFailed("failed:duplicate_sku", $"The SKU {sku} is already used by product {other["id"]}.");
        return sku;
    }

    static string Price(string field, JsonNode? v)
    {
        var s = v is JsonValue x && !x.TryGetValue<string>(out _) ? x.ToJsonString() : ((string?)v ?? "").Trim();
        if (s.Length > 0 && !(decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d >= 0))
            throw new OpFailed("failed:invalid", $"{field} \"{s}\" is not a price.");
        return s;
    }

    static string OneOf(string field, string? v, params string[] allowed) =>
        allowed.Contains(v) ? v! : throw new OpFailed("failed:invalid", $"{field} cannot be \"{v}\".");

    static JsonArray Ids(JsonNode? v, SortedDictionary<long, JsonObject>? table, string what)
    {
        var ids = (v as JsonArray ?? []).Select(Long).Distinct().ToList();
        foreach (var id in ids.Where(id => table != null && !table.ContainsKey(id)))
            throw new OpFailed("failed:not_found", $"{what} {id} is not on the store.");
        return new JsonArray([.. ids.Select(id => (JsonNode)id)]);
    }

    static string Name(JsonObject set) =>
        string.IsNullOrWhiteSpace((string?)set["name"]) ? throw new OpFailed("failed:invalid", "A name is needed.") : ((string)set["name"]!).Trim();

    static JsonNode? LinkFor(JsonObject p, string source) =>
        Items(p["links"]).FirstOrDefault(l => (string?)l["source_id"] == source)?["code"]?.DeepClone();

    static void SetLink(JsonObject p, string source, string code)
    {
        if (Items(p["links"]).FirstOrDefault(l => (string?)l["source_id"] == source) is { } link)
            link["code"] = code;
        else
            ((JsonArray)p["links"]!).Add(new JsonObject { ["source_id"] = source, ["code"] = code });
    }

    /// <summary>"expect" against the store: prices as numbers, id lists as sets, no image as 0.</summary>
    static bool Matches(string field, JsonNode? have, JsonNode? want)
    {
        if (field is "regular_price" or "sale_price")
        {
            string a = Text(have), b = Text(want);
            return a == b || decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out var x)
                          && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out var y) && x == y;
        }
        if (field is "category_ids" or "brand_ids" or "gallery_ids")
            return (have as JsonArray ?? []).Select(Long).ToHashSet().SetEquals((want as JsonArray ?? []).Select(Long));
        if (field == "image_id")
            return Long(have) == Long(want);
        return (have?.ToJsonString() ?? "null") == (want?.ToJsonString() ?? "null");
    }

    static string Text(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : n?.ToJsonString() ?? "";

    static string Show(JsonNode? n) => n == null ? "empty" : n is JsonValue v && v.TryGetValue<string>(out var s) ? $"\"{s}\"" : n.ToJsonString();

    /// <summary>The item's before/after: the changed fields, the link as "_link"; a new thing whole.</summary>
    static (JsonObject? Before, JsonObject? After) Describe(Change ch, string source)
    {
        if (ch.Before == null || ch.After == null)
            return (ch.Before == null ? null : Public(ch.Before), ch.After == null ? null : Public(ch.After));
        JsonObject before = new(), after = new();
        foreach (var k in ChangedKeys(ch.Before, ch.After).Where(k => !k.StartsWith('_')))
        {
            var key = k == "links" ? "_link" : k;
            before[key] = k == "links" ? LinkFor(ch.Before, source) : ch.Before[k]?.DeepClone();
            after[key] = k == "links" ? LinkFor(ch.After, source) : ch.After[k]?.DeepClone();
        }
        return (before, after);
    }

    public static IEnumerable<string> ChangedKeys(JsonObject a, JsonObject b) =>
        a.Select(kv => kv.Key).Union(b.Select(kv => kv.Key))
            .Where(k => k != "modified_gmt" && !JsonNode.DeepEquals(a[k], b[k])).ToList();

    // ------------------------------------------------------------------ undo

    /// <summary>Puts back the item's before-values, only where its after-values still stand.</summary>
    ItemResult UndoItem(ItemResult orig)
    {
        var info = new JsonObject
        {
            ["op_id"] = orig.Info["op_id"]?.DeepClone(),
            ["product_id"] = orig.Info["product_id"]?.DeepClone(),
            ["op"] = orig.Info["op"]?.DeepClone(),
            ["status"] = "",
            ["message"] = "",
            ["link"] = null,
            ["set"] = null,
            ["before"] = orig.Info["after"]?.DeepClone(),
            ["after"] = orig.Info["before"]?.DeepClone()
        };
        var result = new ItemResult { Info = info };
        var tx = new Tx(c);
        try
        {
            foreach (var ch in orig.Changes)
            {
                var cur = tx.Get(ch.Kind, ch.Id);
                var what = $"{ch.Kind} {ch.Id}";
                if (ch.After == null && cur != null)
                    throw new OpFailed("skipped:conflict", $"The {what} is back on the store.");
                if (ch.Before == null && cur != null && ChangedKeys(ch.After!, cur).Any())
                    throw new OpFailed("skipped:conflict", $"The {what} was changed since.");
                if (ch.Before != null && ch.After != null)
                {
                    if (cur == null)
                        throw new OpFailed("skipped:conflict", $"The {what} is no longer on the store.");
                    foreach (var k in ChangedKeys(ch.Before, ch.After))
                        if (!JsonNode.DeepEquals(cur[k], ch.After[k]))
                            throw new OpFailed("skipped:conflict", $"{k} of {what} was changed since: it is {Show(cur[k])} now.");
                }
            }
            foreach (var ch in Enumerable.Reverse(orig.Changes))
            {
                if (ch.Before == null)
                    tx.Delete(ch.Kind, ch.Id);
                else if (ch.After == null)
                    tx.Add(ch.Kind, (JsonObject)ch.Before.DeepClone(), ch.Id);
                else
                {
                    var e = tx.Edit(ch.Kind, ch.Id);
                    foreach (var k in ChangedKeys(ch.Before, ch.After))
                        if (ch.Before.ContainsKey(k)) e[k] = ch.Before[k]?.DeepClone();
                        else e.Remove(k);
                }
            }
            tx.Commit();
            info["status"] = tx.Changes.Count == 0 ? "skipped:unchanged" : "applied";
            result.Changes = tx.Changes;
            orig.Undone = true;
        }
        catch (OpFailed e)
        {
            tx.Rollback();
            info["status"] = e.Status;
            info["message"] = e.Message;
        }
        return result;
    }
}

sealed class Run
{
    public required string Id, Type, ClientId;
    public string ProfileId = "", SourceId = "", Status = "receiving";
    public string? UndoOf;
    public JsonNode? SourceFile;
    public int Parts;
    public readonly SortedDictionary<int, JsonArray> Received = new();
    public readonly DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset? CommittedAt, FinishedAt;
    public readonly List<ItemResult> Items = new();
}

sealed class ItemResult
{
    public required JsonObject Info;   // RunItemResult: op_id, product_id, op, status, message, link, set, before, after
    public List<Change> Changes = new();
    public bool Undone;
    public string Status => (string)Info["status"]!;
}

/// <summary>One thing an item changed: a snapshot before (null: made by the item) and after (null: deleted).</summary>
sealed class Change(string kind, long id, JsonObject? before)
{
    public string Kind => kind;
    public long Id => id;
    public JsonObject? Before => before;
    public JsonObject? After;
}

/// <summary>Why an item was not applied: its status ("skipped:conflict", "failed:...") and message.</summary>
sealed class OpFailed(string status, string message) : Exception(message)
{
    public string Status => status;
}

/// <summary>The changes of one item: noted before they happen, rolled back if the item fails.</summary>
sealed class Tx(Catalogue c)
{
    public readonly List<Change> Changes = new();

    public JsonObject? Get(string kind, long id) => c.Table(kind).GetValueOrDefault(id);

    /// <summary>The thing, noted before the caller changes it.</summary>
    public JsonObject Edit(string kind, long id)
    {
        var e = Get(kind, id) ?? throw new OpFailed("failed:not_found", $"The {kind} {id} is not on the store.");
        Note(kind, id, e);
        return e;
    }

    public JsonObject Add(string kind, JsonObject e, long id = 0)
    {
        id = id > 0 ? id : c.NewId();
        e["id"] = id;
        Note(kind, id, null);
        c.Table(kind)[id] = e;
        return e;
    }

    public void Delete(string kind, long id)
    {
        if (Get(kind, id) is not { } e) return;
        Note(kind, id, e);
        c.Table(kind).Remove(id);
    }

    void Note(string kind, long id, JsonObject? e)
    {
        if (!Changes.Any(ch => ch.Kind == kind && ch.Id == id))
            Changes.Add(new Change(kind, id, (JsonObject?)e?.DeepClone()));
    }

    /// <summary>Stamps changed products, keeps the deleted ones for catalogue deltas, and takes the after-snapshots.</summary>
    public void Commit()
    {
        var now = DateTimeOffset.UtcNow;
        Changes.RemoveAll(ch => ch.Before != null && Get(ch.Kind, ch.Id) is { } cur && !Runs.ChangedKeys(ch.Before, cur).Any());
        foreach (var ch in Changes)
        {
            var cur = Get(ch.Kind, ch.Id);
            if (ch.Kind == "product")
            {
                c.Removed.RemoveAll(r => r.Id == ch.Id);
                if (cur == null) c.Removed.Add((ch.Id, now));
                else cur["modified_gmt"] = Catalogue.Stamp(now);
            }
            ch.After = (JsonObject?)cur?.DeepClone();
        }
    }

    public void Rollback()
    {
        foreach (var ch in Enumerable.Reverse(Changes))
            if (ch.Before == null) c.Table(ch.Kind).Remove(ch.Id);
            else c.Table(ch.Kind)[ch.Id] = ch.Before;
        Changes.Clear();
    }
}

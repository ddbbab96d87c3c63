// The stand-in store's data (see Program.cs): products, categories, brands, attributes with
// their terms, media, orders and shared settings, all in memory. Products are kept as
// JsonObjects in the StoreItem shape; keys starting with "_" are internal and never sent.

using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

sealed class Catalogue
{
    public const string PluginVersion = "1.0.9", WcVersion = "10.3.0";

    public string SiteName = "Stand-in Shop", Currency = "EUR";
    public readonly SortedDictionary<long, JsonObject> Products = new();    // StoreItem shape, "_option" on variations
    public readonly SortedDictionary<long, JsonObject> Categories = new();  // {id, name, parent}
    public readonly SortedDictionary<long, JsonObject> Brands = new();      // {id, name}
    public readonly SortedDictionary<long, JsonObject> Attributes = new();  // {id, name}
    public readonly SortedDictionary<long, JsonObject> Terms = new();       // {id, attribute_id, name, slug}
    public readonly List<(long Id, DateTimeOffset At)> Removed = new();     // deleted products
    readonly Dictionary<string, long> _media = new(StringComparer.OrdinalIgnoreCase);
    readonly List<JsonObject> _orders = new();
    readonly Dictionary<string, (int Version, JsonNode? Value)> _settings = new();
    long _lastId;

    public long NewId() => ++_lastId;

    public SortedDictionary<long, JsonObject> Table(string kind) => kind switch
    {
        "product" => Products,
        "category" => Categories,
        "brand" => Brands,
        "attribute" => Attributes,
        "term" => Terms,
        _ => throw new ArgumentException(kind)
    };

    /// <summary>The file: site_name, currency, categories, brands, attributes (with terms), products in the
    /// StoreItem shape (a variation names its option in "option") and orders.</summary>
    public static Catalogue Load(string path)
    {
        var doc = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var c = new Catalogue
        {
            SiteName = (string?)doc["site_name"] ?? "Stand-in Shop",
            Currency = (string?)doc["currency"] ?? "EUR"
        };
        foreach (var n in Items(doc["categories"]))
            c.Categories[Long(n["id"])] = new JsonObject { ["id"] = Long(n["id"]), ["name"] = (string?)n["name"] ?? "", ["parent"] = Long(n["parent"]) };
        foreach (var n in Items(doc["brands"]))
            c.Brands[Long(n["id"])] = new JsonObject { ["id"] = Long(n["id"]), ["name"] = (string?)n["name"] ?? "" };
        foreach (var a in Items(doc["attributes"]))
        {
            c.Attributes[Long(a["id"])] = new JsonObject { ["id"] = Long(a["id"]), ["name"] = (string?)a["name"] ?? "" };
            foreach (var t in Items(a["terms"]))
                c.Terms[Long(t["id"])] = new JsonObject
                {
                    ["id"] = Long(t["id"]),
                    ["attribute_id"] = Long(a["id"]),
                    ["name"] = (string?)t["name"] ?? "",
                    ["slug"] = (string?)t["slug"] ?? Slug((string?)t["name"] ?? "")
                };
        }
        var loaded = Stamp(DateTimeOffset.UtcNow.AddHours(-1));   // so that deltas show only later changes
        foreach (var n in Items(doc["products"]))
        {
            var p = NewProduct((string?)n["type"] ?? "simple", Long(n["parent_id"]), Long(n["id"]));
            foreach (var (k, v) in n)
                if (k is not ("id" or "parent_id" or "type" or "option"))
                    p[k] = v?.DeepClone();
            foreach (var k in new[] { "regular_price", "sale_price" })
                p[k] = p[k] is JsonValue v && !v.TryGetValue<string>(out _) ? v.ToJsonString() : (string?)p[k] ?? "";
            if (p["image_id"] is null) p["image_id"] = 0L;
            if (!n.ContainsKey("manage_stock")) p["manage_stock"] = n["stock_quantity"] is not null;
            if ((bool)p["manage_stock"]! && p["stock_quantity"] is null) p["stock_quantity"] = 0;
            if (!n.ContainsKey("stock_status"))
                p["stock_status"] = (bool)p["manage_stock"]! && (int)p["stock_quantity"]! <= 0 ? "outofstock" : "instock";
            p["modified_gmt"] = (string?)n["modified_gmt"] ?? loaded;
            if (n["option"] is { } option) p["_option"] = (string?)option;
            c.Products[Long(p["id"])] = p;
        }
        foreach (var o in Items(doc["orders"]))
            c._orders.Add((JsonObject)o.DeepClone());

        c._lastId = new[] { c.Products, c.Categories, c.Brands, c.Attributes, c.Terms }
            .SelectMany(t => t.Keys).Append(1000).Max();
        return c;
    }

    /// <summary>A product in the StoreItem shape with every field at its default.</summary>
    public static JsonObject NewProduct(string type, long parentId, long id = 0) => new()
    {
        ["id"] = id,
        ["parent_id"] = parentId,
        ["type"] = type,
        ["sku"] = "",
        ["barcode"] = "",
        ["name"] = "",
        ["regular_price"] = "",
        ["sale_price"] = "",
        ["sale_from"] = null,
        ["sale_to"] = null,
        ["stock_status"] = "instock",
        ["manage_stock"] = false,
        ["stock_quantity"] = null,
        ["status"] = "publish",
        ["category_ids"] = new JsonArray(),
        ["brand_ids"] = new JsonArray(),
        ["links"] = new JsonArray(),
        ["gallery_ids"] = new JsonArray(),
        ["image_id"] = 0L,
        ["var_attribute"] = null,
        ["modified_gmt"] = Stamp(DateTimeOffset.UtcNow)
    };

    /// <summary>A copy without the internal "_" keys.</summary>
    public static JsonObject Public(JsonObject o) =>
        new(o.Where(kv => !kv.Key.StartsWith('_')).Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone())));

    // ------------------------------------------------------------------ answers

    public JsonObject CatalogueAnswer(string page, string perPage, string modifiedAfter, string ids)
    {
        int pg = Math.Max(1, Num(page, 1)), per = Math.Clamp(Num(perPage, 100), 1, 500);
        IEnumerable<JsonObject> items = Products.Values;
        var removed = new List<long>();
        if (ids.Length > 0)
        {
            var want = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => long.Parse(s, CultureInfo.InvariantCulture)).ToHashSet();
            items = items.Where(p => want.Contains(Long(p["id"])));
            removed.AddRange(want.Where(id => !Products.ContainsKey(id)).Order());
        }
        if (modifiedAfter.Length > 0)
        {
            var since = Time(modifiedAfter);
            items = items.Where(p => Time((string)p["modified_gmt"]!) >= since);
            removed.AddRange(Removed.Where(r => r.At >= since && !Products.ContainsKey(r.Id)).Select(r => r.Id).Distinct());
        }
        var list = items.ToList();
        return new JsonObject
        {
            ["items"] = new JsonArray([.. list.Skip((pg - 1) * per).Take(per).Select(Public)]),
            ["removed"] = new JsonArray([.. (pg == 1 ? removed : new List<long>()).Select(id => (JsonNode)id)]),
            ["server_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["total"] = list.Count,
            ["pages"] = Math.Max(1, (list.Count + per - 1) / per)
        };
    }

    public JsonArray CategoriesAnswer() => new([.. Categories.Values.Select(c => new JsonObject
    {
        ["id"] = Long(c["id"]),
        ["name"] = (string?)c["name"],
        ["parent"] = Long(c["parent"]),
        ["count"] = Products.Values.Count(p => (string?)p["type"] != "variation" && HasId(p["category_ids"], Long(c["id"])))
    })]);

    public JsonObject BrandsAnswer() => new()
    {
        ["taxonomy"] = "product_brand",
        ["brands"] = new JsonArray([.. Brands.Values.Select(b => new JsonObject
        {
            ["id"] = Long(b["id"]),
            ["name"] = (string?)b["name"],
            ["count"] = Products.Values.Count(p => (string?)p["type"] != "variation" && HasId(p["brand_ids"], Long(b["id"])))
        })])
    };

    /// <summary>Attributes with their terms; a term is used by the variable products that list it
    /// among their options (products, count) and by their variations (uses).</summary>
    public JsonArray AttributesAnswer() => new([.. Attributes.Values.Select(a =>
    {
        var id = Long(a["id"]);
        var parents = Products.Values.Where(p => p["var_attribute"] is JsonObject va && Long(va["attribute_id"]) == id).ToList();
        var terms = Terms.Values.Where(t => Long(t["attribute_id"]) == id).Select(t =>
        {
            var name = (string)t["name"]!;
            var products = parents.Where(p => ((JsonArray)p["var_attribute"]!["options"]!).Any(o => Same((string?)o, name)))
                .Select(p => Long(p["id"])).ToList();
            var uses = Products.Values.Count(v => Same((string?)v["_option"], name) && parents.Any(p => Long(p["id"]) == Long(v["parent_id"])));
            return new JsonObject
            {
                ["id"] = Long(t["id"]),
                ["name"] = name,
                ["slug"] = (string?)t["slug"],
                ["count"] = products.Count,
                ["uses"] = uses,
                ["products"] = new JsonArray([.. products.Select(x => (JsonNode)x)])
            };
        });
        return new JsonObject { ["id"] = id, ["name"] = (string?)a["name"], ["terms"] = new JsonArray([.. terms]) };
    })]);

    public JsonObject OrdersAnswer(string createdAfter, string status, string page)
    {
        const int per = 50;
        var after = createdAfter.Length > 0 ? Time(createdAfter) : DateTimeOffset.MinValue;
        var statuses = status.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var list = _orders.Where(o => (statuses.Length == 0 || statuses.Contains((string?)o["status"]))
                                      && Time((string?)o["created_gmt"] ?? "") > after).ToList();
        int pg = Math.Max(1, Num(page, 1));
        return new JsonObject
        {
            ["orders"] = new JsonArray([.. list.Skip((pg - 1) * per).Take(per).Select(o => o.DeepClone())]),
            ["total"] = list.Count,
            ["pages"] = Math.Max(1, (list.Count + per - 1) / per)
        };
    }

    public JsonObject FindMedia(string sha256)
    {
        var found = new JsonObject();
        foreach (var sha in sha256.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (_media.TryGetValue(sha, out var id)) found[sha] = id;
        return new JsonObject { ["found"] = found };
    }

    public JsonObject AddMedia(JsonObject b)
    {
        var sha = (string?)b["sha256"] ?? "";
        var mime = (string?)b["mime"] ?? "";
        var data = Convert.FromBase64String((string?)b["data"] ?? "");
        if (!mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) || data.Length == 0)
            throw new ApiError(400, "mirito_bad_image", "Only images can be uploaded.");
        if (!Convert.ToHexString(SHA256.HashData(data)).Equals(sha, StringComparison.OrdinalIgnoreCase))
            throw new ApiError(400, "mirito_bad_image", "The image does not match its sha256.");
        if (!_media.TryGetValue(sha, out var id))
            _media[sha] = id = NewId();
        return new JsonObject { ["id"] = id };
    }

    public JsonObject Setting(string key)
    {
        CheckKey(key);
        var (version, value) = _settings.GetValueOrDefault(key);
        return new JsonObject { ["key"] = key, ["version"] = version, ["value"] = value?.DeepClone() };
    }

    /// <summary>Body {base_version, value}: written only over the version the client read.</summary>
    public JsonObject PutSetting(string key, JsonObject b)
    {
        CheckKey(key);
        var (version, _) = _settings.GetValueOrDefault(key);
        if (Int(b["base_version"]) != version)
            throw new ApiError(409, "mirito_conflict", "The setting was changed by another PC in the meantime.",
                new JsonObject { ["version"] = version });
        _settings[key] = (version + 1, b["value"]?.DeepClone());
        return Setting(key);
    }

    static void CheckKey(string key)
    {
        if (!Regex.IsMatch(key, "^[A-Za-z0-9_.-]{1,100}$"))
            throw new ApiError(400, "mirito_bad_request", "Not a valid setting key.");
    }

    // ------------------------------------------------------------------ helpers

    public static IEnumerable<JsonObject> Items(JsonNode? n) => (n as JsonArray ?? []).OfType<JsonObject>();

    public static long Long(JsonNode? n) => n switch
    {
        null => 0,
        JsonValue v when v.TryGetValue<long>(out var l) => l,
        JsonValue v when v.TryGetValue<int>(out var i) => i,
        _ => throw new FormatException($"{n.ToJsonString()} is not a whole number.")
    };

    public static int Int(JsonNode? n) => checked((int)Long(n));

    static int Num(string s, int fallback) => s.Length == 0 ? fallback : int.Parse(s, CultureInfo.InvariantCulture);

    public static bool HasId(JsonNode? ids, long id) => ids is JsonArray a && a.Any(x => Long(x) == id);

    public static bool Same(string? a, string? b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    public static string Slug(string name) => Regex.Replace(name.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

    /// <summary>WooCommerce's GMT form, without a zone.</summary>
    public static string Stamp(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    public static DateTimeOffset Time(string s) =>
        DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}

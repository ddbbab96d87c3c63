using System.Text.Json.Nodes;
using MiriTo.Sync.Core.Model;
using static MiriTo.Sync.Core.Norm;

namespace MiriTo.Sync.Core.Planning;

/// <summary>
/// Turns product edits into one batch item, or nothing when nothing changed.
/// The changes are what the user typed in the drawer. The expect block names the
/// exact words the user saw, so the plugin can check the product before it changes
/// anything.
/// </summary>
public static class ProductEdit
{
    /// <summary>
    /// Returns null when nothing differs. Throws ArgumentException on a bad name, price, stock or
    /// status. Name, categories and brands are never set on a variation. dp is handed to Price for
    /// formatting.
    /// </summary>
    public static JsonObject? Item(StoreItem p, ProductChanges c, int dp, int opId = 1)
    {
        var set = new JsonObject();
        var expect = new JsonObject();
        var variation = p.Type == "variation";

        var name = c.Name;
        if (name is not null && !variation && name.Trim() != p.Name)
        {
            var length = name.Trim().Length;
            if (length > 200 || length == 0)
                throw new ArgumentException("A product name is needed (up to 200 characters).");
            set["name"] = name.Trim();
            expect["name"] = p.Name;
        }

        var regular = c.RegularPrice;
        // Prices are compared as parsed numbers, so typing "10" over a stored "10.00" is not a
        // change.
        if (regular is not null && Changed(regular, p.RegularPrice))
        {
            var price = ParsePrice(regular) ?? throw new ArgumentException($"\"{regular}\" is not a price.");
            if (price <= 0) throw new ArgumentException("The price must be more than 0.");
            set["regular_price"] = Price(price, dp);
            expect["regular_price"] = p.RegularPrice;
        }

        var sale = c.SalePrice;
        if (sale is not null && Changed(sale, p.SalePrice))
        {
            // A blank sale price clears the sale and skips the range check.
            if (sale.Trim().Length == 0) set["sale_price"] = "";
            else
            {
                var amount = ParsePrice(sale) ?? throw new ArgumentException($"\"{sale}\" is not a price.");
                // The sale is checked against the regular price this same edit sets, else the
                // stored one. If neither parses, only the above-zero check applies. Example:
                // regular set to 20 and sale 25 throws.
                var regularPrice = ParsePrice((string?)set["regular_price"] ?? p.RegularPrice);
                if (amount <= 0 || (regularPrice is not null && amount >= regularPrice))
                    throw new ArgumentException("The sale price must be more than 0 and lower than the regular price.");
                set["sale_price"] = Price(amount, dp);
            }
            expect["sale_price"] = p.SalePrice;
        }

        if (c.StockQuantity is { } stock && stock != p.StockQuantity)
        {
            if (stock < 0) throw new ArgumentException("Stock cannot be below 0.");
            // Setting a quantity turns stock counting on. The old quantity is only put in expect
            // when counting was already on.
            if (!p.ManageStock)
            {
                set["manage_stock"] = true;
                expect["manage_stock"] = false;
            }
            set["stock_quantity"] = stock;
            if (p.ManageStock) expect["stock_quantity"] = p.StockQuantity;
        }

        var status = c.Status;
        if (status is not null && status != p.Status)
        {
            // Variations may not become draft; Hide uses "private" for them instead.
            if (!Statuses.Contains(status) || (variation && status == "draft"))
                throw new ArgumentException($"Status {status} is not possible here.");
            set["status"] = status;
            expect["status"] = p.Status;
        }

        // Ignores order and duplicates. Ids sorts and dedupes, so set and expect always come out
        // in the same shape.
        if (c.CategoryIds is { } cats && !variation && !SameSet(cats, p.CategoryIds))
        {
            set["category_ids"] = Ids(cats);
            expect["category_ids"] = Ids(p.CategoryIds);
        }
        if (c.BrandIds is { } brands && !variation && !SameSet(brands, p.BrandIds))
        {
            set["brand_ids"] = Ids(brands);
            expect["brand_ids"] = Ids(p.BrandIds);
        }

        if (set.Count == 0) return null;
        return new JsonObject
        {
            ["op_id"] = opId,
            ["op"] = "update",
            ["product_id"] = p.Id,
            ["expect"] = expect,
            ["set"] = set,
        };
    }

    /// <summary>True if these changes leave a sale price at or above the new regular price.</summary>
    public static bool DropsSale(StoreItem p, ProductChanges c)
    {
        // True only when the regular price changes to a number and the sale price is left alone. A
        // stored sale that is 0 or does not parse never counts. Example: stored sale 15, new
        // regular 15 gives true.
        var regular = c.RegularPrice;
        decimal newRegular;
        if (regular is not null && Changed(regular, p.RegularPrice) && ParsePrice(regular) is { } r) newRegular = r;
        else return false;

        var sale = c.SalePrice;
        if (sale is not null && Changed(sale, p.SalePrice)) return false;
        var sp = ParsePrice(p.SalePrice);
        return sp is > 0 && newRegular <= sp;
    }

    /// <summary>After the result matters, the overview row can show what the server wrote.</summary>
    public static void Apply(StoreItem p, JsonObject item)
    {
        // Expects an item shaped by Item or Hide, with a "set" object. Only keys present in it are
        // copied, and a null sale price becomes "".
        var set = item["set"]!.AsObject();
        if (set["name"] is { } n) p.Name = (string)n!;
        if (set["regular_price"] is { } rp) p.RegularPrice = (string)rp!;
        if (set.ContainsKey("sale_price")) p.SalePrice = (string?)set["sale_price"] ?? "";
        if (set["manage_stock"] is { } ms) p.ManageStock = (bool)ms!;
        if (set["stock_quantity"] is { } sq) p.StockQuantity = (int)sq!;
        if (set["status"] is { } st) p.Status = (string)st!;
        if (set["category_ids"] is JsonArray ca) p.CategoryIds = [.. ca.Select(x => (long)x!)];
        if (set["brand_ids"] is JsonArray ba) p.BrandIds = [.. ba.Select(x => (long)x!)];
    }

    /// <summary>Status "publish" with stock zero. Nothing to plan if the product is already hidden.</summary>
    public static JsonObject? Hide(StoreItem p, int opId = 1)
    {
        // Returns null when the item already has the hidden status. Only the status is expected,
        // so a status changed meanwhile stops the write.
        var hidden = p.Type == "variation" ? "private" : "draft";
        if (p.Status == hidden) return null;
        return new JsonObject
        {
            ["op_id"] = opId,
            ["op"] = "update",
            ["product_id"] = p.Id,
            ["expect"] = new JsonObject { ["status"] = p.Status },
            ["set"] = new JsonObject { ["status"] = hidden },
        };
    }

    /// <summary>
    /// Stock zero, status "publish". Stock is only looked at when this store counts it;
    /// otherwise the product is set to "Out of stock".
    /// </summary>
    public static JsonObject? OutOfStock(StoreItem p, int opId = 1)
    {
        JsonObject set, expect;
        // A counted product goes to quantity 0, any other to "outofstock". Returns null when it is
        // already there.
        if (p.ManageStock)
        {
            if (p.StockQuantity == 0) return null;
            set = new JsonObject { ["stock_quantity"] = 0 };
            expect = new JsonObject { ["stock_quantity"] = p.StockQuantity };
        }
        else
        {
            if (p.StockStatus == "outofstock") return null;
            set = new JsonObject { ["stock_status"] = "outofstock" };
            expect = new JsonObject { ["stock_status"] = p.StockStatus };
        }
        return new JsonObject
        {
            ["op_id"] = opId,
            ["op"] = "update",
            ["product_id"] = p.Id,
            ["expect"] = expect,
            ["set"] = set,
        };
    }

    public static readonly string[] Statuses = ["publish", "draft", "private"];

    /// <summary>
    /// Text that does not parse counts as changed unless both sides are blank. Item then throws on
    /// it. Example: "abc" over "12" is a change, and then an error.
    /// </summary>
    private static bool Changed(string typed, string current)
    {
        var a = ParsePrice(typed);
        if (a is null) return typed.Trim().Length > 0 || current.Trim().Length > 0;
        return ParsePrice(current) != a;
    }

    private static bool SameSet(IEnumerable<long> a, IEnumerable<long> b) =>
        a.Distinct().OrderBy(x => x).SequenceEqual(b.Distinct().OrderBy(x => x));

    private static JsonArray Ids(IEnumerable<long> ids) =>
        new([.. ids.Distinct().OrderBy(x => x).Select(id => JsonValue.Create(id))]);
}

/// <summary>
/// Part is 1-based and Parts is the total count of parts in the run.
/// </summary>
public sealed class RunPart
{
    public required string RunId { get; init; }
    public int Part { get; init; }
    public int Parts { get; init; }
    public required JsonObject Body { get; init; }
    public int ItemCount { get; init; }
}

/// <summary>
/// The items of a run, split into payloads, and a table from <c>op_id</c> to the
/// matching change of the plan.
/// </summary>
public sealed class BuiltRun
{
    public required string RunId { get; init; }
    public required string ItemsHash { get; init; }
    public int ItemCount { get; init; }
    public List<RunPart> Parts { get; } = [];
    public Dictionary<int, PlannedChange> ByOpId { get; } = [];
    /// <summary>Items of the run that are a draft. Keyed with the same <c>op_id</c> as above.</summary>
    public Dictionary<int, PlannedDraft> DraftsByOpId { get; } = [];
}

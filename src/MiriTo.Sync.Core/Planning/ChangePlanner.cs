using System.Globalization;
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Pricing;

namespace MiriTo.Sync.Core.Planning;

/// <summary>
/// A change that is held back is not removed; it is shown separately and
/// applied only if the user allows it.
/// </summary>
public sealed class PlannedChange
{
    public required SourceRow Row { get; init; }
    public required StoreItem Item { get; init; }
    /// <summary>The normalized numbers, matching what is stored and what is sent.</summary>
    public Dictionary<string, object?> Set { get; } = new();
    /// <summary>What the item holds for each field we change; kept for the audit log.</summary>
    public Dictionary<string, object?> Expect { get; } = new();
    public string RuleName { get; set; } = "";
    public string MatchedBy { get; init; } = "";
    public string? LinkCode { get; set; }
    public List<(HoldReason Reason, string Detail)> Holds { get; } = new();
    public bool IsHeld => Holds.Count > 0;
    /// <summary>
    /// Chosen in the review list. Starts as everything that is not held, so an
    /// item carrying any reason waits for a person even when the profile does
    /// not hold anything back by itself.
    /// </summary>
    public bool Selected { get; set; } = true;

    public bool ChangesStock => Set.ContainsKey("stock_quantity") || Set.ContainsKey("manage_stock")
        || Set.ContainsKey("stock_status");
    public bool ChangesPrice => Set.ContainsKey("regular_price") || Set.ContainsKey("sale_price");
    /// <summary>
    /// True when the only action is writing the code link onto the item.
    /// </summary>
    public bool OnlyLink => Set.Count == 0 && LinkCode != null;

    // What the screen shows.
    public string StockBefore => !Item.ManageStock ? "not tracked" : Item.StockQuantity?.ToString(CultureInfo.InvariantCulture) ?? "—";
    public string StockAfter => Set.TryGetValue("stock_quantity", out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : StockBefore;
    public string PriceBefore => Item.RegularPrice;
    public string PriceAfter => Set.TryGetValue("regular_price", out var v) ? (string)v! : Item.RegularPrice;
    public string SaleBefore => Item.SalePrice;
    public string SaleAfter => Set.TryGetValue("sale_price", out var v) ? (string?)v ?? "" : Item.SalePrice;
    /// <summary>True when the change would mark the item sold out.</summary>
    public bool GoesOutOfStock
    {
        get
        {
            // Only items that are in stock right now count; one already out of stock or on
            // back-order never counts here.
            if (Item.StockStatus != "instock") return false;
            // The quantity is stored as an int by PlanOne, which is what the pattern test relies
            // on.
            if (Set.TryGetValue("stock_quantity", out var v) && v is int q && q <= 0) return true;
            return Set.TryGetValue("stock_status", out var s) && s as string == "outofstock";
        }
    }
}

public sealed class Plan
{
    public List<PlannedChange> Changes { get; } = new();
    public List<RowMatch> NewItems { get; } = new();
    public List<PlannedDraft> Drafts { get; } = new();
    public List<RowMatch> Ambiguous { get; } = new();
    public List<StoreItem> Unlinked { get; } = new();
    public List<(StoreItem Item, string Reason)> Orphans { get; } = new();
    public List<SourceRow> IgnoredRows { get; } = new();
    public int Unchanged { get; set; } = 0;
    public List<SourceWarning> FileWarnings { get; } = new();
    /// <summary>
    /// Why the whole run is held back, for example the file changes almost
    /// every item at once, which usually means the wrong columns or the
    /// wrong file were matched. Null when nothing tripped the check.
    /// </summary>
    public string? RunHold { get; set; }
    /// <summary>
    /// The numbers behind the warning, so the screen can say "78 of 100 items
    /// would change" instead of a bare message.
    /// </summary>
    public int RunHoldItems { get; set; }
    public int RunHoldPrices { get; set; }
    public int RunHoldOutOfStock { get; set; }
    public int RunHoldOf { get; set; }

    /// <summary>The items the bulk check counts: price moves and stock reaching zero.</summary>
    public static bool InRunHold(PlannedChange c) => c.ChangesPrice || c.GoesOutOfStock;
    public IEnumerable<PlannedChange> Held => Changes.Where(c => c.IsHeld);
    /// <summary>Changes the user has kept ticked to send.</summary>
    public IEnumerable<PlannedChange> ToPublish => Changes.Where(c => c.Selected);
    /// <summary>True when the user is sending nothing but the items with no reason to stop.</summary>
    public bool SendsEverySafeChange => Changes.Where(c => !c.IsHeld).All(c => c.Selected);
}

public static class ChangePlanner
{
    /// <summary>
    /// Builds the list of changes to send. Nothing here changes the store.
    /// </summary>
    public static Plan Build(Profile profile, SourceFile file, MatchSet matches, StoreInfo store,
        IReadOnlyDictionary<long, int>? ordersSinceExport = null)
    {
        var plan = new Plan();
        plan.FileWarnings.AddRange(file.Warnings);
        // Price decimals are the site's setting, read from the connected site
        // rather than assumed to be two.
        var dp = store.PriceDecimals;

        // Duplicate rows are found only through the warning text prefix, so renaming that message
        // turns off the duplicate hold.
        var dupRows = new HashSet<int>(file.Warnings
            .Where(w => w.Message.StartsWith("Duplicate"))
            .Select(w => w.RowNumber));

        foreach (var m in matches.Rows)
        {
            // Ignore lists are checked before the match kind, so ignored new or ambiguous rows
            // land in IgnoredRows too. New rows have no item, hence the null test.
            if (profile.IgnoredCodes.Contains(m.Row.Code)
                || m.Item is not null && profile.IgnoredProductIds.Contains(m.Item.Id))
            {
                plan.IgnoredRows.Add(m.Row);
                continue;
            }
            if (m.Kind == MatchKind.New) { plan.NewItems.Add(m); continue; }
            if (m.Kind == MatchKind.Ambiguous) { plan.Ambiguous.Add(m); continue; }

            var pc = PlanOne(profile, m, dp, ordersSinceExport);
            if (profile.Holds.HoldDuplicates && dupRows.Contains(m.Row.RowNumber))
                pc.Holds.Add((HoldReason.Duplicate, "The code or barcode appears more than once in the file."));

            // This is checked after the holds are added, so a row with nothing to set or link is
            // counted as unchanged and its reasons do not reach the list.
            if (pc.Set.Count == 0 && pc.LinkCode is null) { plan.Unchanged++; continue; }
            // Only the items that carry a reason start unticked; the rest are
            // already chosen, so the user is asked once, about the risky ones.
            pc.Selected = !pc.IsHeld;
            plan.Changes.Add(pc);
        }

        plan.Unlinked.AddRange(matches.Unlinked.Where(i => !profile.IgnoredProductIds.Contains(i.Id)));
        plan.Orphans.AddRange(matches.Orphans.Where(o => !profile.IgnoredProductIds.Contains(o.Item.Id)));

        // A file that re-prices or marks out of stock nearly everything is
        // almost always matching against the wrong file or the wrong columns,
        // not ordinary ongoing change. Once that happens the whole run waits
        // for a person to look at it.
        int withWebsite = matches.Rows.Count(r => r.Kind == MatchKind.Matched) + matches.Unlinked.Count + matches.Orphans.Count;
        int repricing = plan.Changes.Count(Plan.InRunHold);
        // Sites with 20 or fewer website items are never held as a whole. With 100 items and a 50%
        // limit, 51 items that change price or go out of stock trip the hold and 50 do not. The
        // count includes ignored items, since it is taken from the matches rather than from the
        // plan.
        if (withWebsite > 20 && repricing > withWebsite * (double)(profile.Holds.MaxShareChangingPercent / 100m))
        {
            int price = plan.Changes.Count(c => c.ChangesPrice);
            int stock = plan.Changes.Count(c => c.GoesOutOfStock);
            plan.RunHold = $"{repricing} of {withWebsite} website items would change price or go out of stock" +
                $" ({price} prices, {stock} out of stock). Check that the right file and columns are used.";
            plan.RunHoldItems = repricing;
            plan.RunHoldPrices = price;
            plan.RunHoldOutOfStock = stock;
            plan.RunHoldOf = withWebsite;
        }
        return plan;
    }

    private static PlannedChange PlanOne(Profile profile, RowMatch m, int dp,
        IReadOnlyDictionary<long, int>? orders)
    {
        var row = m.Row;
        // PlanOne is reached only for kinds other than New and Ambiguous.
        var item = m.Item!;
        var pc = new PlannedChange { Row = row, Item = item, MatchedBy = m.By };

        // ---------------- stock ----------------
        // Stock is sent as a number only when we track stock on that item or
        // the profile asks for it. Otherwise only in/out of stock is sent,
        // which is the safe thing to do for an item whose stock is managed
        // somewhere else.
        var stock = profile.Stock;
        if (stock.SyncStock && row.Stock is { } sourceStock)
        {
            var q = sourceStock;
            if (q < 0)
            {
                // The source uses negative numbers for back-order or unknown.
                if (profile.Holds.HoldNegativeStock)
                    pc.Holds.Add((HoldReason.NegativeStock, $"Stock in the file is {sourceStock:0.##}; it will be set to 0."));
                // The target below is floored at 0 in either case.
                if (stock.ClampNegativeToZero) q = 0;
            }
            // Unpublished sales have not left the site yet, so their quantity
            // comes off before this number is written; otherwise the next
            // export would still count them and subtract again.
            if (orders is not null && orders.TryGetValue(item.Id, out var soldUnpublished)) q -= soldUnpublished;
            // Only the largest buffer whose scope covers this row and item is taken off; buffers
            // are not added together. With buffers of 2 and 5 in scope, 5 comes off.
            // DefaultIfEmpty keeps Max from throwing when no buffer applies.
            q -= stock.Buffers
                .Where(b => PriceEngine.InScope(b.Scope, row, item))
                .Select(b => b.Units)
                .DefaultIfEmpty(0)
                .Max();
            var whole = Math.Floor(q);
            // Fractions round down and anything below zero becomes 0; for example 7.9 gives 7 and
            // -1.5 gives 0. The 0 for an oversized number is never sent, because the branch below
            // only adds a hold.
            int target = whole > int.MaxValue ? 0 : (int)Math.Max(0, whole);

            // A number past the range the site can hold is not one the
            // business kept. Holding that item back for a person to check is a
            // better answer than clamping it to 0, which would mark something
            // out of stock on the strength of an unusable number.
            if (whole > int.MaxValue)
            {
                pc.Holds.Add((HoldReason.BadStock,
                    $"Stock in the file is {sourceStock:0.##}, more than the website can hold; the stock is not changed."));
            }
            else if (stock.EnableStockTracking || item.ManageStock)
            {
                if (!item.ManageStock)
                {
                    // We chose to start tracking; that is a config change.
                    pc.Set["manage_stock"] = true;
                    pc.Expect["manage_stock"] = false;
                }
                // When tracking starts, the quantity is always sent, even if it matches the stored
                // number. The expected value is then null, because a quantity on an untracked item
                // holds nothing.
                if (!item.ManageStock || item.StockQuantity != target)
                {
                    pc.Set["stock_quantity"] = target;
                    pc.Expect["stock_quantity"] = item.ManageStock ? item.StockQuantity : null;
                }
            }
            else
            {
                // The target already has unpublished sales and buffers taken off, so a buffer
                // alone can mark an item out of stock.
                var status = target > 0 ? "instock" : "outofstock";
                if (item.StockStatus != status)
                {
                    pc.Set["stock_status"] = status;
                    pc.Expect["stock_status"] = item.StockStatus;
                }
            }
        }

        // ---------------- price ----------------
        var decision = PriceEngine.Decide(profile.PriceRules, row, item, dp);
        // The rule name is shown even when no field changes.
        pc.RuleName = decision.Rule?.Name ?? "No rule (keep price)";

        // A rule that keeps the website price never raises this hold.
        if (decision.Problem is not null && profile.Holds.HoldZeroPrice
            && decision.Rule is { Formula: not PriceFormula.KeepWebsite })
            pc.Holds.Add((HoldReason.ZeroPrice, decision.Problem + "; the website price is kept."));

        if (!decision.Keep)
        {
            // A limit set on the rule wins over the profile's limit.
            var max = decision.Rule?.MaxChangePercent ?? profile.Holds.MaxPriceChangePercent;
            var oldRegular = Norm.ParsePrice(item.RegularPrice);

            if (decision.Regular is { } newRegular && oldRegular != newRegular)
            {
                pc.Set["regular_price"] = Norm.Price(newRegular, dp);
                pc.Expect["regular_price"] = item.RegularPrice;
                // Skipped when the old price is missing or zero, which also avoids dividing by
                // zero. Going from 10 to 13 is +30%; with a 25% limit that change is held.
                if (oldRegular is > 0 && Math.Abs(newRegular - oldRegular.Value) / oldRegular.Value * 100 > max)
                    pc.Holds.Add((HoldReason.PriceJump,
                        $"Price changes by {(newRegular - oldRegular.Value) / oldRegular.Value * 100:+0.#;-0.#}% ({item.RegularPrice} → {Norm.Price(newRegular, dp)})."));
            }

            var oldSale = Norm.ParsePrice(item.SalePrice);
            var hadSale = !string.IsNullOrEmpty(item.SalePrice);
            if (decision.Sale is { } newSale)
            {
                if (oldSale != newSale
                    && (!hadSale || decision.Rule!.ExistingSale != default || decision.Rule.Target != default))
                {
                    pc.Set["sale_price"] = Norm.Price(newSale, dp);
                    pc.Expect["sale_price"] = item.SalePrice;
                    if (oldSale is > 0 && Math.Abs(newSale - oldSale.Value) / oldSale.Value * 100 > max)
                        pc.Holds.Add((HoldReason.SaleJump,
                            $"Sale price changes by {(newSale - oldSale.Value) / oldSale.Value * 100:+0.#;-0.#}% ({item.SalePrice} → {Norm.Price(newSale, dp)})."));
                }
            }
            else if (decision.ClearSale && hadSale)
            {
                // An empty string clears the sale; SaleAfter reads it back as "".
                pc.Set["sale_price"] = "";
                pc.Expect["sale_price"] = item.SalePrice;
            }

            // Catch a sale that would not be a sale, for example an existing
            // sale above the new regular price. Holding it here, for a person
            // to choose, is safer than sending it.
            if (pc.ChangesPrice)
            {
                var afterSale = Norm.ParsePrice(pc.SaleAfter);
                if (afterSale is > 0)
                {
                    var after = Norm.ParsePrice(pc.PriceAfter);
                    if (after is { } reg && afterSale.Value >= reg)
                        pc.Holds.Add((HoldReason.SaleNotLower,
                            $"The sale price {Norm.Price(afterSale.Value, dp)} would not be lower than the regular price {Norm.Price(reg, dp)}."));
                }
            }
        }

        if (m.NeedsLink)
            pc.LinkCode = row.Code;

        return pc;
    }
}

/// <summary>A planned new item. <see cref="Blocked"/> is set when it cannot be created yet.</summary>
public sealed class PlannedDraft
{
    public required SourceRow Row { get; init; }
    public string Name { get; init; } = "";
    public string Sku { get; init; } = "";
    public string? Price { get; init; }
    public string Barcode { get; init; } = "";
    public int Stock { get; init; }
    public List<long> CategoryIds { get; init; } = new();
    public string CategoryFrom { get; init; } = "";
    public List<long> BrandIds { get; init; } = new();
    /// <summary>Where <see cref="BrandIds"/> came from.</summary>
    public string BrandFrom { get; init; } = "";
    /// <summary>Where the price came from.</summary>
    public string PriceFrom { get; init; } = "rule";
    /// <summary>The variable product this item joins, if any.</summary>
    public VariantGroup? Group { get; init; }
    /// <summary>This child's value of the parent's variation attribute.</summary>
    public string VariantValue { get; init; } = "";
    public string? Blocked { get; init; }
}

/// <summary>
/// A proposed important category for a brand, with the evidence so the
/// person looking at it can tell whether to trust it. The evidence is the
/// point: a share of "1 of 3" is not anywhere near as convincing as "40 of 55".
/// </summary>
public sealed record CategorySuggestion(List<long> CategoryIds, int Votes, int Of);

/*
 * Exercises planning from a supplier CSV to a plan: CoreData writes the file and profile, Matcher
 * pairs rows with website items, and ChangePlanner decides stock and price changes, per-change
 * holds and a run-wide hold. Separate tests cover PriceEngine rounding and rule choice, RunBuilder
 * splitting a run into parts and numbering its operations, VariantNaming, and DraftPlanner naming,
 * pricing and blocking new products. CSV rows follow CoreData.Header: code, name, stock, price,
 * barcode, supplier code, category, brand.
 */
using MiriTo.Sync.Core.Import;
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Pricing;

namespace MiriTo.Sync.Tests;

public class CorePlanningTests
{
    [Theory]
    [InlineData(true, true, 0, "stock_quantity", 7)]
    [InlineData(true, true, 2, "stock_quantity", 5)]       // the buffer for the category is kept back
    [InlineData(false, true, 0, "manage_stock", true)]      // untracked: tracking is switched on
    [InlineData(false, false, 0, "stock_status", "instock")] // untracked and left so: only in/out of stock
    public void Planner_sets_stock_by_how_the_item_is_tracked(bool managed, bool tracking, int buffer, string key, object value)
    {
        // Row A1 has 7 in stock and category Hair, and the item linked to A1 has 9, so every case
        // expects exactly one change.
        var p = CoreData.Profile(CoreData.Csv("A1,,7,,,,Hair"));
        p.Stock.EnableStockTracking = tracking;
        // The buffer scope says "hair" while the row says "Hair", so the category is expected to
        // match without regard to case. With a buffer of 2, 7 - 2 gives the 5 expected.
        p.Stock.Buffers.Add(new() { Units = buffer, Scope = new() { Kind = ScopeKind.SourceCategory, Values = ["hair"] } });
        var item = CoreData.Item(1, link: "A1", stock: 9);
        // Untracked items start out of stock, so switching them to "instock" is still a change.
        if (!managed) (item.ManageStock, item.StockStatus) = (false, "outofstock");

        var c = Assert.Single(CoreData.Plan(p, item).Changes);

        Assert.Equal(value, c.Set[key]);
        Assert.True(c.Selected);
    }

    [Theory]
    [InlineData("A1,,5,20", "", HoldReason.PriceJump)]
    [InlineData("A1,,5,0", "", HoldReason.ZeroPrice)]
    [InlineData("A1,,-3,10", "", HoldReason.NegativeStock)]
    [InlineData("A1,,5,10.5", "11.00", HoldReason.SaleNotLower)]
    [InlineData("A1,,6,10,123|B1,,5,10,123", "", HoldReason.Duplicate)]
    public void Planner_holds_a_risky_change_back_for_a_person(string rows, string sale, HoldReason why)
    {
        // Rows separated by | become separate CSV lines. In the Duplicate case, the two rows share
        // the barcode 123.
        var p = CoreData.Profile(CoreData.Csv(rows.Split('|')));
        p.PriceRules = [new PriceRule()]; // the file's price as it is

        // The item is priced 10.00. A file price of 20 doubles it (PriceJump), 0 gives ZeroPrice,
        // and stock -3 gives NegativeStock. A price of 10.5 becomes 10.50, and a sale price of
        // 11.00 is then not lower.
        var plan = CoreData.Plan(p, CoreData.Item(1, sku: "A1", sale: sale));

        var c = Assert.Single(plan.Changes);
        Assert.Equal([why], c.Holds.Select(h => h.Reason));
        Assert.False(c.Selected);
        // Even the zero-price row must not plan a price of "0.00".
        Assert.NotEqual("0.00", c.PriceAfter);
    }

    [Theory]
    [InlineData(21, 9, true)]   // 9 of 21 is past 40 %
    [InlineData(21, 8, false)]
    [InlineData(20, 20, false)] // too few website items to judge by share
    public void Planner_holds_the_whole_run_when_too_many_items_reprice(int items, int changing, bool held)
    {
        // The first `changing` rows carry price 11 and the rest 10, against items at 10.00, so
        // exactly `changing` items reprice. With 21 items, 8 of 21 is about 38 %, under the 40 %
        // limit.
        var p = CoreData.Profile(CoreData.Csv([.. Enumerable.Range(1, items).Select(i => $"C{i},,5,{(i <= changing ? 11 : 10)}")]));
        p.PriceRules = [new PriceRule()];

        var plan = CoreData.Plan(p, [.. Enumerable.Range(1, items).Select(i => CoreData.Item(i, link: $"C{i}"))]);

        // Changes under a run hold still count as not held here: the run hold sits beside the
        // per-change holds, not inside them.
        Assert.Equal(changing, plan.Changes.Count(c => !c.IsHeld));
        Assert.Equal(held, plan.RunHold is not null);
        // RunHoldPrices is the repricing count and RunHoldOf the item count; both are 0 without a
        // hold.
        Assert.Equal(held ? (changing, items) : (0, 0), (plan.RunHoldPrices, plan.RunHoldOf));
    }

    /// <summary>
    /// Worked cases: 15.195 to the nearest 0.05 gives 15.20, and down to 0.5 gives 15.00. 20.40
    /// rounded up by 0.01 stays 20.40, then takes the .99 ending for 20.99. With mode None, only
    /// the ending applies: 12.34 goes to 11.99 and 12.80 goes to 12.99. Values arrive as double
    /// because attribute arguments cannot be decimal.
    /// </summary>
    [Theory]
    [InlineData(15.195, RoundingMode.Nearest, 0.05, null, 15.20)]
    [InlineData(15.195, RoundingMode.Down, 0.5, null, 15.00)]
    [InlineData(20.40, RoundingMode.Up, 0.01, 0.99, 20.99)]
    [InlineData(12.34, RoundingMode.None, 0, 0.99, 11.99)] // the nearest .99 is below
    [InlineData(12.80, RoundingMode.None, 0, 0.99, 12.99)] // and here above
    public void Price_rounds_to_the_step_then_to_the_ending(double raw, RoundingMode mode, double step, double? ending, double expected) =>
        Assert.Equal((decimal)expected, PriceEngine.Round((decimal)raw,
            new Rounding { Mode = mode, Step = (decimal)step, Ending = (decimal?)ending }, 2));

    [Fact]
    public void Price_comes_from_the_first_rule_whose_scope_takes_the_row()
    {
        // Rules are tried in order. K1 keeps the website price, hair rows get Value 50, and
        // anything else is doubled, rounded up in steps of 1 and given a .99 ending.
        PriceRule[] rules = [
            new() { Scope = new() { Kind = ScopeKind.Codes, Values = ["K1"] }, Formula = PriceFormula.KeepWebsite },
            new() { Scope = new() { Kind = ScopeKind.SourceCategory, Values = ["hair"] }, Formula = PriceFormula.MarginPercent,
                    Value = 50, Target = PriceTarget.RegularFromFormulaSaleFromBase },
            new() { Formula = PriceFormula.Multiply, Value = 2, Rounding = new() { Mode = RoundingMode.Up, Step = 1, Ending = 0.99m } }];
        // Prices has four slots, and only the first, 10, is set.
        static SourceRow Row(string code, string? cat) => new() { Code = code, Category = cat, Prices = [10m, null, null, null] };

        Assert.True(PriceEngine.Decide(rules, Row("K1", "Hair"), null, 2).Keep);
        var hair = PriceEngine.Decide(rules, Row("H1", "Hair"), null, 2);
        // The base of 10 with Value 50 becomes 15.
        Assert.Equal((15m, 10m), (hair.Regular, hair.Sale)); // marked up, with the file's price as the sale
        // N1 has no category, so it falls to the third rule: 10 × 2 = 20, which stays 20 when
        // rounded up by 1 and then takes the ending for 20.99.
        Assert.Equal(20.99m, PriceEngine.Decide(rules, Row("N1", null), null, 2).Regular);
    }

    [Fact]
    public void Run_is_split_into_parts_of_500_items()
    {
        var p = CoreData.Profile("x.csv");
        var changes = Enumerable.Range(1, 500).Select(i =>
        {
            var c = new PlannedChange { Row = new() { Code = $"C{i}" }, Item = new() { Id = i } };
            c.Set["stock_quantity"] = i;
            return c;
        }).ToList();
        // The 501st change sets nothing; it only carries a LinkCode, so it goes out as a link
        // operation.
        changes.Add(new PlannedChange { Row = new() { Code = "L1" }, Item = new() { Id = 501 }, LinkCode = "L1" });
        var draft = new PlannedDraft { Row = new() { Code = "N1" }, Name = "New", Sku = "N1", Price = "9.99" };

        // 500 stock changes, one link and one draft make 502 operations: a full part of 500 and a
        // tail of 2.
        var run = RunBuilder.Build(p, new SourceFile { FullPath = "x.csv" }, changes, "run-1", [draft]);

        Assert.Equal(502, run.ItemCount);
        Assert.Equal([500, 2], run.Parts.Select(x => x.ItemCount));
        // Every part carries the part count, the run id and the items hash of the whole run.
        Assert.All(run.Parts, x => Assert.Equal((2, "run-1", run.ItemsHash),
            ((int)x.Body["parts"]!, (string)x.Body["run_id"]!, (string)x.Body["items_hash"]!)));
        var tail = run.Parts[1].Body["items"]!.AsArray();
        Assert.Equal(("link", "L1"), ((string)tail[0]!["op"]!, (string)tail[0]!["link"]!["code"]!));
        // The draft's link source_id is "acme", the profile's SourceId from CoreData.Profile.
        Assert.Equal(("create_product", "acme"), ((string)tail[1]!["op"]!, (string)tail[1]!["link"]!["source_id"]!));
        // Operation ids start at 1 and follow input order: change i gets id i, and the draft after
        // the 501 changes gets 502.
        Assert.Same(changes[0], run.ByOpId[1]);
        Assert.Same(draft, run.DraftsByOpId[502]);
    }

    [Fact]
    public void Draft_of_a_new_variant_group_with_no_second_member_is_neither_sent_nor_counted()
    {
        // The group has only one member, so no variant group can be formed from it.
        var group = new VariantGroup { Name = "Tee", Members = [new() { Code = "N1" }] };
        PlannedDraft[] drafts = [new() { Row = new() { Code = "N1" }, Name = "Tee S", Price = "9.99", Group = group }];

        var run = RunBuilder.Build(CoreData.Profile("x.csv"), new SourceFile { FullPath = "x.csv" }, [], "run-1", drafts);

        Assert.Equal(0, run.ItemCount);
        Assert.Equal((0, 0, 0), RunBuilder.CountProducts(drafts));
        Assert.Equal(0, RunBuilder.CountLive(drafts));
    }

    [Fact]
    public void Variant_values_are_what_the_names_do_not_share_and_a_lone_name_keeps_its_own()
    {
        // The shared word "Winter" becomes the parent, and the differing words become the member
        // values.
        Assert.Equal(("Winter", "White|Yellow"), Pair(VariantNaming.Suggest(["Winter White", "Winter Yellow"])));
        // A lone name, here with the code N1, keeps its full name as both parent and value.
        Assert.Equal(("Shampoo 250 ml", "Shampoo 250 ml"), Pair(VariantNaming.Suggest(["Shampoo 250 ml"], ["N1"])));

        static (string, string) Pair((string Parent, List<string> Members) s) => (s.Parent, string.Join("|", s.Members));
    }

    [Fact]
    public void Draft_plan_names_prices_files_and_blocks_new_products()
    {
        // N1 has the name "shampoo EXTRA", stock -2 and category hair. N2's supplier code is
        // TAKEN. N3 and N4 share supplier code S9. N5 has no supplier code.
        var p = CoreData.Profile(CoreData.Csv(
            "M1,,1,1,,,Nails",   // already on the website, in category 8
            "N1,shampoo EXTRA,-2,4,,,hair",
            "N2,,1,4,,TAKEN",
            "N3,,1,4,,S9,Nails",
            "N4,,1,4,,S9",
            "N5,,1,4"));
        // The new-product rule with Value 2 doubles the file price, so N1's 4 becomes "8.00".
        p.NewProducts.PriceRules = [new() { Value = 2 }];
        // The map key "Hair" is expected to take N1's category "hair".
        p.NewProducts.CategoryMap["Hair"] = [5];
        // A per-item price for N5 is expected to win over the rule, with "item" as its source.
        p.NewProducts.Items["N5"] = new() { Price = 9.99m };
        var onSite = CoreData.Item(1, sku: "M1");
        onSite.CategoryIds = [8];
        // The site SKU "taken" is expected to clash with N2's supplier code TAKEN despite the case
        // difference.
        StoreItem[] site = [onSite, CoreData.Item(2, sku: "taken", type: "variable")];
        var file = SourceReader.Read(p);
        var matches = Matcher.Match(p, file.Rows, site);

        // SuggestCategories learns from matched rows: M1 is in Nails and sits in category 8 on the
        // site, so N3 in Nails is offered category 8.
        var d = DraftPlanner.Plan(p, matches.Rows.Where(m => m.Kind == MatchKind.New).Select(m => m.Row), site,
            DraftPlanner.SuggestCategories(matches.Matched), 2).ToDictionary(x => x.Row.Code);

        Assert.Equal(["N1", "N2", "N3", "N4", "N5"], d.Keys);
        // The name is title-cased, stock -2 becomes 0, and with no supplier code the SKU is the
        // row code.
        Assert.Equal(("Shampoo Extra", "N1", "8.00", 0, "map"), (d["N1"].Name, d["N1"].Sku, d["N1"].Price, d["N1"].Stock, d["N1"].CategoryFrom));
        Assert.Equal([5L], d["N1"].CategoryIds);
        Assert.Contains("already used", d["N2"].Blocked);
        Assert.Equal(("S9", "suggested", null), (d["N3"].Sku, d["N3"].CategoryFrom, d["N3"].Blocked));
        Assert.Equal([8L], d["N3"].CategoryIds);
        // N3 and N4 share S9, yet only N4 is expected to be blocked; N3 keeps the SKU.
        Assert.Contains("appears twice", d["N4"].Blocked);
        Assert.Equal(("9.99", "item"), (d["N5"].Price, d["N5"].PriceFrom));
    }
}

/*
 * Runs SyncEngine against CoreTestStore. PrepareAsync reads the CSV, subtracts recent orders,
 * matches rows and plans changes. PublishAsync sends the chosen changes and drafts, then records a
 * LocalRun and, for a completed run, the file hash. Setup gives one fixture covering a link, SKU
 * matches, a held price jump, new products, a variant group and an ignored code.
 */
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Storage;

namespace MiriTo.Sync.Tests;

public class CoreSyncTests
{
    static LocalStore NewDb() => new(Path.Combine(TestHome.NewFolder(), "sync.db"));

    /// <summary>A1 is linked (9 in stock; 7 in the file, 2 sold since), B2 found by SKU goes 10 → 12,
    /// D4 doubles its price (held), C3 is new, E5 and F6 are a new product with two variants, G7 is ignored.</summary>
    static (Profile, CoreTestStore) Setup()
    {
        var p = CoreData.Profile(CoreData.Csv("A1,Alpha,7,10", "B2,Beta,5,12", "C3,Gamma,4,20", "D4,Delta,5,20",
            "E5,Set small,1,5", "F6,Set large,1,8", "G7,Gone,0,1"));
        p.PriceRules = [new PriceRule()];
        p.SubtractOrdersSinceExport = true;
        // The code is added in lower case while the row says G7.
        p.IgnoredCodes.Add("g7");
        p.NewProducts.Groups.Add(new() { Name = "Set", Members = [new() { Code = "E5", Value = "S" }, new() { Code = "F6", Value = "L" }] });
        var store = new CoreTestStore();
        store.Items.AddRange([CoreData.Item(1, link: "A1", stock: 9), CoreData.Item(2, sku: "B2"),
            CoreData.Item(4, sku: "D4"), CoreData.Item(7, sku: "G7")]);
        // This order for 2 units of item 1 is subtracted from A1's file stock.
        store.Orders.Add(new() { Lines = [new() { ProductId = 1, Qty = 2 }] });
        return (p, store);
    }

    [Fact]
    public async Task Prepare_reads_matches_and_plans_against_the_store()
    {
        var (p, store) = Setup();

        var pv = await new SyncEngine(NewDb()).PrepareAsync(p, store);

        var c = pv.Plan.Changes.ToDictionary(x => x.Row.Code);
        Assert.Equal(["A1", "B2", "D4"], c.Keys);
        // A1's stock is 7 in the file minus 2 ordered, giving 5.
        Assert.Equal((5, 2), ((int)c["A1"].Set["stock_quantity"]!, pv.OrdersSubtracted));
        // B2 matched by SKU gets a link code, and its price goes from 10.00 to 12.00.
        Assert.Equal(("12.00", "B2", true), (c["B2"].PriceAfter, c["B2"].LinkCode, c["B2"].Selected));
        // D4's file price of 20 doubles its 10.00, so it is held and left unselected.
        Assert.False(c["D4"].Selected);
        Assert.Equal(["C3", "E5", "F6"], pv.Plan.NewItems.Select(n => n.Row.Code));
        Assert.Equal("G7", Assert.Single(pv.Plan.IgnoredRows).Code);
    }

    [Fact]
    public async Task Prepare_refuses_a_profile_of_another_store()
    {
        var (p, store) = Setup();
        store.Info.SiteId = "site-2";

        await Assert.ThrowsAsync<InvalidOperationException>(() => new SyncEngine(NewDb()).PrepareAsync(p, store));
    }

    [Theory]
    [InlineData("completed", true)]
    [InlineData("failed", false)] // a failed run is not the file the next import is judged from
    public async Task Publish_sends_the_chosen_changes_and_records_the_run(string finish, bool remembersFile)
    {
        var (p, store) = Setup();
        store.FinishWith = finish;
        var db = NewDb();
        var engine = new SyncEngine(db);
        var pv = await engine.PrepareAsync(p, store);
        // Every new row is chosen, so C3 and the Set become drafts.
        pv.ChooseDrafts(pv.Plan.NewItems.Select(n => n.Row));

        var result = await engine.PublishAsync(pv, store, "manual");

        Assert.Equal(4, store.Submitted!.ItemCount); // A1, B2, C3 and the Set with its two variants
        var run = db.Run(result.Local.RunId)!;
        Assert.Equal((finish, "manual", "supplier.csv", p.Id), (run.Status, run.Trigger, run.SourceFile, run.ProfileId));
        // Expected: one stock change (A1), one price change (B2), one link (B2), two drafts (C3
        // and the Set) and one held change (D4).
        Assert.Equal((1, 1, 1, 2, 1), (run.StockChanges, run.PriceChanges, run.Links, run.Drafts, run.Held));
        // These come from the store's fixed counts, "applied" 3 and "failed:error" 1.
        Assert.Equal((3, 1), (run.Applied, run.Failed));
        // Only a completed run stores the file hash.
        Assert.Equal(remembersFile ? pv.File.Sha256 : null, db.LastFileHash(p.Id));
    }
}

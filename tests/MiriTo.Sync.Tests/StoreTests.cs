using MiriTo.Sync.Connectors;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Windows;
using MiriTo.Sync.Windows.Licensing;

namespace MiriTo.Sync.Tests;

/// <summary>The program against the store stand-in (stubs/StoreStandIn), joined the way the app joins it:
/// Stores for pairing, LicenceService.Engine for the sync, WooConnector for the rest.</summary>
public class StoreTests
{
    static LocalStore NewDb() => new(Path.Combine(TestHome.NewFolder(), "sync.db"));

    static async Task<(LocalStore Db, StoreConnection Conn)> Paired(StandIn shop)
    {
        var db = NewDb();
        // The pairing result is returned together with the database that now records it.
        return (db, await Stores.PairAsync(db, shop.Url, shop.Code));
    }

    /// <summary>A profile reading these rows (Code,Description,Stock,Price) for the paired store,
    /// matching by link then code to SKU, with a price rule that takes the file's price as it is.</summary>
    static Profile Profile(StoreConnection conn, params string[] rows)
    {
        var path = Path.Combine(TestHome.NewFolder(), "supplier.csv");
        string[] headers = ["Code", "Description", "Stock", "Price"];
        // Header line first, then each row as given, joined by commas without quoting.
        File.WriteAllLines(path, [string.Join(",", headers), .. rows]);
        // Roles are in the same order as the headers, so column `i` gets `headers[i]` and
        // `roles[i]`.
        ColumnRole[] roles = [ColumnRole.Code, ColumnRole.Description, ColumnRole.Stock, ColumnRole.Price1];
        // Multiplying `Price1` by 1 into the regular price passes the file's price through
        // unchanged, e.g. 13.50 stays 13.50. Matching tries the stored link before code-to-SKU.
        return new Profile
        {
            Name = "Acme", SourceId = "acme", StoreSiteId = conn.SiteId,
            Source = new() { Path = path },
            Columns = [.. roles.Select((r, i) => new ColumnMapping { Index = i, Header = headers[i], Role = r })],
            MatchKeys = [MatchKey.StoredLink, MatchKey.CodeToSku],
            PriceRules = [new PriceRule { Formula = PriceFormula.Multiply, Value = 1, Target = PriceTarget.Regular,
                Base = ColumnRole.Price1, Scope = new() { Kind = ScopeKind.All } }],
        };
    }

    /// <summary>A product as the store has it now, read over a new connection.</summary>
    static async Task<StoreItem> Read(LocalStore db, string siteId, string sku)
    {
        // Built from the pairing kept in the database, not the connection the engine published
        // with.
        using var store = Stores.Connect(db.Store(siteId)!);
        // `Single` throws if the SKU is absent or appears more than once.
        return (await store.GetCatalogueAsync()).Single(i => i.Sku == sku);
    }

    [Fact]
    public async Task Pairing_keeps_the_device_key_so_the_store_answers_this_PC()
    {
        using var shop = new StandIn();
        var (db, conn) = await Paired(shop);

        using var store = Stores.Connect(db.Store(conn.SiteId)!);
        Assert.Equal(conn.SiteId, (await store.HandshakeAsync()).SiteId);
    }

    [Fact]
    public async Task Pairing_with_a_wrong_code_is_refused_and_nothing_is_kept()
    {
        using var shop = new StandIn();
        var db = NewDb();
        // Adds one modulo a million and pads to six digits, so the result always differs from the
        // real code, e.g. 999999 gives 000000 and 004217 gives 004218.
        var wrong = ((int.Parse(shop.Code) + 1) % 1_000_000).ToString("D6");

        var ex = await Assert.ThrowsAsync<StoreException>(() => Stores.PairAsync(db, shop.Url, wrong));

        Assert.Equal("bad_code", ex.Code);
        // A refused pairing leaves no store row behind.
        Assert.Empty(db.Stores());
    }

    [Fact]
    public async Task Publish_changes_the_store_and_records_the_run_and_undo_puts_the_old_values_back()
    {
        using var shop = new StandIn();
        var (db, conn) = await Paired(shop);
        var engine = LicenceService.Engine(db);
        using var store = Stores.Connect(conn);
        // The row sets stock 7 and price 13.50 for `MUG-001`.
        var preview = await engine.PrepareAsync(Profile(conn, "MUG-001,Classic Mug,7,13.50"), store);

        var result = await engine.PublishAsync(preview, store, "manual");

        var mug = await Read(db, conn.SiteId, "MUG-001");
        Assert.Equal((7, "13.50"), (mug.StockQuantity, mug.RegularPrice));
        var run = db.Run(result.Local.RunId)!;
        Assert.Equal(("completed", "manual", conn.SiteId), (run.Status, run.Trigger, run.SiteId));
        Assert.Equal((1, 0, 0), (run.Applied, run.Skipped, run.Failed));
        // One stock change, one price change and one link recorded for the single row.
        Assert.Equal((1, 1, 1), (run.StockChanges, run.PriceChanges, run.Links));

        var undo = await store.UndoRunAsync(run.RunId);

        Assert.Equal(("completed", run.RunId, 1), (undo.Status, undo.UndoOf, undo.Applied));
        mug = await Read(db, conn.SiteId, "MUG-001");
        // Undo restores the sample catalogue's previous stock 25 and price 12.90 and removes the
        // link the publish added.
        Assert.Equal((25, "12.90"), (mug.StockQuantity, mug.RegularPrice));
        Assert.Empty(mug.Links);
    }

    [Fact]
    public async Task A_product_changed_on_the_store_after_the_preview_is_skipped_and_keeps_the_other_value()
    {
        using var shop = new StandIn();
        var (db, conn) = await Paired(shop);
        var engine = LicenceService.Engine(db);
        using var store = Stores.Connect(conn);
        // This preview captures the store as it is before either publish.
        var first = await engine.PrepareAsync(Profile(conn, "MUG-001,Classic Mug,7,12.90"), store);
        // Another supplier's file (its own link), so only the stock tells the two apart.
        var otherProfile = Profile(conn, "MUG-001,Classic Mug,9,12.90");
        otherProfile.SourceId = "other";
        var other = await engine.PrepareAsync(otherProfile, store);
        // Publishing the other file first sets the stock to 9, so the first preview no longer
        // matches the store.
        Assert.Equal("completed", (await engine.PublishAsync(other, store, "manual")).Status.Status);

        var result = await engine.PublishAsync(first, store, "manual");

        // The stale product is skipped rather than applied, and the run is marked as completed
        // with errors.
        Assert.Equal(("completed_with_errors", 1, 0), (result.Status.Status, result.Status.Skipped, result.Status.Applied));
        var run = db.Run(result.Local.RunId)!;
        Assert.Equal(("completed_with_errors", 1, 0), (run.Status, run.Skipped, run.Applied));
        // The store keeps the value from the other publish.
        Assert.Equal(9, (await Read(db, conn.SiteId, "MUG-001")).StockQuantity);
    }

    [Fact]
    public async Task Unpairing_drops_the_local_pairing_and_the_store_refuses_the_old_key()
    {
        using var shop = new StandIn();
        var (db, conn) = await Paired(shop);
        // The device key seed is read before unpairing, which removes it.
        var seed = DeviceKeyStore.Load(conn.SiteId)!;

        await Stores.UnpairAsync(db, conn);

        Assert.Null(db.Store(conn.SiteId));
        Assert.Null(DeviceKeyStore.Load(conn.SiteId));
        // `db.Store` is null now, so the connector is built directly from the old connection and
        // seed.
        using var old = new WooConnector(conn, seed);
        var ex = await Assert.ThrowsAsync<StoreException>(() => old.HandshakeAsync());
        Assert.Equal("unknown_client", ex.Code);
    }
}

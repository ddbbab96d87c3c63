/*
 * Provides an in-memory IStoreConnector and data builders for the core tests. CoreTestStore serves
 * its Items and Orders, answers a handshake with Info, and keeps the run given to SubmitRunAsync,
 * reporting FinishWith as its status; every other connector call throws NotSupportedException.
 * CoreData writes supplier CSVs under Header, builds a Profile mapping each column to a role,
 * makes StoreItems, and chains SourceReader, Matcher and ChangePlanner.
 */
using MiriTo.Sync.Core.Import;
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Store;

namespace MiriTo.Sync.Tests;

/// <summary>A store in memory: serves a catalogue, its info and orders, takes a run and answers it finished.</summary>
internal sealed class CoreTestStore : IStoreConnector
{
    /// <summary>
    /// "site-1" agrees with Connection and with CoreData.Profile's StoreSiteId; CoreSyncTests
    /// changes it to see PrepareAsync refuse.
    /// </summary>
    public StoreInfo Info { get; } = new() { SiteId = "site-1", PriceDecimals = 2, Capabilities = ["create_draft", "create_variable"] };
    public List<StoreItem> Items { get; } = [];
    public List<StoreOrder> Orders { get; } = [];
    public string FinishWith { get; set; } = "completed";
    public BuiltRun? Submitted { get; private set; }

    public StoreConnection Connection { get; } = new() { SiteId = "site-1" };
    public Task<StoreInfo> HandshakeAsync(CancellationToken ct = default) => Task.FromResult(Info);
    /// <summary>
    /// Ignores modifiedAfter and progress, and hands back a new list holding Items.
    /// </summary>
    public Task<List<StoreItem>> GetCatalogueAsync(DateTimeOffset? modifiedAfter = null,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default) => Task.FromResult(Items.ToList());
    /// <summary>
    /// Ignores createdAfter, so every order in Orders is returned.
    /// </summary>
    public Task<List<StoreOrder>> GetOrdersAsync(DateTimeOffset createdAfter, CancellationToken ct = default) => Task.FromResult(Orders);

    public Task<RunStatus> SubmitRunAsync(BuiltRun run, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        Submitted = run;
        // The counts are fixed at 3 applied and 1 failed, whatever the run holds.
        return Task.FromResult(new RunStatus
        {
            RunId = run.RunId, Status = FinishWith,
            Counts = new() { ["applied"] = 3, ["failed:error"] = 1 },
        });
    }

    /// <summary>
    /// Throws at the call itself, before any Task exists.
    /// </summary>
    static Task<T> No<T>() => throw new NotSupportedException();
    public Task<RunStatus> GetRunAsync(string runId, string items = "none", int page = 1, CancellationToken ct = default) => No<RunStatus>();
    public Task<CatalogueDelta> GetCatalogueDeltaAsync(DateTimeOffset? since, IReadOnlyCollection<long>? ids = null,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default) => No<CatalogueDelta>();
    public Task<List<StoreCategory>> GetCategoriesAsync(CancellationToken ct = default) => No<List<StoreCategory>>();
    public Task<List<StoreAttribute>> GetAttributesAsync(CancellationToken ct = default) => No<List<StoreAttribute>>();
    public Task<BrandList> GetBrandsAsync(CancellationToken ct = default) => No<BrandList>();
    public Task<Dictionary<string, long>> FindImagesAsync(IReadOnlyCollection<string> sha256, CancellationToken ct = default) => No<Dictionary<string, long>>();
    public Task<long> UploadImageAsync(string sha256, string mime, string fileName, byte[] data, CancellationToken ct = default) => No<long>();
    public Task<RunList> ListRunsAsync(int page = 1, CancellationToken ct = default) => No<RunList>();
    public Task<RunStatus> UndoRunAsync(string runId, CancellationToken ct = default) => No<RunStatus>();
    public Task<SettingsDoc> GetSettingAsync(string key, CancellationToken ct = default) => No<SettingsDoc>();
    public Task<SettingsDoc> PutSettingAsync(string key, int baseVersion, object value, CancellationToken ct = default) => No<SettingsDoc>();
    /// <summary>
    /// No&lt;bool&gt; yields Task&lt;bool&gt;, which satisfies the plain Task return.
    /// </summary>
    public Task UnpairAsync(CancellationToken ct = default) => No<bool>();
    public void Dispose() { }
}

/// <summary>Supplier files, profiles and website items made for the core tests.</summary>
internal static class CoreData
{
    public const string Header = "Code,Name,Stock,Price,Barcode,Supplier code,Category,Brand";
    /// <summary>
    /// Roles[i] is the role of the i-th Header name, so the two must keep the same length and
    /// order.
    /// </summary>
    static readonly ColumnRole[] Roles = [ColumnRole.Code, ColumnRole.Description, ColumnRole.Stock, ColumnRole.Price1,
        ColumnRole.Barcode, ColumnRole.SupplierCode, ColumnRole.Category, ColumnRole.Brand];

    /// <summary>A supplier csv (the header, then these rows) in a new folder; its path.</summary>
    public static string Csv(params string[] rows)
    {
        var path = Path.Combine(TestHome.NewFolder(), "supplier.csv");
        // The header goes first, then each row on its own line.
        File.WriteAllLines(path, [Header, .. rows]);
        return path;
    }

    /// <summary>A profile mapping every column of <see cref="Header"/>, matching on every key, with no price rule.</summary>
    public static Profile Profile(string path) => new()
    {
        Name = "Acme", SourceId = "acme", StoreSiteId = "site-1",
        Source = new() { Path = path },
        Columns = [.. Header.Split(',').Select((h, i) => new ColumnMapping { Index = i, Header = h, Role = Roles[i] })],
        MatchKeys = [MatchKey.StoredLink, MatchKey.SupplierCodeToSku, MatchKey.CodeToSku, MatchKey.BarcodeToBarcode],
    };

    /// <summary>
    /// By default an item is a simple product with managed stock, 5 in stock and priced 10.00.
    /// Stock above 0 makes it "instock", and a given link is under source "acme", the SourceId of
    /// Profile.
    /// </summary>
    public static StoreItem Item(long id, string sku = "", int stock = 5, string price = "10.00",
        string? link = null, string sale = "", string barcode = "", string type = "simple") => new()
    {
        Id = id, Type = type, Sku = sku, Barcode = barcode, ManageStock = true, StockQuantity = stock,
        StockStatus = stock > 0 ? "instock" : "outofstock", RegularPrice = price, SalePrice = sale,
        Links = link is null ? [] : [new() { SourceId = "acme", Code = link }],
    };

    /// <summary>Reads the file, matches and plans the way SyncEngine.PrepareAsync joins them.</summary>
    public static Plan Plan(Profile p, params StoreItem[] site)
    {
        var file = SourceReader.Read(p);
        // Two price decimals, the same as CoreTestStore.Info.
        return ChangePlanner.Build(p, file, Matcher.Match(p, file.Rows, site), new StoreInfo { PriceDecimals = 2 });
    }
}

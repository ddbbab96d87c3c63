/*
 * Runs the built command-line program as a separate process for each call, each test in a fresh
 * home folder that is paired with the shared StandIn through "store add". The tests then check the
 * exit code, the trimmed output and what the home's sync.db recorded. In these tests, 0 means
 * success, 2 means refused input and 1 means a stopped scheduled run. CliShop is the class fixture
 * for all the tests: it pairs once through its own local store to read the shop's catalogue, so
 * stock can be checked after runs. Profiles are written straight into the home's database rather
 * than through the program.
 */
using System.Diagnostics;
using System.Text.Json;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Windows;

namespace MiriTo.Sync.Tests;

/// <summary>The stand-in the command-line tests share, and this test process's own pairing with it, to read its
/// catalogue. Each test publishes other stock figures, so none depends on what another did to the shop.</summary>
public sealed class CliShop : IDisposable
{
    /// <summary>
    /// Created once for the whole test class and disposed in Dispose.
    /// </summary>
    public StandIn Shop { get; } = new();
    readonly StoreConnection _reader;

    /// <summary>
    /// The reader's pairing lives in its own folder's sync.db, apart from every test home, so it
    /// never shows in a test's store list. The constructor cannot await, so it blocks on the
    /// pairing.
    /// </summary>
    public CliShop() => _reader = Stores.PairAsync(new LocalStore(Path.Combine(TestHome.NewFolder(), "sync.db")),
        Shop.Url, Shop.Code).GetAwaiter().GetResult();

    /// <summary>
    /// Opens a fresh connection on each call and reads the whole catalogue. Single throws if the
    /// SKU is absent or listed twice, and the result is null when the item has no stock quantity.
    /// </summary>
    public async Task<int?> Stock(string sku)
    {
        using var store = Stores.Connect(_reader);
        return (await store.GetCatalogueAsync()).Single(i => i.Sku == sku).StockQuantity;
    }

    public void Dispose() => Shop.Dispose();
}

/// <summary>The command line, run as the built program against a home of its own and the store stand-in.</summary>
public class CliTests(CliShop shop) : IClassFixture<CliShop>
{
    /// <summary>
    /// Header and Roles line up by index: WithProfile maps header column i to Roles[i], so the two
    /// must keep the same length and order.
    /// </summary>
    const string Header = "Code,Description,Stock,Price";
    static readonly ColumnRole[] Roles = [ColumnRole.Code, ColumnRole.Description, ColumnRole.Stock, ColumnRole.Price1];

    /// <summary>
    /// Out and Err pair the exit code with trimmed stdout or stderr, so one tuple assert checks
    /// both and the trailing newline does not matter.
    /// </summary>
    static (int, string) Out((int Code, string Out, string Err) r) => (r.Code, r.Out.Trim());
    static (int, string) Err((int Code, string Out, string Err) r) => (r.Code, r.Err.Trim());
    /// <summary>
    /// The same sync.db file the program writes in that home, so tests can read and change its
    /// records directly.
    /// </summary>
    static LocalStore Db(string home) => new(Path.Combine(home, "sync.db"));

    /// <summary>Pairs <paramref name="home"/> with the stand-in through the command line; the store it recorded.</summary>
    StoreConnection Paired(string home)
    {
        var r = Programs.Cli(home, "store", "add", shop.Shop.Url, shop.Shop.Code);
        // The assert message is the program's stderr, so a failed pairing shows why.
        Assert.True(r.Code == 0, r.Err);
        // Single holds because the home is new and this is its first pairing.
        return Db(home).Stores().Single();
    }

    /// <summary>A profile of the store, as the app's wizard makes it, reading a csv of these rows and publishing
    /// safe changes when run; the csv's path and the profile.</summary>
    static (string Csv, Profile Profile) WithProfile(string home, string siteId, params string[] rows)
    {
        var csv = Path.Combine(home, "supplier.csv");
        // The header line comes first, then the given rows.
        File.WriteAllLines(csv, [Header, .. rows]);
        // Match by stored link first, then by code to SKU. A Multiply rule with value 1 keeps the
        // file's price as the regular price. AutoPublishSafeChanges lets a plain run publish
        // without review.
        var p = new Profile
        {
            Name = "Acme", SourceId = "acme", StoreSiteId = siteId, Source = new() { Path = csv },
            Columns = [.. Header.Split(',').Select((h, i) => new ColumnMapping { Index = i, Header = h, Role = Roles[i] })],
            MatchKeys = [MatchKey.StoredLink, MatchKey.CodeToSku],
            PriceRules = [new() { Formula = PriceFormula.Multiply, Value = 1, Target = PriceTarget.Regular, Base = ColumnRole.Price1 }],
            Schedule = new() { AutoPublishSafeChanges = true },
        };
        Db(home).SaveProfile(p);
        return (csv, p);
    }

    [Fact]
    public void Help_lists_the_commands_and_an_unknown_one_is_refused()
    {
        var home = TestHome.NewFolder();

        var help = Programs.Cli(home, "help");

        Assert.Equal(0, help.Code);
        // Each command must start a line after two spaces and be followed by whitespace, so
        // "store" is not satisfied by the "stores" line.
        foreach (var c in new[] { "run", "openrow", "watch", "drop", "files", "stores", "store", "values", "history", "runs", "discard" })
            Assert.Matches($@"(?m)^  {c}\s", help.Out);
        var bad = Programs.Cli(home, "frobnicate");
        Assert.Equal(2, bad.Code);
        Assert.StartsWith("Unknown command.", bad.Err);
    }

    [Fact]
    public void Licence_status_is_Free_and_a_trial_without_the_licence_service_is_refused()
    {
        var home = TestHome.NewFolder();
        var site = Paired(home).SiteId;

        // A status line is the site id, two spaces, one non-space token, two spaces and "Free".
        Assert.Matches($@"^{site}  \S+  Free$", Out(Programs.Cli(home, "licence", "status")).Item2);
        var trial = Programs.Cli(home, "licence", "trial", site);
        Assert.Equal(2, trial.Code);
        // With no licence service reachable, the trial request fails with exit code 2 and a
        // "network: " error.
        Assert.StartsWith("network: ", trial.Err);
        Assert.Equal((2, "Unknown store id."), Err(Programs.Cli(home, "licence", "trial", "s-none")));
    }

    [Fact]
    public void Store_add_active_and_remove_show_in_stores()
    {
        var home = TestHome.NewFolder();
        // Picks a code guaranteed to differ from the shop's real one.
        var wrong = shop.Shop.Code == "000000" ? "111111" : "000000";

        Assert.Equal((2, "The pairing code is not right."), Err(Programs.Cli(home, "store", "add", shop.Shop.Url, wrong)));
        var add = Programs.Cli(home, "store", "add", shop.Shop.Url, shop.Shop.Code);
        var s = Db(home).Stores().Single();
        // The message is built from the connection the program recorded, so it also checks the
        // stored site id and URL.
        Assert.Equal((0, $"Paired with Stand-in Shop ({s.SiteId}) at {shop.Shop.Url}."), Out(add));
        Assert.StartsWith($"  {s.SiteId} ", Programs.Cli(home, "stores").Out);
        Assert.Equal((0, $"{s.SiteUrl} is the active store."), Out(Programs.Cli(home, "store", "active", s.SiteId)));
        // A "* " prefix in place of two spaces marks the active store.
        Assert.StartsWith($"* {s.SiteId} ", Programs.Cli(home, "stores").Out);
        Assert.Equal((2, "Unknown store id."), Err(Programs.Cli(home, "store", "remove", "s-none")));
        Assert.Equal((0, $"Unpaired {s.SiteUrl}."), Out(Programs.Cli(home, "store", "remove", s.SiteId)));
        Assert.StartsWith("No stores yet.", Programs.Cli(home, "stores").Out);
    }

    [Fact]
    public async Task Run_publishes_skips_an_unchanged_file_and_stops_a_scheduled_run_on_Free()
    {
        var home = TestHome.NewFolder();
        var (csv, p) = WithProfile(home, Paired(home).SiteId, "MUG-001,Classic Mug,40,12.90", "TSH-S,Linen T-Shirt - S,7,24.00");

        Assert.Equal((0, "Acme: completed: 2 applied, 0 skipped, 0 failed"), Out(Programs.Cli(home, "run", "--profile", p.Id)));
        Assert.Equal((40, 7), (await shop.Stock("MUG-001"), await shop.Stock("TSH-S")));
        // The file has not changed since the first run, so the second run is skipped.
        Assert.Equal((0, "Acme: skipped: File unchanged since the last run."), Out(Programs.Cli(home, "run", "--profile", p.Id)));

        // Appending a row changes the file, so the scheduled run is not skipped as unchanged and
        // reaches the licence check instead.
        File.AppendAllLines(csv, ["TSH-L,Linen T-Shirt - L,2,26.00"]);
        var scheduled = Programs.Cli(home, "run", "--scheduled", "--profile", p.Id);
        Assert.Equal(1, scheduled.Code);
        Assert.StartsWith("Acme: stopped: Automatic syncs", scheduled.Out);
        // The new row's SKU still has stock 0 in the shop, which shows the stopped run published
        // nothing.
        Assert.Equal(0, await shop.Stock("TSH-L"));
        Assert.Equal((2, "Unknown profile id."), Err(Programs.Cli(home, "run", "--profile", "p-none")));
    }

    [Fact]
    public async Task Run_in_preview_mode_publishes_nothing_though_the_profile_would_and_records_a_prepared_run()
    {
        var home = TestHome.NewFolder();
        var store = Paired(home);
        WithProfile(home, store.SiteId, "TSH-M,Linen T-Shirt - M,61,24.00");
        // The stock is read first so the comparison holds whatever other tests published for this
        // SKU.
        var before = await shop.Stock("TSH-M");

        // Selects the profile by store URL, not by id. The profile would auto-publish, but preview
        // mode overrides it.
        var r = Programs.Cli(home, "run", "--site", store.SiteUrl, "--mode", "preview");

        Assert.Equal((0, "Acme: prepared: Preview ready: 1 changes to review."), Out(r));
        Assert.Equal(before, await shop.Stock("TSH-M"));
        Assert.Equal("prepared", Db(home).AllRuns().Single().Status);
    }

    [Fact]
    public async Task Run_with_another_file_plans_from_it_and_reports_each_change_with_a_formula_made_inert()
    {
        var home = TestHome.NewFolder();
        var (csv, p) = WithProfile(home, Paired(home).SiteId, "MUG-001,Classic Mug,52,12.90");
        p.Columns.Add(new() { Index = 4, Header = "Barcode", Role = ColumnRole.Barcode });
        p.MatchKeys.Add(MatchKey.BarcodeToBarcode);
        // The profile is saved again with the Barcode column at index 4 and barcode matching
        // added.
        Db(home).SaveProfile(p);
        var other = Path.Combine(home, "other.csv");
        // The code "=1+2" matches no SKU, so the row can pair only by its barcode. The report
        // shows it paired with TOW-003.
        File.WriteAllLines(other, [Header + ",Barcode", "=1+2,Tea Towel,9,5.00,8712345678906"]);
        var reports = Path.Combine(home, "reports");

        // --file-id names the profile by its SourceId, and --file reads another file for this run
        // only.
        var r = Programs.Cli(home, "run", "--file-id", "acme", "--file", other, "--report", reports);

        Assert.Equal(0, r.Code);
        Assert.Equal(9, await shop.Stock("TOW-003"));
        var report = Directory.GetFiles(reports).Single();
        Assert.EndsWith($"Report: {report}", r.Out.Trim());
        // In the report the code is quoted with a leading apostrophe, so a spreadsheet does not
        // evaluate it as a formula.
        Assert.Contains("\"'=1+2\",103,\"TOW-003\",\"Tea Towel\",\"stock_quantity\",\"\",\"9\",\"\",\"yes\"", File.ReadAllLines(report));
        // The profile's own source path is unchanged after the run with --file.
        Assert.Equal(csv, Db(home).Profile(p.Id)!.Source.Path);
    }

    [Fact]
    public void History_runs_values_and_files_show_what_a_run_recorded()
    {
        var home = TestHome.NewFolder();
        var (csv, p) = WithProfile(home, Paired(home).SiteId, "MUG-001,Classic Mug,30,12.90", "CUP-002,Espresso Cup,4,8.50");
        Assert.Equal(0, Programs.Cli(home, "run", "--profile", p.Id).Code);
        const string value = "421"; // 30 × 12.90 + 4 × 8.50

        Assert.Matches(@"  cli\s+completed supplier\.csv\s+moved=2 changed=True failed=0 skipped=0$",
            Out(Programs.Cli(home, "history")).Item2);
        // Month, Runs, Applied, Moved, Kept, DryRun, Pending, Failed, Skipped, Unsent, Value, ...
        var month = Programs.Cli(home, "runs").Out.Split('\n')[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Skips the month column and takes Runs through Value: 1 run, 2 applied, 2 moved, no other
        // outcomes, then the stock value.
        Assert.Equal(new[] { "1", "2", "2", "0", "0", "0", "0", "0", "0", value }, month[1..11]);
        var values = Programs.Cli(home, "values").Out;
        Assert.Contains("Overall  live products checked: 2 ", values);
        // Month, Planned value, Checked, Not checked, Runs
        var row = values.Trim().Split('\n')[^1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Column 1 is the planned value, column 2 the number checked and column 4 the number of
        // runs.
        Assert.Equal((value, "2", "1"), (row[1], row[2], row[4]));
        Assert.Equal((0, $"acme      2 rows  {csv}"), Out(Programs.Cli(home, "files")));
    }

    [Fact]
    public async Task Openrow_shows_before_and_after_writes_json_and_records_nothing()
    {
        var home = TestHome.NewFolder();
        WithProfile(home, Paired(home).SiteId, "MUG-001,Classic Mug,25,12.90");
        var row = Path.Combine(home, "row.csv");
        File.WriteAllLines(row, [Header, "TSH-M,Linen T-Shirt - M,9,24.00"]);
        // The argument list ends with "--code", so each call appends the SKU. args[..^1] drops
        // "--code" to test its absence.
        string[] args = ["openrow", "--site", shop.Shop.Url, "--row", row, "--code"];

        var shown = Programs.Cli(home, [.. args, "TSH-M"]);
        Assert.Equal(0, shown.Code);
        Assert.Contains("with product 112 TSH-M", shown.Out);
        // The shop holds 5 for TSH-M and the row file says 9.
        Assert.Contains("  stock_quantity: 5 -> 9", shown.Out);
        var json = Path.Combine(home, "row.json");
        Assert.Equal((0, $"Written to {json}."), Out(Programs.Cli(home, [.. args, "TSH-M", "--json", json])));
        var stock = JsonDocument.Parse(File.ReadAllText(json)).RootElement.GetProperty("changes").GetProperty("stock_quantity");
        Assert.Equal((5, 9), (stock.GetProperty("before").GetInt32(), stock.GetProperty("after").GetInt32()));

        // The shop still holds 5 and no run was recorded, so openrow only shows the change.
        Assert.Equal(5, await shop.Stock("TSH-M"));
        Assert.Empty(Db(home).AllRuns());
        Assert.Equal((2, "The row file has no row with the code CUP-002."), Err(Programs.Cli(home, [.. args, "CUP-002"])));
        Assert.Equal((2, "Give --code <SKU>."), Err(Programs.Cli(home, args[..^1])));
    }

    [Fact]
    public void Drop_pull_records_an_outcome_that_never_came_back_and_station_remove_unpairs()
    {
        var home = TestHome.NewFolder();
        var conn = Paired(home);
        var (_, p) = WithProfile(home, conn.SiteId, "MUG-001,Classic Mug,20,12.90");
        Assert.Equal(0, Programs.Cli(home, "run", "--profile", p.Id).Code);
        var db = Db(home);
        var sent = db.AllRuns().Single();
        sent.Status = "queued"; // as if the store's answer had been lost
        // Applied is reset to 0 so the assert after the pull proves the pull restored it from the
        // store's answer.
        sent.Applied = 0;
        db.SaveRun(sent);
        // A run still in "sending" state, which the pull reports as never received by the store.
        db.SaveRun(new LocalRun { RunId = "r-unsent", ProfileId = p.Id, SiteId = conn.SiteId, CreatedAt = DateTimeOffset.UtcNow, Status = "sending" });

        var pull = Programs.Cli(home, "drop", "pull");

        Assert.Contains($"{sent.RunId}  completed: 1 applied, 0 skipped, 0 failed", pull.Out);
        Assert.Contains("r-unsent  the store never received it (sending)", pull.Out);
        // The run is read back from the database, so the pull must have saved the store's outcome.
        Assert.Equal(("completed", 1), (db.Run(sent.RunId)!.Status, db.Run(sent.RunId)!.Applied));
        Assert.Equal((0, $"This PC is no longer paired with {conn.SiteUrl}."),
            Out(Programs.Cli(home, "drop", "station", "remove", conn.SiteId)));
        Assert.Empty(db.Stores());
    }

    [Fact]
    public void Station_sites_counts_the_outbox_and_discard_takes_out_only_an_unfinished_run()
    {
        var home = TestHome.NewFolder();
        var db = Db(home);
        const string url = "https://shop.example";
        // The store is saved straight into the database without pairing, so the outbox and discard
        // checks need no shop.
        db.SaveStore(new StoreConnection { SiteId = "s1", SiteUrl = url, SiteName = "Shop", PairedAt = DateTimeOffset.UtcNow });
        // Only the "sending" and "queued" runs count in the outbox, which gives 2. The completed
        // run does not count.
        foreach (var (id, status) in new[] { ("r-unsent", "sending"), ("r-pending", "queued"), ("r-done", "completed") })
            db.SaveRun(new LocalRun { RunId = id, ProfileId = "p1", SiteId = "s1", CreatedAt = DateTimeOffset.UtcNow, Status = status });

        Assert.EndsWith("Shop  2 in the outbox", Out(Programs.Cli(home, "drop", "station", "sites")).Item2);
        Assert.Equal((0, "Run r-unsent discarded."), Out(Programs.Cli(home, "discard", "--site", url, "--run", "r-unsent")));
        Assert.Equal("discarded", db.Run("r-unsent")!.Status);
        // The discarded run leaves the outbox, so the count drops to 1.
        Assert.EndsWith("Shop  1 in the outbox", Out(Programs.Cli(home, "drop", "station", "sites")).Item2);
        Assert.Equal((2, "That run is completed: it is not waiting."),
            Err(Programs.Cli(home, "discard", "--site", url, "--run", "r-done")));
        Assert.Equal((2, "No store is paired at https://other.example (see: stores)."),
            Err(Programs.Cli(home, "discard", "--site", "https://other.example", "--run", "r-pending")));
    }

    [Fact]
    public void Watch_runs_the_profile_when_its_file_changes_and_on_Free_stops_at_the_automatic_sync_block()
    {
        var home = TestHome.NewFolder();
        var (csv, _) = WithProfile(home, Paired(home).SiteId, "TSH-L,Linen T-Shirt - L,2,26.00");
        var other = Path.Combine(home, "other.csv");
        Assert.Equal((2, $"No profile of this store reads {other}."),
            Err(Programs.Cli(home, "watch", "--site", shop.Shop.Url, "--file", other)));

        // Started as a long-running process, because watch only stops when killed. Kill(true) in
        // the finally block ends its whole process tree even when an assert fails.
        using var watch = Programs.Start("src/MiriTo.Sync.Cli", "MiriToSync.Cli.dll", ["watch", "--site", shop.Shop.Url, "--file", csv], home);
        try
        {
            // The first line may take longer while the process starts, hence 20 seconds.
            Assert.StartsWith($"Watching {csv} for Acme.", Line(watch, TimeSpan.FromSeconds(20)));
            // Appending a row changes the file, which should trigger a run.
            File.AppendAllLines(csv, ["TSH-L,Linen T-Shirt - L,3,26.00"]);
            Assert.Matches(@"^\d\d:\d\d:\d\d  stopped: Automatic syncs", Line(watch, TimeSpan.FromSeconds(10)));
        }
        finally { watch.Kill(true); }
    }

    /// <summary>
    /// Reads one stdout line within the time limit. On timeout the pending read is left behind and
    /// the assert fails, and a null at end of stream becomes "".
    /// </summary>
    static string Line(Process p, TimeSpan within)
    {
        var line = p.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(within), $"No line from the command line within {within.TotalSeconds} s.");
        return line.Result ?? "";
    }
}

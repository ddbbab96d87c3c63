/*
 * Checks LocalStore persistence of stores, profiles and runs, and ProfileTransfer export, import
 * and preparation. Each test opens its own database through NewDb, so no state passes between
 * tests.
 */
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Core.Store;

namespace MiriTo.Sync.Tests;

public class CoreStorageTests
{
    /// <summary>
    /// TestHome.NewFolder gives each call its own folder, so each test gets an empty database.
    /// </summary>
    static LocalStore NewDb() => new(Path.Combine(TestHome.NewFolder(), "sync.db"));

    [Fact]
    public void Local_store_keeps_one_record_per_store()
    {
        var db = NewDb();
        db.SaveStore(new() { SiteId = "s1", SiteName = "Old name" });
        // Saving the same SiteId again replaces the record instead of adding a second one.
        db.SaveStore(new() { SiteId = "s1", SiteName = "Shop" });
        db.SaveStore(new() { SiteId = "s2" });
        db.DeleteStore("s2");

        Assert.Equal("Shop", Assert.Single(db.Stores()).SiteName);
        Assert.Null(db.Store("s2"));
    }

    [Fact]
    public void Local_store_keeps_profiles_newest_first_with_their_settings()
    {
        var db = NewDb();
        var a = CoreData.Profile("/data/a.csv");
        var b = CoreData.Profile("/data/b.csv");
        a.IgnoredCodes.Add("OLD-1");
        db.SaveProfile(a);
        db.SaveProfile(b);
        var created = a.CreatedAt;
        // After a resave, a is expected to come first while keeping its first CreatedAt, so the
        // order follows the latest save.
        db.SaveProfile(a);

        Assert.Equal([a.Id, b.Id], db.Profiles().Select(x => x.Id));
        var back = db.Profile(a.Id)!;
        Assert.Equal(created, back.CreatedAt);
        Assert.Equal(a.Columns.Select(c => c.Role), back.Columns.Select(c => c.Role));
        Assert.Contains("old-1", back.IgnoredCodes); // still compared without case
        db.DeleteProfile(b.Id);
        Assert.Null(db.Profile(b.Id));
    }

    [Fact]
    public void Local_store_keeps_runs_per_profile_newest_first()
    {
        var db = NewDb();
        var t = DateTimeOffset.UtcNow;
        // Three runs for p1 and one for p2, created a minute apart, all "sending".
        foreach (var (id, profile, at) in new[] { ("r1", "p1", 1), ("r2", "p1", 2), ("r3", "p1", 3), ("x1", "p2", 4) })
            db.SaveRun(new LocalRun { RunId = id, ProfileId = profile, CreatedAt = t.AddMinutes(at), Status = "sending" });
        // Saving r1 again with the same RunId updates its status and Applied in place.
        db.SaveRun(new LocalRun { RunId = "r1", ProfileId = "p1", CreatedAt = t.AddMinutes(1), Status = "completed", Applied = 4 });

        Assert.Equal(["r3", "r2", "r1"], db.Runs("p1").Select(r => r.RunId));
        // The limit keeps the newest runs.
        Assert.Equal(["r3", "r2"], db.Runs("p1", limit: 2).Select(r => r.RunId));
        Assert.Equal(("completed", 4), (db.Run("r1")!.Status, db.Run("r1")!.Applied));
    }

    [Fact]
    public void Profile_survives_export_and_import()
    {
        var p = CoreData.Profile("/data/acme.csv");
        p.PriceRules = [new() { Name = "Markup", Formula = PriceFormula.MarginPercent, Value = 30, Rounding = new() { Ending = 0.99m } }];
        p.IgnoredCodes.Add("OLD-1");
        p.NewProducts.CategoryMap["Hair"] = [5];

        // Export takes a version string, and Read parses the exported text back into a Profile.
        var back = ProfileTransfer.Read(ProfileTransfer.Export(p, "1.2.3"));

        Assert.Equal((p.Id, p.Name, p.SourceId, "/data/acme.csv"), (back.Id, back.Name, back.SourceId, back.Source.Path));
        Assert.Equal(p.MatchKeys, back.MatchKeys);
        var r = Assert.Single(back.PriceRules);
        Assert.Equal((PriceFormula.MarginPercent, 30m, 0.99m), (r.Formula, r.Value, r.Rounding.Ending));
        Assert.Contains("old-1", back.IgnoredCodes);
        // The map key "Hair" is read back under "hair".
        Assert.Equal([5L], back.NewProducts.CategoryMap["hair"]);
    }

    /// <summary>
    /// The expected codes are not_profile for text that is not JSON or has another format, newer
    /// for version 2, and incomplete for a profile with only a name and source id.
    /// </summary>
    [Theory]
    [InlineData("not json", "not_profile")]
    [InlineData("""{"format":"other","version":1,"profile":{}}""", "not_profile")]
    [InlineData("""{"format":"mirito-sync-profile","version":2,"profile":{}}""", "newer")]
    [InlineData("""{"format":"mirito-sync-profile","version":1,"profile":{"name":"A","sourceId":"a"}}""", "incomplete")]
    public void Profile_import_refuses_a_document_it_cannot_use(string json, string code) =>
        Assert.Equal(code, Assert.Throws<ProfileTransferException>(() => ProfileTransfer.Read(json)).Code);

    [Fact]
    public void Profile_import_pairs_with_this_pcs_store_and_keeps_what_a_replaced_profile_owns()
    {
        StoreConnection[] one = [new() { SiteId = "site-1" }];
        var mine = CoreData.Profile("/here/acme.csv");
        mine.CreatedAt = new DateTimeOffset(2026, 1, 2, 0, 0, 0, TimeSpan.Zero);
        mine.Schedule.Mode = ScheduleMode.Daily;
        // Doc builds an import from another PC: the same Id as mine, another site, another path
        // and an EveryHours schedule.
        Profile Doc()
        {
            var d = CoreData.Profile("/elsewhere/acme.csv");
            (d.Id, d.StoreSiteId, d.Schedule.Mode) = (mine.Id, "their-site", ScheduleMode.EveryHours);
            return ProfileTransfer.Read(ProfileTransfer.Export(d, "1.0"));
        }

        // With no profile to replace and one paired store, the import gets a new Id, the local
        // site and a Manual schedule. The last argument reports whether a path exists, and here it
        // never does.
        var added = ProfileTransfer.Prepare(Doc(), null, one, [mine], _ => false);
        Assert.NotEqual(mine.Id, added.Id);
        Assert.Equal(("site-1", ScheduleMode.Manual), (added.StoreSiteId, added.Schedule.Mode));

        // When replacing mine, the import keeps mine's Id, CreatedAt, schedule and local path, and
        // the path check passes only for that path.
        var replaced = ProfileTransfer.Prepare(Doc(), mine, one, [mine], path => path == "/here/acme.csv");
        Assert.Equal((mine.Id, mine.CreatedAt, ScheduleMode.Daily, "/here/acme.csv"),
            (replaced.Id, replaced.CreatedAt, replaced.Schedule.Mode, replaced.Source.Path));

        // With two paired stores and nothing to replace, no store can be picked, so the expected
        // code is store_not_paired.
        var e = Assert.Throws<ProfileTransferException>(() =>
            ProfileTransfer.Prepare(Doc(), null, [new() { SiteId = "a" }, new() { SiteId = "b" }], [], _ => false));
        Assert.Equal("store_not_paired", e.Code);
    }
}

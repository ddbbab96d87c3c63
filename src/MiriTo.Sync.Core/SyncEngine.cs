/*
 * Runs a stock and price sync against an online store in two phases. PrepareAsync reads the source
 * file, checks that the store matches the profile, loads the catalogue and optionally recent
 * orders, then matches rows and builds a Plan wrapped in a Preview. PublishAsync takes that
 * Preview, checks the optional licence Gate, builds a run, submits it and polls until the store
 * reports it finished. PublishItemsAsync submits an already built run the same way. Both publish
 * paths save a LocalRun through Db before submitting and again once the run finishes.
 */
using System.Globalization;
using MiriTo.Sync.Core.Import;
using MiriTo.Sync.Core.Licensing;
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Core.Store;

namespace MiriTo.Sync.Core;

/// <summary>The whole job: read the file, ask the store, match, plan. No UI.</summary>
public sealed class SyncEngine
{
    public SyncEngine(LocalStore db) => Db = db;

    public LocalStore Db { get; }
    /// <summary>
    /// Receives the preview and whether images are being sent. A non-empty result stops
    /// PublishAsync. When it is null, no licence check happens.
    /// </summary>
    public Func<Preview, bool, IReadOnlyList<LicenceBlock>>? Gate { get; init; }

    public async Task<Preview> PrepareAsync(Profile profile, IStoreConnector store,
        IReadOnlyDictionary<string, long>? manualLinks = null,
        IProgress<string>? progress = null, CancellationToken ct = default,
        StoreCache? cache = null, Freshness freshness = Freshness.Cached)
    {
        progress?.Report("Reading the file…");
        // Parsing runs on the thread pool so a large file does not block the caller. The token
        // only prevents the work from starting.
        var file = await Task.Run(() => SourceReader.Read(profile), ct).ConfigureAwait(false);

        progress?.Report("Checking the store…");
        // Without a cache, every call does a live handshake. With a cache, the freshness argument
        // decides whether stored store info may be reused.
        var info = cache is null
            ? await store.HandshakeAsync(ct).ConfigureAwait(false)
            : await cache.InfoAsync(store, freshness, ct).ConfigureAwait(false);
        // An empty StoreSiteId lets the profile run against any store.
        if (!string.IsNullOrEmpty(profile.StoreSiteId) && info.SiteId != profile.StoreSiteId)
            throw new InvalidOperationException("This profile belongs to a different store.");

        progress?.Report("Loading website products…");
        // Turns the connector's numeric progress into text, for example "Loading website products…
        // 200 of 850".
        var reportProducts = new Progress<(int Done, int Total)>(p =>
            progress?.Report($"Loading website products… {p.Done} of {p.Total}"));
        var catalogue = cache is null
            ? await store.GetCatalogueAsync(null, reportProducts, ct).ConfigureAwait(false)
            : await cache.CatalogueAsync(store, freshness, reportProducts, ct).ConfigureAwait(false);

        Dictionary<long, int>? orders = null;
        // Orders placed after the file's modified time are summed per item. Two orders holding 2
        // and 3 of item 7 give orders[7] = 5, because GetValueOrDefault starts each item at 0.
        if (profile.SubtractOrdersSinceExport)
        {
            progress?.Report("Checking website orders since the file was saved…");
            orders = [];
            foreach (var order in await store.GetOrdersAsync(file.Modified, ct).ConfigureAwait(false))
                foreach (var line in order.Lines)
                    orders[line.ItemId] = orders.GetValueOrDefault(line.ItemId) + line.Qty;
        }

        progress?.Report("Matching…");
        MatchSet matches = Matcher.Match(profile, file.Rows, catalogue, manualLinks);
        // A null orders map tells the planner there is nothing to subtract.
        Plan plan = ChangePlanner.Build(profile, file, matches, info, orders);

        // FromCache is true only when a cache was supplied and Cached freshness was requested.
        return new Preview
        {
            Profile = profile, File = file, Store = info, Catalogue = catalogue,
            Matches = matches, Plan = plan, Orders = orders,
            OrdersSubtracted = orders?.Values.Sum() ?? 0,
            FromCache = cache is not null && freshness == Freshness.Cached,
        };
    }

    /// <summary>
    /// Send a built run to the store and wait until it is finished.
    /// Records the run locally.
    /// </summary>
    public async Task<RunStatus> PublishItemsAsync(Profile profile, string siteId,
        BuiltRun run, string label, IStoreConnector store,
        IProgress<RunStatus>? progress = null, CancellationToken ct = default)
    {
        // The run is saved as "sending" before submission, so it exists locally even if submission
        // throws or is cancelled.
        var local = new LocalRun
        {
            RunId = run.RunId,
            ProfileId = profile.Id,
            SiteId = siteId,
            CreatedAt = DateTimeOffset.UtcNow,
            Status = "sending",
            Trigger = "manual",
            SourceFile = label,
            Note = label,
        };
        Db.SaveRun(local);

        var status = await store.SubmitRunAsync(run, null, ct).ConfigureAwait(false);
        // The wait grows by 0.5 s per poll, from 1.5 s up to a cap of 5 s: 1.5, 2, …, 4.5, 5, 5.
        var wait = TimeSpan.FromSeconds(1.5);
        while (!status.IsFinished)
        {
            // Reports only unfinished statuses. The final status reaches the caller through the
            // return value.
            progress?.Report(status);
            await Task.Delay(wait, ct).ConfigureAwait(false);
            if (wait < TimeSpan.FromSeconds(5)) wait += TimeSpan.FromSeconds(0.5);
            status = await store.GetRunAsync(run.RunId, "none", 1, ct).ConfigureAwait(false);
        }

        local.Finish(status);
        // Replaces the plain label with the run's outcome counts.
        local.Note = $"{label}: {status.Applied} applied, {status.Skipped} skipped, {status.Failed} failed";
        Db.SaveRun(local);
        return status;
    }

    public async Task<PublishResult> PublishAsync(Preview preview, IStoreConnector store,
        string trigger, IProgress<RunStatus>? progress = null, IProgress<string>? text = null,
        CancellationToken ct = default, ImageIds? images = null)
    {
        // The image flag is true only when images were passed and hold at least one code or fill.
        var blocks = Gate?.Invoke(preview, images is not null &&
            (images.ByCode.Count > 0 || images.Fills.Count > 0));
        if (blocks is { Count: > 0 } locked) throw new LicenceLimitException(locked);

        var willChange = preview.Plan.ToPublish.ToList();
        // Drafts with a Blocked reason are left out of the run.
        var newProducts = preview.Plan.Drafts.Where(d => d.Blocked is null).ToList();
        var run = RunBuilder.Build(preview.Profile, preview.File, willChange, null, newProducts,
            preview.Profile.NewProducts.CreateLive && preview.StoreCanCreateLive, images);

        var local = new LocalRun
        {
            RunId = run.RunId,
            ProfileId = preview.Profile.Id,
            SiteId = preview.Store.SiteId,
            CreatedAt = DateTimeOffset.UtcNow,
            Status = "sending",
            Trigger = trigger,
            SourceFile = preview.File.FileName,
            StockChanges = willChange.Count(c => c.ChangesStock),
            PriceChanges = willChange.Count(c => c.ChangesPrice),
            Links = willChange.Count(c => c.LinkCode is not null),
            Drafts = RunBuilder.CountProducts(newProducts).Total,
            Held = preview.Plan.Changes.Count(c => !c.Selected),
            SourceChanged = Db.LastFileHash(preview.Profile.Id) != preview.File.Sha256,
            Value = willChange.Sum(c => c.Set.TryGetValue("stock_quantity", out var q) && q is not null
                && decimal.TryParse(c.PriceAfter, NumberStyles.Number, CultureInfo.InvariantCulture, out var price)
                ? Convert.ToDecimal(q, CultureInfo.InvariantCulture) * price : 0m),
            Moved = RunBuilder.CountMoved(willChange, newProducts),
        };
        local.Record(preview);
        Db.SaveRun(local);

        var status = await store.SubmitRunAsync(run, text, ct).ConfigureAwait(false);
        // Saves the status the store gave at submission before polling begins.
        local.Status = status.Status;
        Db.SaveRun(local);
        progress?.Report(status);

        var wait = TimeSpan.FromSeconds(1.5);
        while (!status.IsFinished)
        {
            await Task.Delay(wait, ct).ConfigureAwait(false);
            if (wait < TimeSpan.FromSeconds(5)) wait += TimeSpan.FromSeconds(0.5);
            status = await store.GetRunAsync(run.RunId, "none", 1, ct).ConfigureAwait(false);
            progress?.Report(status);
        }

        local.Finish(status);
        Db.SaveRun(local);

        // A plain import records the file, so the next import is judged from this one.
        if (preview.Plan.SendsEverySafeChange && status.Status != "failed")
            Db.SetLastFileHash(preview.Profile.Id, preview.File.Sha256);

        return new PublishResult { Status = status, Local = local };
    }
}

/*
 * Hashes the profile's source file and stops early when it matches the last recorded hash.
 * Otherwise it finds the paired store, refreshes and checks the licence, prepares a plan, and then
 * ends in one of three ways: it stops on a hold, parks the plan for review, or publishes the safe
 * changes. Every outcome that publishes nothing is written through Log. The publish path saves the
 * engine's own run record instead. Licence limits, header changes and other errors become
 * "stopped" or "failed" outcomes, while cancellation still propagates to the caller.
 */
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Core.Store;

namespace MiriTo.Sync.Windows;

/// <summary>What an unattended attempt did, for the tray app to show.</summary>
public sealed record UnattendedOutcome(string Status, string Message, bool NeedsAttention, Core.Preview? Preview = null);

/// <summary>One unattended attempt for a profile, end to end: fingerprint the file,
/// connect, then either park the diff for review or publish what is safe and leave
/// the held changes waiting.</summary>
public static class UnattendedRun
{
    public static async Task<UnattendedOutcome> ExecuteAsync(LocalStore db, Profile profile, string trigger,
        CancellationToken ct = default, bool previewOnly = false)
    {
        var started = DateTimeOffset.UtcNow;
        try
        {
            string hash;
            // Sharing ReadWrite and Delete lets the hash be taken while another process still has
            // the file open for writing.
            using (var stream = new FileStream(Core.Import.SourceReader.ResolvePath(profile.Source), FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The skip below only fires when the stored hash uses this same lowercase hex
                // form.
                hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
            }

            // A run with an unchanged file costs nothing: no network, nothing
            // recorded beyond the skip itself.
            if (db.LastFileHash(profile.Id) == hash)
            {
                Log(db, profile, trigger, started, "skipped", "File unchanged since the last run.");
                return new UnattendedOutcome("skipped", "File unchanged since the last run.", false);
            }

            var conn = db.Store(profile.StoreSiteId)
                ?? throw new InvalidOperationException("The store for this profile is not paired on this PC.");
            // Refresh the licence if it is due before checking it.
            try { await Licensing.LicenceService.ValidateIfDueAsync(db, conn.SiteId, ct: ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { /* The last validated state stays in force. */ }

            // Only the "schedule" and "file" triggers pass through the auto-sync gate here. A
            // licence limit hit later is caught as LicenceLimitException.
            if (trigger is "schedule" or "file"
                && Core.Licensing.LicenceGate.CheckAutoSync(Licensing.LicenceService.For(db, conn.SiteId)) is { } held)
            {
                Log(db, profile, trigger, started, "stopped", held.English);
                return new UnattendedOutcome("stopped", held.English, true);
            }

            using var store = Stores.Connect(conn);
            var engine = Licensing.LicenceService.Engine(db);
            var prepared = await engine.PrepareAsync(profile, store, cache: null, ct: ct);
            if (prepared.Plan.RunHold != null)
            {
                Log(db, profile, trigger, started, "stopped", prepared.Plan.RunHold);
                return new UnattendedOutcome("stopped", prepared.Plan.RunHold, true, prepared);
            }

            // Counts items left for a person to review. For example, 2 held, 1 new and 0 ambiguous
            // gives 3, which appears in the notes and sets NeedsAttention.
            var waiting = prepared.Plan.Held.Count() + prepared.Plan.NewItems.Count + prepared.Plan.Ambiguous.Count;
            // No hash is recorded on this path, so the next run with the same file prepares the
            // plan again instead of skipping.
            if (previewOnly || !profile.Schedule.AutoPublishSafeChanges)
            {
                var note = $"Preview ready: {prepared.Plan.Changes.Count} changes to review.";
                Log(db, profile, trigger, started, "prepared", note, prepared);
                return new UnattendedOutcome("prepared", note, true, prepared);
            }

            if (!prepared.Plan.ToPublish.Any())
            {
                // Once this hash is recorded, later runs on an unchanged file skip. Any waiting
                // items then stay waiting until the file changes.
                db.SetLastFileHash(profile.Id, prepared.File.Sha256);
                var note = waiting > 0 ? $"No safe changes to publish; {waiting} items wait for review." : "Nothing to change.";
                Log(db, profile, trigger, started, "nothing", note, prepared);
                return new UnattendedOutcome("nothing", note, waiting > 0, prepared);
            }

            var run = await engine.PublishAsync(prepared, store, trigger, ct: ct);
            var status = run.Status;
            // For example, 5 applied, 0 skipped, 1 failed and 3 waiting reads "5 applied, 0
            // skipped, 1 failed; 3 items wait for review".
            var summary = $"{status.Applied} applied, {status.Skipped} skipped, {status.Failed} failed" +
                        (waiting > 0 ? $"; {waiting} items wait for review" : "");
            run.Local.Note = summary;
            // The published run is saved here rather than through Log, with the summary stored as
            // its note.
            db.SaveRun(run.Local);
            // Attention is needed when anything failed or is still waiting for review.
            return new UnattendedOutcome(status.Status, summary, status.Failed > 0 || waiting > 0, prepared);
        }
        catch (Core.Licensing.LicenceLimitException held)
        {
            // The run did nothing, so it must not survive as an apparent success.
            Log(db, profile, trigger, started, "stopped", held.Message);
            return new UnattendedOutcome("stopped", held.Message, true);
        }
        catch (Core.Import.HeaderChangedException ex)
        {
            // Appends each reported detail so the tray shows exactly what changed in the header.
            var text = ex.Message + " " + string.Join("; ", ex.Details);
            Log(db, profile, trigger, started, "stopped", text);
            return new UnattendedOutcome("stopped", text, true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log(db, profile, trigger, started, "failed", ex.Message);
            return new UnattendedOutcome("failed", ex.Message, true);
        }
    }

    /// <summary>Records a run that published nothing, with the reason.</summary>
    private static void Log(
        LocalStore db,
        Profile profile,
        string trigger,
        DateTimeOffset started,
        string status,
        string note,
        Core.Preview? preview = null)
    {
        // The id is the start time in milliseconds as lowercase hex; for example, 255 ms gives
        // "local-ff".
        var run = new LocalRun
        {
            RunId = $"local-{started.ToUnixTimeMilliseconds():x}",
            ProfileId = profile.Id,
            SiteId = profile.StoreSiteId,
            CreatedAt = started,
            Status = status,
            Trigger = trigger,
            Note = note,
            SourceFile = preview?.File.FileName ?? "",
        };
        // Skips and early failures have no preview, so they carry no plan details and an empty
        // SourceFile.
        if (preview is not null) run.Record(preview);
        db.SaveRun(run);
    }
}

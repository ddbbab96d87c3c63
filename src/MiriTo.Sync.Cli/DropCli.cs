using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Windows;

/// <summary>The outbox: runs recorded on this PC whose outcome never came back from the store.</summary>
static class DropCli
{
    /// <summary>
    /// A run counts as waiting while Unsent or Pending is set, whatever its Status text says.
    /// </summary>
    static List<LocalRun> Outbox(LocalStore db) => db.AllRuns().Where(r => r.Unsent || r.Pending).ToList();

    public static async Task<int> RunAsync(string[] args, LocalStore db)
    {
        // Joins at most the two words after "drop", so "drop station remove id" gives "station
        // remove" and the id stays at index 3.
        var command = string.Join(" ", args.Skip(1).Take(2));
        if (command == "pull")
        {
            var outbox = Outbox(db);
            if (outbox.Count == 0) Console.WriteLine("The outbox is empty.");
            foreach (var run in outbox)
            {
                var conn = db.Store(run.SiteId);
                if (conn is null) { Console.WriteLine($"{run.RunId}  its store is not paired on this PC"); continue; }
                RunStatus status;
                try
                {
                    // One connection per run, disposed before the next. Only a 404 is taken to
                    // mean the store never got the run; any other store error ends the whole pull.
                    using var store = Stores.Connect(conn);
                    status = await store.GetRunAsync(run.RunId);
                }
                catch (StoreException e) when (e.Status == 404)
                {
                    Console.WriteLine($"{run.RunId}  the store never received it ({run.Status})");
                    continue;
                }
                // Saved only once the store returned the run, so a run the store lacks stays local
                // for the next pull.
                run.Finish(status);
                db.SaveRun(run);
                Console.WriteLine($"{run.RunId}  {run.Status}: {run.Applied} applied, {run.Skipped} skipped, {run.Failed} failed");
            }
            return 0;
        }
        if (command == "station sites")
        {
            var outbox = Outbox(db);
            foreach (var s in db.Stores())
                Console.WriteLine($"{s.SiteId,-12} {s.SiteUrl,-42} {s.Label}  {outbox.Count(r => r.SiteId == s.SiteId)} in the outbox");
            return 0;
        }
        if (command == "station remove")
        {
            var id = args.ElementAtOrDefault(3) ?? throw new InvalidOperationException("Give the store id (see: drop station sites).");
            var conn = db.Store(id) ?? throw new InvalidOperationException("Unknown store id.");
            await Stores.UnpairAsync(db, conn);
            Console.WriteLine($"This PC is no longer paired with {conn.SiteUrl}.");
            return 0;
        }
        throw new InvalidOperationException("Use: drop pull | drop station sites | drop station remove <store id>.");
    }

    /// <summary><c>discard --site url --run id</c>: the run leaves the outbox, recorded as discarded.</summary>
    public static int Discard(string[] args, LocalStore db)
    {
        var site = CliArgs.Site(db, CliArgs.Required(args, "--site", "url"));
        var run = db.Run(CliArgs.Required(args, "--run", "id"));
        // A run of another store is refused like a missing one, so --site must name the store the
        // run was recorded for.
        if (run is null || run.SiteId != site) throw new InvalidOperationException("That store has no such run on this PC.");
        // Only waiting runs may be discarded; a finished run keeps its status.
        if (!run.Unsent && !run.Pending) throw new InvalidOperationException($"That run is {run.Status}: it is not waiting.");
        run.Status = "discarded";
        db.SaveRun(run);
        Console.WriteLine($"Run {run.RunId} discarded.");
        return 0;
    }
}

using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Windows;

/// <summary><c>watch --site url --file f</c>: runs the store's profile that reads the file each time the file
/// changes and has then been quiet for a moment, one run at a time, until Ctrl+C.</summary>
static class WatcherCli
{
    /// <summary>
    /// A change must be followed by two seconds with no further event before a run starts, so a
    /// file written in several bursts gives one run.
    /// </summary>
    static readonly TimeSpan Quiet = TimeSpan.FromSeconds(2);

    public static async Task<int> RunAsync(string[] args, LocalStore db)
    {
        var site = CliArgs.Site(db, CliArgs.Required(args, "--site", "url"));
        var file = Path.GetFullPath(CliArgs.Required(args, "--file", "watched file"));
        var report = CliArgs.Arg(args, "--report");
        // Paths are compared in full form and case-insensitively, so a relative --file still finds
        // the profile.
        var profile = db.Profiles().FirstOrDefault(p => p.StoreSiteId == site
                && string.Equals(Path.GetFullPath(p.Source.Path), file, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No profile of this store reads {file}.");

        using var stop = new CancellationTokenSource();
        // Cancelling the key press keeps the process alive, so the loop ends and the watcher and
        // token are disposed.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        long changedAt = 0;
        using var watcher = new FileSystemWatcher(Path.GetDirectoryName(file)!, Path.GetFileName(file));
        // Watcher events arrive on other threads and only stamp the time of the last change, hence
        // the Interlocked access.
        FileSystemEventHandler changed = (_, _) => Interlocked.Exchange(ref changedAt, DateTime.UtcNow.Ticks);
        watcher.Changed += changed;
        watcher.Created += changed;
        watcher.Renamed += (_, _) => Interlocked.Exchange(ref changedAt, DateTime.UtcNow.Ticks);
        watcher.EnableRaisingEvents = true;
        Console.WriteLine($"Watching {file} for {profile.Name}. Press Ctrl+C to stop.");

        while (!stop.IsCancellationRequested)
        {
            // The stamp is polled every 250 ms.
            try { await Task.Delay(250, stop.Token); }
            catch (OperationCanceledException) { break; }
            var at = Interlocked.Read(ref changedAt);
            if (at == 0 || DateTime.UtcNow.Ticks - at < Quiet.Ticks) continue;
            // The stamp is cleared only if no newer event came meanwhile; a change during the run
            // leaves it set, so another run follows.
            Interlocked.CompareExchange(ref changedAt, 0, at);
            // The run is awaited inside the loop, so runs never overlap.
            var outcome = await UnattendedRun.ExecuteAsync(db, profile, "file");
            Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss}  {outcome.Status}: {outcome.Message}");
            if (report is not null && outcome.Preview is { } planned) Console.WriteLine($"Report: {Program.Report(report, profile, planned)}");
        }
        return 0;
    }
}

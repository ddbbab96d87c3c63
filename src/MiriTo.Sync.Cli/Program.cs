/*
 * Reads the command-line arguments, picks a handler by the first word and returns a process exit
 * code. A single local store is built once, after the help check, and passed to every handler,
 * including the ones in other classes. Main turns the expected error types into their message and
 * exit code 2. A run in which any profile failed or stopped exits with 1, and success exits with
 * 0. Report, Text and SafeStockMatch write a run's planned changes to a spreadsheet-safe CSV, and
 * Prompt reads a licence key without echoing it.
 */
using System.Globalization;
using MiriTo.Sync.Connectors;
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Licensing;
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Pricing;
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Windows;
using MiriTo.Sync.Windows.Licensing;

/// <summary>Command-line entry point for MiriTo.Sync.</summary>
class Program
{
    static int Main(string[] args)
    {
        // GetAwaiter().GetResult() rethrows the original exception instead of an
        // AggregateException, so the filter below sees the real type. Exceptions of any other type
        // still escape Main.
        try { return MainAsync(args).GetAwaiter().GetResult(); }
        catch (Exception e) when (e is InvalidOperationException or StoreException or ArgumentException or HttpRequestException)
        {
            // Only the message is printed, with no stack trace. The exit code is 2, the same as
            // for an unknown command.
            Console.Error.WriteLine(e.Message);
            return 2;
        }
    }

    static async Task<int> MainAsync(string[] args)
    {
        // No arguments at all shows help and exits 0, so argument zero can be read safely from
        // here on.
        if (args.Length == 0 || args[0] is "help" or "--help" or "-h")
        {
            Console.WriteLine("""
                MiriTo.Sync command line

                  run      --site <url> [--file f.csv] [--columns names|positions] [--file-id <id>]
                           [--mode preview] [--report dir] [--verbose] [--pricing]
                             name time ALL; name time date [--time hh:mm] [--weekdays mon,tue]
                             once unat [--minutes 10] [--shutdown] [--max-minutes n]
                  openrow  one source row against one live product (no saving)
                           --site <url> --row <file.csv> --code <SKU> [--columns names|positions] [--json file]
                  watch    start the watcher for one store
                             --site <url> --file <watched.csv> [--report dir]
                  drop     manage the local drop outbox {pull | station sites | station remove}
                  files    list remembered source files
                  stores   list known WooCommerce stores
                  store    manage stores {add|active|remove}
                  values   store safety values for today, overall, and by month
                  history  recent runs and their files
                  runs     monthly summary [--year N] [--unsent] [--site <url>]
                  discard  abandon an unfinished run: discard --site <url> --run <id>

                Server connection (precedence: command line > environment > local machine)
                  --api-url <url>    environment LEOSYNC_API_URL    else HKCU\..\LeoCore\ControllerUrl
                  --api-token <t>    environment LEOSYNC_API_TOKEN  else the registry value below
                                registry value ApiToken (USER scope, created by `setup`)
                  --session <id>     environment LEOSYNC_API_SESSION_ID
                                OR   --session-file <path>  environment LEOSYNC_ONLINE_SESSION_FILE
                                OR   --deployment-file <path>  environment LEOSYNC_DEPLOYMENT_FILE
                Several sites: separate the sections with a line holding ---
                """);
            return 0;
        }
        // Kept as a list for Has and for the positional reads in the licence commands.
        var argList = args.ToList();
        var db = new LocalStore(AppPaths.Database);

        string? Arg(string name) => CliArgs.Arg(args, name);

        // Matches an exact token anywhere in the arguments, the command word included. For
        // example, `licence activate 7 --move` makes Has("--move") true.
        bool Has(string name) => argList.Contains(name);

        // Reads its arguments by position: item 1 is the subcommand, item 2 the store id and item
        // 3 an optional licence key.
        async Task<int> LicenceAsync()
        {
            var command = argList.ElementAtOrDefault(1);
            // A bare `licence` with no subcommand behaves like `licence status`.
            if (command is "status" or null)
            {
                // When licensing is not enforced, only this one line prints and no store is
                // listed.
                if (!LicenceService.Enforced)
                {
                    Console.WriteLine("Licensing is not switched on in this build: every feature is available.");
                    return 0;
                }
                foreach (var s in db.Stores())
                {
                    var lic = LicenceService.For(db, s.SiteId);
                    var c = lic.Claims;
                    // For a licensed store the text is the edition, a trial mark, then "until" and
                    // the expiry or "no end date". The updates date appears only when there is no
                    // expiry, and the holder only when it is non-empty.
                    var state = lic.State switch
                    {
                        LicenceState.Licensed =>
                            $"{lic.Edition}{(lic.IsTrial ? " (trial)" : "")}, " +
                            $"{(c is { Expires: DateTimeOffset e } ? "until " + e.ToString("yyyy-MM-dd") : "no end date")}" +
                            $"{(c is { UpdatesUntil: DateTimeOffset u } && c.Expires is null ? ", updates until " + u.ToString("yyyy-MM-dd") : "")}" +
                            $"{(c?.Holder is { Length: > 0 } h ? ", " + h : "")}",
                        LicenceState.Free => "Free",
                        _ => "no licence (Free is used by another store on this PC)"
                    };
                    // Any licence problem is added in brackets, and a pending check is added as
                    // "(check due)".
                    Console.WriteLine($"{s.SiteId}  {s.SiteUrl}  {state}{(lic.Problem is { } pr ? "  [" + pr + "]" : "")}{(lic.ValidateDue ? "  (check due)" : "")}");
                }
                return 0;
            }
            // This exception reaches Main's filter, so the user sees the message and exit code 2.
            if (argList.Count < 3) throw new InvalidOperationException("Give the store id (see: stores).");
            var sid = db.Store(argList[2]) ?? throw new InvalidOperationException("Unknown store id.");
            // For activate, argument 3 is the key unless it starts with "--". In `licence activate
            // 7 --move`, argument 3 is "--move", so the key is prompted for instead. A blank key
            // throws.
            var r = command switch
            {
                "activate" => await LicenceService.ActivateAsync(db, sid,
                    (argList.Count >= 4 && !argList[3].StartsWith("--") ? argList[3] : Prompt("Licence key: ")) is var key
                        && !string.IsNullOrWhiteSpace(key) ? key : throw new InvalidOperationException("No licence key given."),
                    Has("--move"), Arg("--replace")),
                "trial" => await LicenceService.StartTrialAsync(db, sid),
                "check" => await LicenceService.ValidateIfDueAsync(db, sid.SiteId, true),
                "remove" => await LicenceService.RemoveAsync(db, sid.SiteId, Has("--even-offline")),
                _ => throw new InvalidOperationException("Unknown licence command.")
            };
            // A null result is reported as no licence and still exits 0.
            if (r is null)
            {
                Console.WriteLine("This store has no licence on this PC.");
                return 0;
            }
            // On success the edition is read again through For, so the output shows the state
            // after the change.
            if (r.Ok)
            {
                Console.WriteLine(command == "remove" ? "Licence removed from this PC."
                                  : $"OK: {LicenceService.For(db, sid.SiteId).Edition}.");
                return 0;
            }
            // On failure the status and error go to standard error and the process exits with 2.
            Console.Error.WriteLine($"{r.Status}: {r.Error}");
            // The site_limit status adds a hint about --move with the number of moves left.
            if (r.Status == "site_limit")
                Console.Error.WriteLine($"Add --move to move the licence to this store ({r.ReassignRemaining} move(s) left in 12 months).");
            // Each other site returned is shown as a ready-made --replace argument.
            foreach (var o in r.Sites) Console.Error.WriteLine($"  --replace {o.SiteId}   ({o.SiteHost})");
            return 2;
        }

        // Three spellings reach the same handler.
        if (args[0] == "licence" || args[0] == "licenses" || args[0] == "license")
        {
            return await LicenceAsync();
        }
        if (args[0] == "stores")
        {
            var stores = db.Stores();
            if (stores.Count == 0) Console.WriteLine("No stores yet. Add one in the app under Connection.");
            else foreach (var s in stores)
                Console.WriteLine($"{(s.Active ? "*" : " ")} {s.SiteId,-12} {s.SiteUrl,-42} {s.Label}");
            return 0;
        }
        if (args[0] == "values")
        {
            var coverage = new SafetyCoverage(db, CliArgs.Site(db, Arg("--site")));
            // A null count for today prints as "unknown" rather than as zero.
            var today = coverage.WooChecked(DateTimeOffset.UtcNow);
            Console.WriteLine("Store safety values (units threshold=0)");
            Console.WriteLine($"Today    live products checked: {(today is { } t ? t.ToString() : "unknown")}   not checked: {coverage.WooUnchecked(DateTimeOffset.UtcNow)}");
            var overall = coverage.Overall();
            Console.WriteLine($"Overall  live products checked: {(overall.Checked is { } all ? all.ToString() : "unknown")}   not checked by any run: {overall.Unchecked}");
            Console.WriteLine();
            Console.WriteLine($"{"Month",-10}{"Planned value",16}{"Checked",14}{"Not checked",14}{"Runs",8}");
            foreach (var m in coverage.Table())
                Console.WriteLine($"{m.Year}-{m.Month:D2}  {m.Value,16:0.##}{(m.Checked is { } c ? c.ToString() : "unknown"),14}{m.Unchecked,14}{m.Runs,8}");
            return 0;
        }
        if (args[0] == "history")
        {
            var site = CliArgs.Site(db, Arg("--site"));
            // With no --site given, the site is null and runs from every store are listed.
            var runs = db.AllRuns().Where(r => site is null || r.SiteId == site).ToList();
            if (runs.Count == 0) Console.WriteLine("No local runs recorded.");
            else foreach (var r in runs)
                Console.WriteLine($"{r.RunId[..8]}  {r.CreatedAt:u}  {r.Trigger,-6} {r.Status,-7} {r.SourceFile,-30} moved={r.Moved} changed={r.SourceChanged} failed={r.Failed} skipped={r.Skipped}");
            return 0;
        }
        if (args[0] == "runs")
        {
            // A missing or unparseable --year falls back to the current local year, so "--year
            // abc" gives this year's table.
            var year = Arg("--year") is { } y && int.TryParse(y, out var parsedYear) ? parsedYear : DateTimeOffset.Now.Year;
            var monthly = db.Monthly(year, CliArgs.Site(db, Arg("--site")));
            Console.WriteLine($"{"Month",-12}{"Runs",6}{"Applied",9}{"Moved",7}{"Kept",6}{"DryRun",8}{"Pending",9}{"Failed",8}{"Skipped",9}{"Unsent",8}{"Value",14}{"Checked",10}{"NotChecked",13}{"Cached",9}");
            // With --unsent, only months that still have unsent runs are printed.
            foreach (var m in monthly.Where(m => !Has("--unsent") || m.Unsent > 0))
                Console.WriteLine($"{year}-{m.Month:D2}     {m.Runs,6}{m.Applied,9}{m.Moved,7}{m.Unchanged,6}{m.DryRun,8}{m.Pending,9}{m.Failed,8}{m.Skipped,9}{m.Unsent,8}{m.Value,14:0.##}{m.Checked,10}{m.NotChecked,13}{m.FromCache,9}");
            return 0;
        }
        if (args[0] == "run")
        {
            var site = CliArgs.Site(db, Arg("--site"));
            var fileId = Arg("--file-id");
            // --profile takes precedence, and --site and --file-id are then ignored. Otherwise
            // profiles must match every filter that was given. A filter that matches nothing
            // leaves the loop empty, and the command exits 0.
            var profiles = Arg("--profile") is { } id
                ? [db.Profile(id) ?? throw new InvalidOperationException("Unknown profile id.")]
                : site is not null || fileId is not null
                    ? db.Profiles().Where(p => (site is null || p.StoreSiteId == site) && (fileId is null || p.SourceId == fileId)).ToList()
                    : throw new InvalidOperationException("Give --profile <id>, --site <url> or --file-id <id>.");
            // Resolved once against the current directory, so each selected profile gets the same
            // absolute path.
            var file = Arg("--file") is { } f ? Path.GetFullPath(f) : null;
            var failed = false;
            foreach (var p in profiles)
            {
                // Replaces the source of each selected profile for this run with the given file.
                if (file is not null) p.Source = new SourceSpec { Mode = SourceMode.File, Path = file };
                // The trigger is "schedule" with --scheduled and "cli" otherwise. Only the exact
                // value "--mode preview" limits the run to a preview.
                var outcome = await UnattendedRun.ExecuteAsync(db, p, Has("--scheduled") ? "schedule" : "cli",
                    previewOnly: Arg("--mode") == "preview");
                Console.WriteLine($"{p.Name}: {outcome.Status}: {outcome.Message}");
                // A report is written only when --report is given and the outcome carries a
                // preview.
                if (Arg("--report") is { } dir && outcome.Preview is { } planned) Console.WriteLine($"Report: {Report(dir, p, planned)}");
                // One failed or stopped profile does not stop the rest. It only makes the final
                // exit code 1.
                failed |= outcome.Status is "failed" or "stopped";
            }
            return failed ? 1 : 0;
        }
        // These handlers receive the raw arguments and the same store.
        if (args[0] == "openrow") return await OpenRowCli.RunAsync(args, db);
        if (args[0] == "discard") return DropCli.Discard(args, db);
        if (args[0] == "watch")
        {
            return await WatcherCli.RunAsync(args, db);
        }
        if (args[0] == "drop")
        {
            return await DropCli.RunAsync(args, db);
        }
        if (args[0] == "store") { return StoreCli.Run(args, db); }
        if (args[0] == "files")
        {
            var files = db.Files();
            if (files.Count == 0) Console.WriteLine("No files remembered. Use 'analyse' or 'pick <path>'.");
            else foreach (var f in files) Console.WriteLine($"{f.FileId}  {f.LastRows,5} rows  {f.LastPath}");
            return 0;
        }
        // Any unmatched first word ends here with exit code 2.
        Console.Error.WriteLine("Unknown command. Try: run, files, pick, reopen, discard.");
        return 2;
    }

    /// <summary>Writes what a run planned into a CSV file in <paramref name="dir"/>, a line for each field
    /// a change sets; returns the file's path.</summary>
    internal static string Report(string dir, Profile profile, Preview preview)
    {
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        // The file name is the profile id plus the local time to the second.
        var path = Path.Combine(dir, $"{profile.Id}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.csv");
        var lines = new List<string> { "Code,Product id,SKU,Name,Field,Before,After,Held,In stock after" };
        foreach (var c in preview.Plan.Changes)
        {
            // Writes one CSV line for each field the change sets. The "before" value comes from
            // Expect, or is null when that field has no expected value.
            var fields = c.Set.Select(kv => (Field: kv.Key, Before: c.Expect.GetValueOrDefault(kv.Key), After: kv.Value));
            // When a link code is planned, a pseudo-field "link" is added. Its "before" is the
            // item's current link for this profile's source.
            if (c.LinkCode is not null) fields = fields.Append(("link", c.Item.LinkFor(profile.SourceId), c.LinkCode));
            // All holds of the change are joined into one cell, which repeats on each of its
            // lines.
            var held = string.Join("; ", c.Holds.Select(h => $"{h.Reason}: {h.Detail}"));
            // Convert.ToString turns a null value into an empty string, so a missing "before"
            // gives an empty quoted cell.
            foreach (var (field, before, after) in fields)
                lines.Add(string.Join(",", Text(c.Row.Code), c.Item.Id, Text(c.Item.Sku), Text(c.Item.Name), Text(field),
                    Text(Convert.ToString(before, CultureInfo.InvariantCulture)), Text(Convert.ToString(after, CultureInfo.InvariantCulture)),
                    Text(held), Text(SafeStockMatch(c) ? "yes" : "no")));
        }
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// When the plan sets a non-null stock_quantity, the answer is whether that number is above
    /// zero. Otherwise it is whether the item is currently "instock". For example, setting the
    /// quantity to 0 gives "no", and leaving stock unchanged on an in-stock item gives "yes".
    /// </summary>
    internal static bool SafeStockMatch(PlannedChange c) => c.Set.TryGetValue("stock_quantity", out var stockValue) && stockValue is not null
        ? Convert.ToInt32(stockValue) > 0 : c.Item.StockStatus == "instock";

    /// <summary>Make text inert in spreadsheets by starting it with a text quote.</summary>
    internal static string Text(string? value)
    {
        // A null value becomes an empty quoted cell.
        var text = value ?? "";
        // A leading '=', '+', '-', '@', tab or line break gets an apostrophe first. For example,
        // "-5" is written as "'-5".
        if (text.Length > 0 && text[0] is '=' or '+' or '-' or '@' or '\t' or '\r' or '\n')
            text = "'" + text;
        // Inner quotes are doubled and the whole field is quoted, so a"b becomes "a""b".
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Read a line while hiding what is typed, so a secret does not go on
    /// the record of the screen. Falls back to a visible read when input is
    /// redirected.</summary>
    internal static string Prompt(string question)
    {
        Console.Write(question);
        // Redirected input is read as one plain line, and end of input returns an empty string.
        if (Console.IsInputRedirected) return Console.ReadLine() ?? "";
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            // With intercept set, the pressed key is not echoed to the console.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) break;
            // Backspace removes the last collected character and does nothing when none is left.
            if (key.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
            // Other control keys, such as Tab or Escape, are ignored.
            if (!char.IsControl(key.KeyChar)) sb.Append(key.KeyChar);
        }
        // Moves to a new line, because the Enter key itself was not echoed.
        Console.WriteLine();
        return sb.ToString();
    }
}

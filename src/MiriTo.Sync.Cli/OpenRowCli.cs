using System.Text.Json;
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Windows;

/// <summary><c>openrow</c>: one source row against one live product, planned as a sync would; nothing is sent
/// and nothing is recorded.</summary>
static class OpenRowCli
{
    public static async Task<int> RunAsync(string[] args, LocalStore db)
    {
        var site = CliArgs.Site(db, CliArgs.Required(args, "--site", "url"));
        var rowFile = Path.GetFullPath(CliArgs.Required(args, "--row", "file.csv"));
        var code = CliArgs.Required(args, "--code", "SKU");
        var profile = db.Profiles().FirstOrDefault(p => p.StoreSiteId == site)
            ?? throw new InvalidOperationException("This store has no profile on this PC.");
        // The profile is changed only in this object to read the row file; nothing here saves it.
        profile.Source = new SourceSpec { Mode = SourceMode.File, Path = rowFile };

        // site cannot be null: Required gives a url, and Site either finds a paired store or
        // throws.
        using var store = Stores.Connect(db.Store(site!)!);
        var preview = await new SyncEngine(db).PrepareAsync(profile, store);
        // Both codes pass through Norm.Key, so --code need not match the file's spelling exactly.
        // Only the first matching row is used.
        var match = preview.Matches.Rows.FirstOrDefault(m => Norm.Key(m.Row.Code) == Norm.Key(code))
            ?? throw new InvalidOperationException($"The row file has no row with the code {code}.");
        // The change is tied to the very row object of the match, not to a row with equal values.
        var change = preview.Plan.Changes.FirstOrDefault(c => ReferenceEquals(c.Row, match.Row));
        var result = new
        {
            code = match.Row.Code,
            match = match.Kind.ToString(),
            matched_by = match.By,
            product = match.Item is { } i ? new { id = i.Id, sku = i.Sku, name = i.Name } : null,
            changes = change?.Set.ToDictionary(kv => kv.Key, kv => new { before = change.Expect.GetValueOrDefault(kv.Key), after = kv.Value }),
            link = change?.LinkCode,
            holds = change?.Holds.Select(h => new { reason = h.Reason.ToString(), detail = h.Detail }).ToList(),
            run_hold = preview.Plan.RunHold,
        };

        // With --json only the file is written; the text report below is skipped.
        if (CliArgs.Arg(args, "--json") is { } json)
        {
            File.WriteAllText(json, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"Written to {json}.");
            return 0;
        }
        Console.WriteLine($"Row {match.Row.RowNumber} ({match.Row.Code}): {result.match}"
            + (match.Item is { } item ? $" with product {item.Id} {item.Sku} \"{item.Name}\" by {match.By}" : ""));
        if (change is null) Console.WriteLine(match.Item is null ? "No live product to change." : "Nothing to change.");
        else
        {
            // changes is non-null here because change is.
            foreach (var (field, values) in result.changes!) Console.WriteLine($"  {field}: {values.before ?? "(none)"} -> {values.after ?? "(none)"}");
            if (change.LinkCode is not null) Console.WriteLine($"  link: {change.LinkCode}");
            foreach (var h in change.Holds) Console.WriteLine($"  held: {h.Reason}: {h.Detail}");
        }
        if (preview.Plan.RunHold is { } hold) Console.WriteLine($"Whole run held: {hold}");
        return 0;
    }
}

using System.Text.Json.Serialization;

namespace MiriTo.Sync.Core.Storage;

/// <summary>A run as this PC recorded it.</summary>
public sealed class LocalRun
{
    /// <summary>
    /// A RunId starting with "local-" is never Pending, whatever its Status.
    /// </summary>
    public string RunId { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string SiteId { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Unsent, Pending and the monthly counts read this text: "sending", "prepared", "completed",
    /// "completed_with_errors", "failed" and "discarded".
    /// </summary>
    public string Status { get; set; } = "";
    public string Trigger { get; set; } = "";
    public string SourceFile { get; set; } = "";
    public string Note { get; set; } = "";
    public int Applied { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public int StockChanges { get; set; }
    public int PriceChanges { get; set; }
    public int Links { get; set; }
    public int Drafts { get; set; }
    public int Held { get; set; }
    /// <summary>Items the store found already as planned (skipped:unchanged).</summary>
    public int Unchanged { get; set; }
    /// <summary>Products the run planned to change: changed items and new products.</summary>
    public int Moved { get; set; }
    /// <summary>The file differed from the one the last sent run read.</summary>
    public bool SourceChanged { get; set; }
    /// <summary>Rows read from the file.</summary>
    public int Rows { get; set; }
    /// <summary>Planned value: the stock the run sets times its regular price.</summary>
    public decimal Value { get; set; }
    /// <summary>Live store products a file row was checked against; null when the store was not read.</summary>
    public int? Checked { get; set; }
    /// <summary>Live store products that no row of the file checked.</summary>
    public int NotChecked { get; set; }
    /// <summary>The store's products came from this PC's cache.</summary>
    public bool Cached { get; set; }

    /// <summary>Recorded, but never reached the store.</summary>
    [JsonIgnore] public bool Unsent => Status == "sending";
    /// <summary>Sent, and the store's outcome never came back.</summary>
    [JsonIgnore] public bool Pending => !RunId.StartsWith("local-", StringComparison.Ordinal)
        && Status is not ("sending" or "completed" or "completed_with_errors" or "failed" or "discarded");

    /// <summary>What the store answered about the run.</summary>
    public void Finish(Store.RunStatus status)
    {
        // Only the store's counts are overwritten. Moved, Value and the file and store-read
        // figures keep what was recorded.
        Status = status.Status;
        Applied = status.Applied;
        Skipped = status.Skipped;
        Failed = status.Failed;
        Unchanged = status.Unchanged;
    }

    /// <summary>The figures of a run that read the file and the store.</summary>
    public void Record(Preview preview)
    {
        Rows = preview.File.Rows.Count;
        // Record always sets Checked, so null means Record never ran for this run. NotChecked adds
        // unlinked items and orphans.
        Checked = preview.Matches.Matched.Count();
        NotChecked = preview.Matches.Unlinked.Count + preview.Matches.Orphans.Count;
        Cached = preview.FromCache;
    }
}

/// <summary>One month of <see cref="LocalStore.Monthly"/>.</summary>
public sealed record MonthSummary(int Month, int Runs, int Applied, int Moved, int Unchanged, int DryRun, int Pending,
    int Failed, int Skipped, int Unsent, decimal Value, int Checked, int NotChecked, int FromCache);

/// <summary>A source file a profile reads, with the rows its last run read.</summary>
public sealed record RememberedFile(string FileId, int LastRows, string LastPath);

namespace MiriTo.Sync.Core.Storage;

/// <summary>A run as this PC recorded it.</summary>
public sealed class LocalRun
{
    public string RunId { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string SiteId { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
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
}

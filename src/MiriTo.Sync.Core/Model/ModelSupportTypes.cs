using System.Text.Json.Serialization;

namespace MiriTo.Sync.Core.Model;

public sealed class ColumnMapping
{
    public int Index { get; set; }
    public string Header { get; set; } = "";
    public ColumnRole Role { get; set; }
}

public sealed class SourceSpec
{
    public SourceMode Mode { get; set; }
    public string Path { get; set; } = "";       // file, or folder when Mode == NewestInFolder
    public string Pattern { get; set; } = "*.xlsx";
    public string? Sheet { get; set; }          // null: the first sheet with data
    public int? HeaderRow { get; set; }     // null: the sheet's header row, found
                                            // (row 1, for every existing profile)
}

public sealed class ScheduleSpec
{
    public ScheduleMode Mode { get; set; }
    public string? At { get; set; }             // HH:mm, for Daily / EveryHours
    public int EveryHours { get; set; }
    public string? WindowEnd { get; set; }      // HH:mm, for EveryHours
    public List<DayOfWeek> Days { get; set; } = [];
    public bool AutoPublishSafeChanges { get; set; } // false today
}

/// <summary>A supplier. The non-source fields are the place for per-product and
/// per-supplier things that don't fit the price rules;
/// nothing reads them yet.</summary>
public sealed class Profile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n")[..12];
    public string Name { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string StoreSiteId { get; set; } = "";
    public SourceSpec Source { get; set; } = new();
    public List<ColumnMapping> Columns { get; set; } = [];
    public string HeaderSignature { get; set; } = "";
    public Dictionary<ColumnRole, string> PriceNames { get; set; } = []; // Price1..4 labels
    public List<MatchKey> MatchKeys { get; set; } = [];            // ordered
    public List<PriceRule> PriceRules { get; set; } = [];
    public StockRules Stock { get; set; } = new();
    public HoldRules Holds { get; set; } = new();
    public NewProductRules NewProducts { get; set; } = new();
    public ImageRules Images { get; set; } = new();
    public ScheduleSpec Schedule { get; set; } = new();
    public bool SubtractOrdersSinceExport { get; set; }
    [System.Text.Json.Serialization.JsonObjectCreationHandling(
        System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public HashSet<string> IgnoredCodes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<long> IgnoredProductIds { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public ColumnMapping? Col(ColumnRole role) => Columns.FirstOrDefault(c => c.Role == role);

    public string PriceName(ColumnRole role) =>
        PriceNames.TryGetValue(role, out var n) && !string.IsNullOrWhiteSpace(n)
            ? n : Col(role)?.Header ?? role.ToString();
}

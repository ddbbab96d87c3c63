namespace MiriTo.Sync.Core.Model;

public sealed class RuleScope
{
    public ScopeKind Kind { get; set; }
    public List<string> Values { get; set; } = []; // IDs for Store/Category, Name for Supplier
}

public sealed class Rounding
{
    public RoundingMode Mode { get; set; } = RoundingMode.Nearest;
    public decimal Step { get; set; } = 0.005m;             // 0.005 for significant figure
    public decimal? Ending { get; set; }                    // 0.99 for ends 99; null otherwise
}

public sealed class PriceRule
{
    /// <summary>
    /// Eight hex characters of a fresh GUID; the "n" format has no hyphens, so the slice never
    /// contains one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("n")[..8];
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Scope and Rounding start as fresh instances, so a newly built rule never has them null.
    /// </summary>
    public RuleScope Scope { get; set; } = new();
    /// <summary>
    /// No initializer, so Formula, Target and ExistingSale start at each enum's zero-valued member.
    /// </summary>
    public PriceFormula Formula { get; set; }
    public PriceTarget Target { get; set; }
    public ColumnRole Base { get; set; } = ColumnRole.Price1;
    public decimal Value { get; set; } = 1;
    public Rounding Rounding { get; set; } = new();
    public decimal? MinPrice { get; set; }                  // below this the product is held
    public decimal? MaxChangePercent { get; set; }          // held if exceeded
    public SalePolicy ExistingSale { get; set; }
}

public sealed class StockBuffer
{
    public int Units { get; set; }
    public RuleScope Scope { get; set; } = new();
}

public sealed class StockRules
{
    public bool SyncStock { get; set; } = true;
    public bool EnableStockTracking { get; set; } = true;   // write tracking on if the API left it off
    /// <summary>
    /// Starts empty, so no buffer applies until one is added.
    /// </summary>
    public List<StockBuffer> Buffers { get; set; } = [];
    public bool ClampNegativeToZero { get; set; } = true;   // never set UQ below zero
}

public sealed class HoldRules
{
    public decimal MaxPriceChangePercent { get; set; } = 25m;
    public bool HoldZeroPrice { get; set; } = true;
    public bool HoldNegativeStock { get; set; } = true;
    public bool HoldDuplicates { get; set; } = true;
    public decimal MaxShareChangingPercent { get; set; } = 40m; // share rebuild too big to be routine
}

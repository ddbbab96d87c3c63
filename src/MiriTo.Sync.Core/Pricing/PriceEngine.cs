using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Pricing;

/// <summary>One decision: what the item's price becomes under a rule.</summary>
public sealed class PriceDecision
{
    /// <summary>The rule that decided; null when no rule applies and the website's price stays.</summary>
    public PriceRule? Rule { get; init; }

    /// <summary>The website's price is kept.</summary>
    public bool Keep { get; init; }

    /// <summary>The regular price after applying and rounding, when the rule sets one.</summary>
    public decimal? Regular { get; init; }

    /// <summary>The sale price after applying and rounding, when the rule sets one.</summary>
    public decimal? Sale { get; init; }

    /// <summary>True when the rule asks for the sale to be removed.</summary>
    public bool ClearSale { get; init; }

    /// <summary>Set when the rule could not produce a sensible price.</summary>
    public string? Problem { get; init; }

    /// <summary>The price the rule started from: the file's price, or the rule's value for a fixed price.</summary>
    public decimal? BaseValue { get; init; }
}

/// <summary>
/// Rules never fail. A rule that cannot price an item keeps the website's price and sets Problem.
/// For a StoreCategory scope, values that do not parse as a number never match, and there is no
/// match without a store item.
/// </summary>
public static class PriceEngine
{
    /// <summary>True when a scope claims this item.</summary>
    public static bool InScope(RuleScope scope, SourceRow row, StoreItem? item = null) => scope.Kind switch
    {
        ScopeKind.All => true,
        ScopeKind.SourceCategory => scope.Values.Any(v => SameKey(row.Category, v)),
        ScopeKind.Brand => scope.Values.Any(v => SameKey(row.Brand, v)),
        ScopeKind.Codes => scope.Values.Any(v => SameKey(row.Code, v)),
        ScopeKind.StoreCategory => item is not null && scope.Values.Any(v => long.TryParse(v, out var id) && item.CategoryIds.Contains(id)),
        _ => false,
    };

    /// <summary>Decides the item's new regular/sale prices. Rules are tried in order; the first whose scope matches wins.</summary>
    public static PriceDecision Decide(IReadOnlyList<PriceRule> rules, SourceRow row, StoreItem? item, int dp)
    {
        // Disabled rules are skipped, and the list order is the priority. No match means the
        // website's price stays.
        var rule = rules.FirstOrDefault(r => r.Enabled && InScope(r.Scope, row, item));
        if (rule is null || rule.Formula == PriceFormula.KeepWebsite)
            return new PriceDecision { Rule = rule, Keep = true };

        // A Fixed rule never reads the file's price, so a row with no price can still get a fixed
        // one.
        decimal? baseValue = rule.Formula == PriceFormula.Fixed ? rule.Value : row.Price(rule.Base);
        if (rule.Formula != PriceFormula.Fixed && baseValue is null or <= 0)
            return new PriceDecision { Rule = rule, Keep = true, Problem = baseValue is null ? "No price in the file" : "Price in the file is 0", BaseValue = baseValue };

        // Divide by a value of 0 or less gives 0. The check below then keeps the website's price,
        // unless MinPrice lifts it.
        decimal raw = rule.Formula switch
        {
            PriceFormula.Multiply => baseValue!.Value * rule.Value,
            PriceFormula.AddAmount => baseValue!.Value + rule.Value,
            PriceFormula.MarginPercent => baseValue!.Value * (1 + rule.Value / 100m),
            PriceFormula.Divide => rule.Value > 0 ? baseValue!.Value / rule.Value : 0,
            PriceFormula.Fixed => rule.Value,
            _ => baseValue!.Value,
        };

        var v = Round(raw, rule.Rounding, dp);
        // MinPrice is applied after rounding, so the minimum itself is never rounded or given an
        // ending.
        if (rule.MinPrice is { } min && v < min)
            v = min;
        if (v <= 0)
            return new PriceDecision { Rule = rule, Keep = true, Problem = "The price rule gives 0 or less", BaseValue = baseValue };

        decimal? regular = null, sale = null;
        bool clearSale = false;
        switch (rule.Target)
        {
            case PriceTarget.Regular:
                // With Target Sale, regular stays null and the website's regular price is left
                // alone.
                regular = v;
                if (rule.ExistingSale == SalePolicy.Clear)
                    clearSale = true;
                break;
            case PriceTarget.Sale:
                sale = v;
                break;
            case PriceTarget.RegularFromFormulaSaleFromBase:
                regular = v;
                sale = Round(baseValue!.Value, rule.Rounding, dp); // the file's base price becomes the sale price
                if (sale <= 0)
                    return new PriceDecision { Rule = rule, Keep = true, Problem = "The sale price from the file rounds to 0", BaseValue = baseValue };
                // Example: base 10 with Multiply 1.2 gives regular 12 and sale 10. With 0.9 it
                // gives regular 9, and the sale of 10 is dropped.
                if (sale >= regular)
                {
                    sale = null; // not a discount after all
                    // Under KeepExisting, an older sale stays on the website even though this one
                    // was dropped.
                    clearSale = rule.ExistingSale != SalePolicy.KeepExisting;
                }
                break;
        }
        return new PriceDecision { Rule = rule, Regular = regular, Sale = sale, ClearSale = clearSale, BaseValue = baseValue };
    }

    /// <summary>Rounds to the step, applies an ending, then to currency decimals.</summary>
    public static decimal Round(decimal v, Rounding r, int dp)
    {
        var x = v;
        if (r.Mode != RoundingMode.None && r.Step > 0)
        {
            // The tiny nudge stops a quotient a hair over a whole number of steps from moving a
            // full step. Up of 200.00000001 stays 200.
            var k = x / r.Step;
            k = r.Mode switch
            {
                RoundingMode.Up => decimal.Ceiling(k - 0.0000001m),
                RoundingMode.Down => decimal.Floor(k + 0.0000001m),
                _ => decimal.Round(k, 0, MidpointRounding.AwayFromZero),
            };
            x = k * r.Step;
        }
        // Endings outside 0 to 1 are ignored. Example: x 12.40 with ending .99 gives 11.99 for
        // Nearest (0.41 away, against 0.59), 12.99 for Up and 11.99 for Down.
        if (r.Ending is { } e && e is >= 0 and < 1)
        {
            // prices end in .95 / .99 etc.; with no direction, snap to the nearest ending
            decimal snapped = decimal.Floor(x) + e;
            if (r.Mode == RoundingMode.Up && snapped < x) snapped += 1;
            else if (r.Mode == RoundingMode.Down && snapped > x) snapped -= 1;
            else if (r.Mode is RoundingMode.None or RoundingMode.Nearest)
            {
                var down = snapped > x ? snapped - 1 : snapped;
                var up = down + 1;
                snapped = x - down <= up - x ? down : up;
            }
            // Example: x 0.30 with ending .95 snaps Nearest to -0.05 and is lifted to 0.95.
            x = Math.Max(snapped, e); // never below the ending itself (e.g. 0.95)
        }
        // Currency rounding comes last and sends midpoints away from zero: 2.345 at 2 places gives
        // 2.35.
        return Math.Round(x, dp, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A null row value never matches a scope. Both sides go through Norm.Key.
    /// </summary>
    internal static bool SameKey(string? a, string b) => a is not null && Norm.Key(a) == Norm.Key(b);
}

/// <summary>
/// Detects the factor that relates the file's price to the website's price — so "the
/// wholesale rule" can be one click, and the user can see the discount they imply before
/// committing to it.
/// </summary>
public sealed class DetectedPattern
{
    /// <summary>Website/file price ratio in effect.</summary>
    public decimal Factor { get; init; }

    /// <summary>How many items this covers.</summary>
    public int Items { get; init; }

    /// <summary>How many of those matched at exactly this factor.</summary>
    public int ExactFits { get; init; }

    /// <summary>The same discount, spoken about the other way: e.g. factor 0.76 → 24% off.</summary>
    public decimal? AsDiscountPercent { get; init; }

    /// <summary>
    /// Zero rather than a division when the pattern covers no items.
    /// </summary>
    public double Fit => Items == 0 ? 0 : (double)ExactFits / Items;

    /// <summary>The rounding that, applied after the factor, reproduces the website's own prices.</summary>
    public Rounding Rounding { get; init; } = new();

    /// <summary>
    /// Source category names, sorted. They become the scope of ToRule.
    /// </summary>
    public List<string> Categories { get; init; } = [];
}

/// <summary>
/// ItemsCompared counts only items with a positive price on both sides. Detect fills Mixed with
/// category names and their item counts.
/// </summary>
public sealed class DetectionResult
{
    public int ItemsCompared { get; init; }
    public List<DetectedPattern> Patterns { get; } = [];

    /// <summary>Codes whose ratios do not fit any single pattern well — usually special-priced items.</summary>
    public List<(string Code, int Diffs)> Mixed { get; } = [];
}

using System.Globalization;
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Pricing;

/// <summary>
///     Works out, from the sheet itself, how the store's prices were produced from the cost price.
///     For every item that exists in both places (the matcher's job) the ratio of the store's price to the sheet price is
///     taken; a formula is a cost × a constant, so the ratios of the items that form it all agree, while the odd item
///     someone re-priced by hand doesn't. Categories whose agreeing ratios lie close together form one formula, and the
///     factor and rounding that reproduce most of their prices exactly describe it.
/// </summary>
public static class PricingDetector
{
    /// <summary>Rounding steps tried with every candidate factor, coarsest first.</summary>
    private static readonly decimal[] Steps =
    [
        1, .5m, .25m, .1m, .05m, .01m, .005m, .001m
    ];

    /// <summary>One item as the matcher saw it: its sheet price against the store's, in its own category.</summary>
    private sealed record Pair(string Cat, decimal Base, decimal Web);

    /// <summary>How many decimal places a factor needs — fewer means simpler.</summary>
    private static int Simplicity(decimal f) =>
        f.ToString(CultureInfo.InvariantCulture).TrimEnd('0') is var s && s.IndexOf('.') is var d && d >= 0 ? s.Length - d - 1 : 0;

    /// <param name="matched">The matcher's output; only matched rows with a store item count.</param>
    /// <param name="priceColumn">Which price was compared (Regular or Sale).</param>
    /// <param name="dp">Decimal places the store stores prices in.</param>
    public static DetectionResult Detect(IEnumerable<RowMatch> matched, ColumnRole priceColumn, int dp,
        double minShare = .75, int minItems = 3)
    {
        // The store side is always the regular price, even when priceColumn is Sale. Pairs with a
        // missing or zero price on either side are dropped, so no ratio divides by zero. A blank
        // category becomes "(no category)".
        var pairs = matched
            .Where(m => m.Kind == MatchKind.Matched && m.Item is not null)
            .Select(m => (
                Cat: string.IsNullOrWhiteSpace(m.Row.Category) ? "(no category)" : m.Row.Category!.Trim(),
                Base: m.Row.Price(priceColumn),
                Web: Norm.ParsePrice(m.Item!.RegularPrice)))
            .Where(p => p.Base is > 0m && p.Web is > 0m)
            .Select(p => new Pair(p.Cat, p.Base!.Value, p.Web!.Value))
            .ToList();

        var result = new DetectionResult { ItemsCompared = pairs.Count };

        // Per category, the ratio the most others lie within half a per cent of. A category where too few items
        // agree on it is reported as mixed; otherwise its factor is the median of the agreeing ratios.
        var cats = new List<(string Cat, decimal Factor, List<Pair> Items)>();
        // Categories are grouped without regard to case; the key is the first spelling met.
        foreach (var g in pairs.GroupBy(p => p.Cat, StringComparer.OrdinalIgnoreCase))
        {
            var items = g.ToList();
            var ratios = items.Select(p => p.Web / p.Base).OrderBy(r => r).ToList();
            decimal best = 0;
            var bestCount = 0;
            foreach (var cand in ratios)
            {
                // The tolerance is relative to the candidate: for 1.30, ratios from 1.2935 to
                // 1.3065 agree. The strict > keeps the lowest candidate on a tie.
                var n = ratios.Count(r => Math.Abs(r - cand) <= cand * .005m);
                if (n > bestCount) { best = cand; bestCount = n; }
            }
            // Example: 8 items with minShare .75 need 6 agreeing. A category with fewer than
            // minItems items is always mixed.
            if (items.Count >= minItems && bestCount >= items.Count * minShare)
            {
                var cluster = ratios.Where(r => Math.Abs(r - best) <= best * .005m).ToList();
                // Index Count/2 takes the upper median: the third of four ratios.
                cats.Add((g.Key, cluster[cluster.Count / 2], items));
            }
            else result.Mixed.Add((g.Key, items.Count));
        }

        // Categories whose factors lie within 0.4% of the first factor of a group are priced with the same formula.
        var clusters = new List<List<(string Cat, decimal Factor, List<Pair> Items)>>();
        foreach (var c in cats.OrderBy(c => c.Factor))
        {
            var last = clusters.LastOrDefault();
            // Categories are compared with the first factor of the group, not the last. A run of
            // near factors therefore cannot drift; categories come in ascending order.
            if (last is not null && Math.Abs(c.Factor - last[0].Factor) <= last[0].Factor * .004m) last.Add(c);
            else clusters.Add([c]);
        }

        foreach (var cluster in clusters)
        {
            var clusterPairs = cluster.SelectMany(c => c.Items).ToList();
            var sorted = clusterPairs.Select(p => p.Web / p.Base).OrderBy(r => r).ToList();
            // This median spans every item of the group, including those their own category left
            // out of its cluster.
            var factor = sorted[sorted.Count / 2];
            // Candidate factors: the group's median ratio to 2, 3 and 4 decimal places, each category's factor to 3
            // and 4 places, and 1 / (1 − m) for every markdown m near the median.
            var seeds = new HashSet<decimal> { Math.Round(factor, 2), Math.Round(factor, 3), Math.Round(factor, 4) };
            foreach (var c in cluster)
            {
                seeds.Add(Math.Round(c.Factor, 3));
                seeds.Add(Math.Round(c.Factor, 4));
            }
            // m runs from 1% to 60% in steps of 0.05%. m .24 gives 1.315789, a seed only when
            // within 0.6% of the median.
            for (var m = .01m; m <= .6m; m += .0005m)
            {
                var markdownFactor = 1 / (1 - m);
                if (Math.Abs(markdownFactor - factor) <= factor * .006m) seeds.Add(Math.Round(markdownFactor, 6));
            }
            DetectedPattern? best = null;
            decimal? bestPercent = null;
            // Every seed is tried with 8 steps and 3 modes, and each try rounds every pair.
            foreach (var f in seeds)
                foreach (var step in Steps)
                    foreach (var mode in new[] { RoundingMode.Nearest, RoundingMode.Up, RoundingMode.Down })
                    {
                        // Steps run coarsest first and Nearest is tried first. At equal fits a
                        // later step or mode for the same factor never wins, and another factor
                        // wins only with strictly fewer decimal places.
                        var r = new Rounding { Mode = mode, Step = step };
                        var fits = clusterPairs.Count(p => Math.Abs(PriceEngine.Round(p.Base * f, r, dp) - p.Web) < .0005m);

                        // More items explained wins; at the same fit the factor with fewer decimal places wins, and an
                        // identical factor keeps the coarsest step.
                        if (best is not null && (fits < best.ExactFits
                            || (fits == best.ExactFits && Simplicity(f) >= Simplicity(best.Factor) && f != best.Factor)
                            || (fits == best.ExactFits && f == best.Factor && step <= best.Rounding.Step))) continue;

                        // A factor of the shape 1 / (1 − m) — one of the markdown seeds above — is reported as the
                        // percentage m when that lands on a tenth of a per cent.
                        var off = 1 - 1 / f;
                        // Only factors with more than 4 places, in practice markdown seeds,
                        // qualify. 1.315789 gives off 0.2399997, which lands within .001 of 240
                        // per mille, so 24.00%.
                        decimal? percent = Simplicity(f) > 4 && Math.Abs(Math.Round(off * 1000) - off * 1000) < .001m
                            ? Math.Round(off * 100, 2) : null;
                        // Tracked beside best, because DetectedPattern is rebuilt with the percent
                        // only at the end.
                        bestPercent = percent;
                        best = new DetectedPattern
                        {
                            Factor = f,
                            Rounding = r,
                            Categories = cluster.Select(c => c.Cat).OrderBy(c => c).ToList(),
                            Items = clusterPairs.Count,
                            ExactFits = fits
                        };
                    }

            if (best is null) continue;

            // A formula that reproduces fewer than half of its items exactly is reported as the median ratio to three
            // places with a fine rounding step, and not as a percentage.
            if (best.Fit < .5)
            {
                // The fallback keeps the counts of the best fit found, so Fit still shows how few
                // items matched.
                best = new DetectedPattern
                {
                    Factor = Math.Round(factor, 3),
                    Rounding = new Rounding { Mode = RoundingMode.Nearest, Step = .005m },
                    Categories = best.Categories,
                    Items = best.Items,
                    ExactFits = best.ExactFits
                };
                bestPercent = null;
            }
            result.Patterns.Add(new DetectedPattern
            {
                Factor = best.Factor,
                Rounding = best.Rounding,
                Categories = best.Categories,
                Items = best.Items,
                ExactFits = best.ExactFits,
                AsDiscountPercent = bestPercent
            });
        }

        // Largest patterns first. List.Sort is not stable, so patterns of equal size may come in
        // any order.
        result.Patterns.Sort((a, b) => b.Items.CompareTo(a.Items));
        return result;
    }

    /// <summary>
    ///     The price rule a detected formula is, ready to add to a new update's rules — scoped to the categories that
    ///     price themselves the same way, with its own name and the rounding the sheet applied.
    /// </summary>
    public static PriceRule ToRule(DetectedPattern p, ColumnRole priceColumn, string priceName) => new()
    {
        Name = p.AsDiscountPercent is { } percent ? $"{priceName} ÷ (1 − {percent:0.##}%)  [{string.Join(", ", p.Categories.Take(3))}{(p.Categories.Count > 3 ? "…" : "")}]" : $"{priceName} × {p.Factor:0.####}  [{string.Join(", ", p.Categories.Take(3))}{(p.Categories.Count > 3 ? "…" : "")}]",
        Scope = new RuleScope { Kind = ScopeKind.SourceCategory, Values = [..p.Categories] },
        Base = priceColumn,
        Formula = PriceFormula.Multiply,
        Value = p.Factor,
        Target = PriceTarget.Regular,
        Rounding = new Rounding { Mode = p.Rounding.Mode, Step = p.Rounding.Step }
    };
}

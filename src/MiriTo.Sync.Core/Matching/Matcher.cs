using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Matching;

/// <summary>How one source row paired with the site.</summary>
public sealed class RowMatch
{
    public required SourceRow Row { get; init; }
    public MatchKind Kind { get; init; }
    public StoreItem? Item { get; init; }
    public List<StoreItem> Candidates { get; init; } = new();
    public bool NeedsLink { get; init; }    // The code has to be written back
    public string By { get; init; } = "";   // which rule produced this
}

public sealed class Suggestion
{
    public required StoreItem Item { get; init; }
    public double Score { get; init; }
    public string Reason { get; init; } = "";
}

public sealed class MatchSet
{
    public List<RowMatch> Rows { get; } = new();
    public IEnumerable<RowMatch> Matched => Rows.Where(r => r.Kind == MatchKind.Matched);

    /// <summary>Eligible site items no row took and no code links.</summary>
    public List<StoreItem> Unlinked { get; } = new();
    /// <summary>Items no row took that are linked with a code no row carries, with that code.</summary>
    public List<(StoreItem Item, string Code)> Orphans { get; } = new();
}

/// <summary>
/// Pair each row with at most one site item. Decision order per row: manual link, then the profile's match keys in the
/// order chosen. An item is held by only one row: a second row landing on the same item is left ambiguous rather
/// than guessing. Matching is exact on the normalised key - there is no fuzzy fallback, because guessing wrong rewrites
/// the wrong website item.
/// </summary>
public static class Matcher
{
    public static MatchSet Match(Profile profile, IReadOnlyList<SourceRow> rows,
        IReadOnlyList<StoreItem> store, IReadOnlyDictionary<string, long>? manualLinks = null)
    {
        var set = new MatchSet();
        // Only syncable items take part; a manual link to any other item is ignored, and that row
        // falls through to the match keys.
        var items = store.Where(i => i.IsSyncable).ToList();
        var byId = items.ToDictionary(i => i.Id);

        // Index the site once: by stored link, SKU and barcode.
        var bySourceCode = new Dictionary<string, List<StoreItem>>(StringComparer.OrdinalIgnoreCase);
        foreach (var i in items)
        {
            var c = i.LinkFor(profile.SourceId);
            if (c == null) continue;
            if (!bySourceCode.TryGetValue(Norm.Key(c), out var l)) bySourceCode[Norm.Key(c)] = l = new();
            l.Add(i);
        }
        var bySku = Index(items, i => i.Sku);
        var byBarcode = Index(items, i => i.Barcode);

        // Holds the items already claimed; in file order the first row to land on an item keeps
        // it.
        var taken = new HashSet<long>();
        var sourceCodes = new HashSet<string>(rows.Select(r => Norm.Key(r.Code)));
        foreach (var row in rows)
        {
            RowMatch? m = null;
            // Manual links are looked up by the raw code, not the normalised one. NeedsLink is set
            // when the item's stored link differs from the code in any way.
            var manual = manualLinks is not null && manualLinks.TryGetValue(row.Code, out var id) && byId.TryGetValue(id, out var item)
                ? new RowMatch
                {
                    Row = row,
                    Kind = MatchKind.Matched,
                    Item = item,
                    By = "Manual link",
                    NeedsLink = item.LinkFor(profile.SourceId) != row.Code,
                }
                : null;
            if (manual is not null) m = manual;
            // Keys are tried in the profile's order; the first non-null result, matched or
            // ambiguous, ends the search.
            foreach (var key in profile.MatchKeys)
            {
                if (m is not null) break;
                m = key switch
                {
                    MatchKey.StoredLink => bySourceCode.TryGetValue(Norm.Key(row.Code), out var l)
                        ? (l.Count == 1
                            ? new RowMatch { Row = row, Kind = MatchKind.Matched, Item = l[0], By = "Stored link" }
                            : new RowMatch { Row = row, Kind = MatchKind.Ambiguous, Candidates = l, By = "Stored link (several items)" })
                        : null,
                    MatchKey.SupplierCodeToSku => Lookup(row, bySku, row.SupplierCode, "Supplier code = SKU", profile.SourceId),
                    MatchKey.CodeToSku => Lookup(row, bySku, row.Code, "Code = SKU", profile.SourceId),
                    MatchKey.BarcodeToBarcode => Lookup(row, byBarcode, row.Barcode, "Barcode", profile.SourceId),
                    _ => null,
                };
            }
            m ??= new RowMatch { Row = row, Kind = MatchKind.New };
            // Applies to manual links too: the later row turns ambiguous and the earlier row keeps
            // the item.
            if (m.Kind == MatchKind.Matched && m.Item is not null && !taken.Add(m.Item.Id))
                m = new RowMatch { Row = row, Kind = MatchKind.Ambiguous, Candidates = [m.Item], By = "Same website item as another row" };
            set.Rows.Add(m);
        }

        // Items no row took: linked with a code no row carries, or not linked at all.
        foreach (var i in items.Where(i => !taken.Contains(i.Id)))
        {
            var code = i.LinkFor(profile.SourceId);
            if (code != null && !sourceCodes.Contains(Norm.Key(code))) set.Orphans.Add((i, code));
            else if (code == null) set.Unlinked.Add(i);
        }
        return set;
    }

    private static RowMatch? Lookup(SourceRow row, Dictionary<string, List<StoreItem>> index, string value, string by, string sourceId)
    {
        var k = Norm.Key(value);
        // An empty key never matches, so blank supplier codes and barcodes are skipped.
        if (k.Length == 0 || !index.TryGetValue(k, out var hits)) return null;
        // An item already linked to a different code belongs to another row, not to this one.
        var free = hits.Where(h => h.LinkFor(sourceId) is null || Norm.Key(h.LinkFor(sourceId)!) == Norm.Key(row.Code)).ToList();
        // A link is written back only to an item that has none; an item already linked to this
        // code needs none.
        return free.Count == 1
            ? new RowMatch { Row = row, Kind = MatchKind.Matched, Item = free[0], By = by, NeedsLink = free[0].LinkFor(sourceId) is null }
            : free.Count > 1
                ? new RowMatch { Row = row, Kind = MatchKind.Ambiguous, Candidates = free, By = by + " (several items)" }
                : null;
    }

    private static Dictionary<string, List<StoreItem>> Index(IEnumerable<StoreItem> items, Func<StoreItem, string> f)
    {
        // Blank keys are never indexed, so items without an SKU or barcode cannot match on them.
        var d = new Dictionary<string, List<StoreItem>>();
        foreach (var i in items)
        {
            var k = Norm.Key(f(i));
            if (k.Length == 0) continue;
            if (!d.TryGetValue(k, out var l)) d[k] = l = new();
            l.Add(i);
        }
        return d;
    }

    // -------------------------------------------------------------- suggestions

    /// <summary>
    /// Site items a row might pair with: the SKU continues the row's code or is continued by it, the two share the same
    /// number, or the names share most of their words. Best first, at most <paramref name="max"/>.
    /// </summary>
    public static List<Suggestion> Suggest(SourceRow row, IEnumerable<StoreItem> candidates, int max = 5)
    {
        // Keys shorter than 3 characters are ignored, and a supplier code equal to the code is
        // tried only once.
        var keys = new[] { row.SupplierCode, row.Code }.Select(Norm.Key).Where(k => k.Length >= 3).Distinct().ToList();
        var words = Tokens(row.Description);
        var scored = new List<Suggestion>();
        foreach (var i in candidates.Where(i => i.IsSyncable))
        {
            var sku = Norm.Key(i.Sku);
            double score = 0;
            string reason = "";
            foreach (var k in keys)
            {
                // A blank SKU earns no code score, but the name can still score.
                if (sku.Length == 0) break;
                // A code continuation on either side ranks above a shared number.
                if (sku.StartsWith(k) && sku.Length > k.Length)
                { score = Math.Max(score, 0.9); reason = $"SKU {i.Sku} starts with {k}"; }
                else if (k.StartsWith(sku) && k.Length > sku.Length)
                { score = Math.Max(score, 0.8); reason = $"Code starts with SKU {i.Sku}"; }
                else
                {
                    // Only the digits are compared, and at least 3 are needed: AB1234 and X1234
                    // share 1234 and score 0.75.
                    var sigK = StripLetters(sku);
                    if (sigK != null && sigK.Length >= 3 && sigK == StripLetters(k))
                    { score = Math.Max(score, 0.75); reason = $"Same number as SKU {i.Sku}"; }
                }
            }
            // Whole-word overlap of the names, held below a code continuation.
            if (words.Count > 0)
            {
                var theirs = Tokens(i.Name);
                if (theirs.Count > 0)
                {
                    // Word overlap over the union: {RED, SHOE, LEATHER} against {RED, SHOE} gives
                    // 2/3, a score of 0.567. A full match reaches at most 0.85.
                    var jaccard = (double)words.Intersect(theirs).Count() / words.Union(theirs).Count();
                    if (jaccard >= 0.5 && jaccard * 0.85 > score) { score = jaccard * 0.85; reason = "Similar name"; }
                }
            }
            // A name overlap of exactly 0.5 scores 0.425 and is not listed; names need an overlap
            // of about 0.59 to reach 0.5.
            if (score >= 0.5) scored.Add(new Suggestion { Item = i, Score = score, Reason = reason });
        }
        // Equal scores keep the candidates' order.
        return scored.OrderByDescending(s => s.Score).Take(max).ToList();
    }

    private static string? StripLetters(string s) => new(s.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Words are upper-cased, and words shorter than 2 characters are dropped. It is a set, so
    /// repeated words count once.
    /// </summary>
    private static HashSet<string> Tokens(string? s) =>
        new((s ?? "").ToUpperInvariant()
            .Split(new[] { ' ', '-', '/', ',', '.', '(', ')', '&' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 2));
}

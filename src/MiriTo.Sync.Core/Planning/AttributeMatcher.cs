using System.Text.RegularExpressions;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Planning;

/// <summary>
///     Finds the store's attribute that a sheet column names, and the matching term in it — how a variable product
///     with "Size,Colour" gets its variation filled in by row instead of being edited by hand one row at a time.
///     The catalogues disagree about spelling, case and unit notation — the same size is written "0.5MLS", "0.5mls"
///     and "0.5 ml", "80.0ML" and "80ml" — so terms are compared through a unit-normalized spelling.
/// </summary>
public static partial class AttributeMatcher
{
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"(\d)\.0+(?=[a-z/x]|$)")]
    private static partial Regex TrailingZero();

    [GeneratedRegex(@"(\d)(millilitres?|milliliters?|mls?)(?![a-z])")]
    private static partial Regex Ml();

    /// <summary>
    /// The lookahead keeps the bare "l" from matching inside longer words, so "5lbs" is not read as
    /// litres.
    /// </summary>
    [GeneratedRegex(@"(\d)(litres?|liters?|ltrs?|lts?|lt|l)(?![a-z])")]
    private static partial Regex Litre();

    [GeneratedRegex(@"(\d)(centimet(er|re)s?|cms?)(?![a-z])")]
    private static partial Regex Cm();

    [GeneratedRegex(@"(\d)(millimet(er|re)s?|mm)(?![a-z])")]
    private static partial Regex Mm();

    [GeneratedRegex(@"(\d)(kilograms?|kgs?)(?![a-z])")]
    private static partial Regex Kg();

    [GeneratedRegex(@"(\d)(grams?|gms?|g)(?![a-z])")]
    private static partial Regex Gram();

    /// <summary>
    /// The optional dot is consumed, so "10pcs." and "10 pieces" both end as "10pcs".
    /// </summary>
    [GeneratedRegex(@"(\d)(pieces?|pcs?\.?)(?![a-z])")]
    private static partial Regex Pcs();

    /// <summary>Lower-cased, spaces and unit words unified, trailing zeros cut — "0.5MLS" and "0.5 ml" compare equal.</summary>
    public static string Normalize(string value)
    {
        // Whitespace is removed before the unit rules run, so "0.5 ml" becomes "0.5ml"; every unit
        // pattern needs the digit directly before the unit word.
        var s = Spaces().Replace((value ?? "").Trim().ToLowerInvariant(), "");
        s = Ml().Replace(s, "$1ml");
        s = Litre().Replace(s, "$1l");
        s = Mm().Replace(s, "$1mm");
        s = Cm().Replace(s, "$1cm");
        s = Kg().Replace(s, "$1kg");
        s = Gram().Replace(s, "$1g");
        s = Pcs().Replace(s, "$1pcs");
        // This runs last so unit words are already unified. For example, "80.0ML" becomes "80.0ml"
        // and then "80ml". Only all-zero decimals are cut, so "0.50ml" and "1.05ml" keep their
        // decimals.
        return TrailingZero().Replace(s, "$1");
    }

    /// <summary>The store's term an option resolves to: exact first, then the unit-normalized spelling.</summary>
    public static StoreAttributeTerm? FindTerm(StoreAttribute attribute, string value)
    {
        var exact = attribute.Terms.FirstOrDefault(t => t.Name.Trim().Equals(value.Trim(), StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        var n = Normalize(value);
        // A value that normalizes to empty matches nothing, even a term whose name is also blank.
        return n.Length > 0 ? attribute.Terms.FirstOrDefault(t => Normalize(t.Name) == n) : null;
    }

    /// <summary>
    ///     The attribute a set of options belongs to: the most of them it holds, read through the same normalization,
    ///     and among those the one whose terms are used most across the store.
    /// </summary>
    public static StoreAttribute? Best(IReadOnlyCollection<StoreAttribute> attributes, IReadOnlyCollection<string> values) =>
        attributes.Select(a => (Attribute: a, Held: values.Count(v => FindTerm(a, v) is not null),
                Total: a.Terms.Sum(t => t.Count)))
            .Where(x => x.Held > 0).OrderByDescending(x => x.Held).ThenByDescending(x => x.Total)
            .Select(x => x.Attribute).FirstOrDefault();
}

using System.Text.RegularExpressions;

namespace MiriTo.Sync.Core.Planning;

/// <summary>
/// What a group's option values will read as. The distinctive word, whether
/// it's a LINE or a SIZE, is often the last word of the description, and
/// treating names as opaque left the suggestion blank on every multi-word name
/// (2026-07-16).
///
/// Words every name shares are read first, and what's left of each name is its
/// value: variants can differ by the line itself ("Winter White" / "Winter
/// Yellow"), and a shared word stays in the base.
///
/// Where the name holds nothing to compare, the value falls back to the given
/// fallback or, failing that, the variant's place (<c>"1"</c>, <c>"2"</c>);
/// values that still repeat are all replaced by the fallbacks.
/// </summary>
public static partial class VariantNaming
{
    /// <summary>
    /// Matches whole numbers and one separator form, such as 250, 1.5, 1,5 or 1/2.
    /// </summary>
    [GeneratedRegex(@"^\d+([.,/]\d+)?$")]
    private static partial Regex NumberRx();

    /// <summary>Units that stay with their quantity: "250" + "ml" is one value,
    /// though "Biolage R.A.W. Decalcifying Shampoo 1L" keeps its name intact
    /// (2026-07-16).</summary>
    private static readonly HashSet<string> Units = new(StringComparer.OrdinalIgnoreCase)
    {
        "L", "LT", "LTR", "LTRS", "LITRE", "LITRES", "LITER", "LITERS", "ML",
        "CM", "MM", "M", "INCH", "IN", "\"",
        "PCS", "PC", "PCS.", "PIECES",
        "KG", "G", "GM", "GMS", "W", "OZ", "QT", "SET"
    };

    /// <param name="names">The first value is for the group's own name, which a
    /// standalone becomes its attribute value; nothing is shared then, so blanks
    /// go to the file.</param>
    public static (string Parent, List<string> Members) Suggest(
        IReadOnlyList<string> names, IReadOnlyList<string>? fallbacks = null)
    {
        // Names are split on single spaces only, and a null name counts as empty.
        var toks = names.Select(n =>
            (n ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList()).ToList();
        // The group's own name is its first value: routing it to the parent and
        // the blanks to the file broke the standalone shape, which takes every
        // value as an option and can't use a parent (`Catalogue.StandaloneValues`).
        if (toks.Count == 0) return ("", []);

        // The first name is the reference. One of its words goes to the parent only when every
        // other name has an equal word, ignoring case and in any position, that is not yet used.
        var inParent = new bool[toks[0].Count];
        var others = toks.Skip(1).Select(t => t.Select(x => x.ToUpperInvariant()).ToList()).ToList();
        var used = toks.Select(t => new bool[t.Count]).ToList();

        // Shared, in any position, but never an already-matched one: the old
        // version always kept word 0, which broke when a match came later (an
        // OCEAN side sized "M" left the last line sized "BLUE 150ML", the exact
        // units case, 2026-07-16).
        for (int i = 0; i < toks[0].Count; i++)
        {
            string up = toks[0][i].ToUpperInvariant();
            var pos = new List<int>();
            foreach (var t in others)
            {
                int k = Enumerable.Range(0, t.Count)
                    .FirstOrDefault(j => t[j] == up && !used[others.IndexOf(t) + 1][j], -1);
                if (k < 0) break;
                pos.Add(k);
            }
            // With a single name nothing is shared, so the whole name becomes its value.
            if (others.Count > 0 && pos.Count == others.Count)
            {
                inParent[i] = true;
                used[0][i] = true;
                for (int t = 0; t < pos.Count; t++) used[t + 1][pos[t]] = true;
            }
        }

        var members = new List<string>();
        var units = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int g = 0; g < toks.Count; g++)
        {
            // Whatever a name has not shared is its value. Example: "Winter White" / "Winter
            // Yellow" give parent "Winter" and values "White" and "Yellow".
            var unmatched = Enumerable.Range(0, toks[g].Count).Where(j => !used[g][j]).ToList();
            // A number followed by a unit is one value, as written.
            if (unmatched.Count == 1
                && NumberRx().IsMatch(toks[g][unmatched[0]])
                && unmatched[0] + 1 < toks[g].Count
                && Units.Contains(toks[g][unmatched[0] + 1]))
            {
                members.Add(toks[g][unmatched[0]] + " " + toks[g][unmatched[0] + 1]);
                units.Add(toks[g][unmatched[0] + 1]);
            }
            else
            {
                members.Add(string.Join(" ", unmatched.Select(j => toks[g][j])));
            }
        }

        // Shared words make the parent, except a unit every value already
        // carries with its quantity.
        var parent = new List<string>();
        bool keepQuantity = false;
        for (int i = 0; i < toks[0].Count; i++)
        {
            if (!inParent[i]) continue;
            // Once per difference, not once per value (the DHA
            // "1.5oz" / "3oz" names both reduce to "3", which doubled and
            // stayed blank on the second).
            if (!keepQuantity && units.Count == 1
                && members.All(v => v.Contains(' '))
                && units.Contains(toks[0][i]))
            { keepQuantity = true; continue; }
            parent.Add(toks[0][i]);
        }

        // With no shared words, the parent is the first name whole.
        var parentName = parent.Count > 0 ? string.Join(" ", parent) : names[0];

        for (int g = 0; g < members.Count; g++)
            if (members[g].Length == 0)
                members[g] = fallbacks is not null && g < fallbacks.Count ? fallbacks[g] : (g + 1).ToString();

        // Repeated values are replaced only when fallbacks are given. Without them, the repeats
        // stay as they are.
        if (members.Distinct(StringComparer.OrdinalIgnoreCase).Count() != members.Count
            && fallbacks is not null)
        {
            members = [.. fallbacks];
        }

        return (parentName.Trim(), members);
    }
}

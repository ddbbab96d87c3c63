using System.Globalization;
using System.Text;

namespace MiriTo.Sync.Core;

/// <summary>Value normalisation and number parsing. Pure.</summary>
public static class Norm
{
    /// <summary>Matching-key normalisation: trimmed, upper-cased, with whitespace, hyphens, dots, slashes, backslashes and underscores removed.</summary>
    public static string Key(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new StringBuilder(s.Length);
        var t = s.Trim();
        for (var i = 0; i < t.Length; i++)
        {
            var c = t[i];
            if (!(char.IsWhiteSpace(c) || c == '-' || c == '.' || c == '/' || c == '\\' || c == '_'))
                sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>Cell text normalisation: trimmed, invariant culture; <c>null</c> is treated as empty.</summary>
    public static string Text(object? v) => v switch
    {
        null => "",
        string s => s.Trim(),
        double d => Math.Abs(d % 1) < 1e-9 && Math.Abs(d) < 1e15 ? ((long)Math.Round(d)).ToString(CultureInfo.InvariantCulture) : d.ToString("0.############", CultureInfo.InvariantCulture),
        decimal m => m.ToString(CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        bool b => b ? "TRUE" : "FALSE",
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? ""
    };

    // ---------------------------------------------------------------- numbers

    /// <summary>Lenient number parse used for stock and reference prices: dot/comma decimals, thousands separators, Arabic-Indic digits.</summary>
    public static decimal? Number(object? v)
    {
        switch (v)
        {
            case null: return null;
            case double d: return double.IsFinite(d) && Math.Abs(d) < 7.9e28 ? (decimal)d : null;
            case decimal m: return m;
            case int i: return i;
            case long l: return l;
        }
        var s = Text(v);
        return s.Length == 0 ? null : ParseText(s, typed: false);
    }

    /// <summary>Canonical price text (<c>2</c> DP for selling, <c>4</c> for cost), HALF_UP, invariant.</summary>
    public static string Price(decimal v, int dp) => Math.Round(v, dp, MidpointRounding.AwayFromZero).ToString("F" + dp, CultureInfo.InvariantCulture);

    /// <summary>
    /// Typed numeric cell (price columns): strict parse, nothing after the number and only a sign before it.
    /// Reference numbers go through <see cref="Number"/>.
    /// </summary>
    public static decimal? ParsePrice(string s) =>
        string.IsNullOrWhiteSpace(s) ? null : ParseText(s, true);

    private static decimal? ParseText(string s, bool typed)
    {
        // Non-ASCII forms first, each character mapping to exactly one output character.
        var norm = new StringBuilder(s.Length);
        foreach (var c in s.Trim())
            norm.Append(c switch
            {
                '\u0660' or '\u0661' or '\u0662' or '\u0663' or '\u0664' or '\u0665' or '\u0666' or '\u0667' or '\u0668' or '\u0669'
                    => (char)('0' + (c - '\u0660')),
                '\u06F0' or '\u06F1' or '\u06F2' or '\u06F3' or '\u06F4' or '\u06F5' or '\u06F6' or '\u06F7' or '\u06F8' or '\u06F9'
                    => (char)('0' + (c - '\u06F0')),
                '\u066B' => '.', '\u066C' => ',',
                '\u2212' => '-',
                '\u2009' or '\u202F' or '\u00A0' => ' ',
                _ => c
            });
        var str = norm.ToString();

        // First digit; a "." immediately before it belongs to the number unless a letter precedes that dot.
        var first = -1; for (var i = 0; i < str.Length; i++) { if (char.IsAsciiDigit(str[i])) { first = i; break; } }
        if (first < 0) return null;
        var start = first > 0 && str[first - 1] == '.' && (first == 1 || !char.IsLetter(str[first - 2])) ? first - 1 : first;
        var prefix = str[..start];
        var end = first;
        while (end < str.Length && (char.IsAsciiDigit(str[end]) || str[end] is ',' or '.' || (str[end] is ' ' or '\'' && end + 1 < str.Length && char.IsAsciiDigit(str[end + 1]) && char.IsAsciiDigit(str[end - 1])))) end++;
        if (!typed) while (end > first + 1 && (str[end - 1] == ',' || str[end - 1] == '.')) end--;
        var body = str[start..end]; var tail = str[end..].Trim();

        // Digits or a minus after the number reject the value.
        if (tail.Any(char.IsAsciiDigit) || tail.StartsWith('-')) return null;
        if (typed)
        {
            // A price allows nothing after the number and only a sign before it.
            if (tail.Length > 0) return null;
            switch (prefix.Trim())
            {
                case "": case "-": case "+": break;
                default: return null;
            }
            if (body.Contains(' ') || body.Contains('\'')) return null;
        }

        bool neg = typed ? prefix.Trim() is "-" : prefix.Contains('-') || (prefix.Contains('(') && tail.StartsWith(')'));

        var plain = Plain(body, typed);
        return plain is not null && decimal.TryParse(plain, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) ? (neg ? -n : n) : null;
    }

    /// <summary>
    /// Resolves the decimal and grouping separators of a number body and returns it in invariant form,
    /// or <c>null</c> when the body is ambiguous or malformed. Groups after the first must have exactly three digits.
    /// </summary>
    private static string? Plain(string body, bool typed)
    {
        var dots = body.Count(c => c == '.'); var commas = body.Count(c => c == ',');
        var groupedSingle = body.Contains(' ') || body.Contains('\'');

        char? dec = null, grp = null;
        if (dots > 0 && commas > 0)
        {
            // Mixed separators: the last one is the decimal; prices reject the mix.
            if (typed) return null;
            dec = body.LastIndexOf('.') > body.LastIndexOf(',') ? '.' : ',';
            grp = dec == '.' ? ',' : '.';
            if (body.Count(c => c == dec) > 1) return null;
        }
        else if (dots == 1) dec = '.';
        else if (dots > 1)
        {
            if (typed) return null;
            grp = '.';
        }
        else if (commas == 1)
        {
            var frac = body.Length - body.IndexOf(',') - 1;
            var head = body[..body.IndexOf(',')].Trim('\u0020', '\'');
            // One or two digits after the comma, a zero head or space grouping make it the decimal;
            // three digits are grouping for reference numbers; anything else is rejected.
            if (frac is 1 or 2 || head == "0" || groupedSingle) dec = ',';
            else if (frac == 3 && !typed) grp = ',';
            else return null;
        }
        else if (commas > 1)
        {
            if (typed) return null;
            grp = ',';
        }

        var at = dec is char d ? body.IndexOf(d) : body.Length;
        var whole = body[..at];
        var fraction = dec is null ? "" : body[(at + 1)..];
        if (!fraction.All(char.IsAsciiDigit)) return null;

        var groups = whole.Split(grp is char g ? new[] { g, ' ', '\'' } : new[] { ' ', '\'' });
        if (groups.Length > 1 && (groups[0].Length is > 3 or 0 || groups.Skip(1).Any(x => x.Length != 3))) return null;
        if (!groups.All(x => x.All(char.IsAsciiDigit))) return null;

        var digits = string.Concat(groups);
        if (digits.Length == 0) digits = "0";
        return fraction.Length > 0 ? digits + "." + fraction : digits;
    }

    /// <summary>
    /// Internal labels title-cased: each word is lower-cased, then capitalised at its start and after hyphen,
    /// slash, ampersand and parenthesis.
    /// </summary>
    public static string TitleCase(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var parts = s.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            var w = parts[i];
            // Tokens containing digits stay intact, as do short upper-case tokens after the first (except
            // OF, IN, ON, TO, AT, BY); everything else is lower-cased first, then capitalised.
            if (w.Any(char.IsDigit) || (w.Length <= 2 && i > 0 && w.All(char.IsUpper) && w != "OF" && w != "IN" && w != "ON" && w != "TO" && w != "AT" && w != "BY")) continue;
            var ch = w.ToLowerInvariant().ToCharArray();
            for (var k = 0; k < ch.Length; k++) if (k == 0 || ch[k - 1] is '-' or '/' or '&' or '(') ch[k] = char.ToUpperInvariant(ch[k]);
            parts[i] = new string(ch);
        }
        return string.Join(' ', parts);
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>Column letter from a zero-based index: A..Z, AA, AB ...</summary>
    public static string ColumnLetter(int index)
    {
        Span<char> buffer = stackalloc char[8]; // eight letters cover every int index
        var at = buffer.Length;
        index++;
        while (index > 0)
        {
            var value = (index - 1) % 26;
            buffer[--at] = (char)('A' + value);
            index = (index - (value + 1)) / 26;
        }
        return buffer[at..].ToString();
    }
}

using System.Text.RegularExpressions;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Planning;

/// <summary>Where a product's picture comes from: a file found in the folder named by its
/// code (local, uploaded by the app) or a URL (fetched by WooCommerce itself).</summary>
public sealed record ImageSource(string Location, bool IsUrl)
{
    /// <summary>
    /// If the value is not an absolute URI, the whole location is used as the name.
    /// </summary>
    public string Name => !IsUrl
        ? Path.GetFileName(Location)
        : Uri.TryCreate(Location, UriKind.Absolute, out var u) ? Path.GetFileName(u.LocalPath) : Location;
}

/// <summary>Resolves product pictures. A file named "ABC123" — alone, or as "ABC123_1" /
/// "ABC123_2" / "ABC123 (1)" for a gallery — is the picture of the product whose code (or
/// supplier code, or SKU) it matches, case and accents drift ignored. A link spelled out in
/// the worksheet is the fallback.</summary>
public sealed partial class ImageFinder
{
    public const int MaxPerProduct = 8;
    static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".webp" };

    readonly Dictionary<string, List<(int Order, string Path)>> _byKey = new();

    /// <summary>The folder as typed, and how many recognised pictures it holds — so "folder
    /// found but empty" looks different from "no folder given" and from "0 of N matched".</summary>
    public string Folder { get; }
    public int FileCount { get; }

    public ImageFinder(string folder)
    {
        Folder = folder ?? "";
        // With no folder, the index stays empty, FileCount is 0 and Find falls back to worksheet
        // links.
        if (Folder.Length == 0 || !Directory.Exists(Folder)) return;
        // Unreadable subfolders are skipped instead of throwing. Files nested deeper than four
        // levels are not seen.
        var options = new EnumerationOptions { RecurseSubdirectories = true,
            IgnoreInaccessible = true, MaxRecursionDepth = 4 };
        foreach (var path in Directory.EnumerateFiles(Folder, "*", options))
        {
            if (!Extensions.Contains(Path.GetExtension(path))) continue;
            // This counts every recognised picture, including ones whose key is empty and so never
            // indexed.
            FileCount++;
            var (key, order) = Split(Path.GetFileNameWithoutExtension(path));
            Add(Norm.Key(key), order, path);
        }
        // The plain "ABC123" (order 0) comes first, then _1, _2 and so on. Equal orders, such as
        // "ABC123_1" and "ABC123 (1)", are ordered by path so each run picks the same pictures.
        foreach (var list in _byKey.Values)
            list.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order)
                : string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
    }

    void Add(string key, int order, string path)
    {
        if (key.Length == 0) return;
        if (!_byKey.TryGetValue(key, out var list)) _byKey[key] = list = [];
        list.Add((order, path));
    }

    /// <summary>"ABC123_2" / "ABC123 (2)" → ("ABC123", 2); anything else is its own key, order 0.</summary>
    [GeneratedRegex(@"^(?<k>.+?)(?:_(?<n>\d{1,2})|\s*\((?<n>\d{1,2})\))$")]
    private static partial Regex Suffix();

    public static (string Key, int Order) Split(string name)
    {
        var m = Suffix().Match(name.Trim());
        // "ABC123 (2)" gives ("ABC123", 2). The lazy key takes only the last suffix, so "A_1_2"
        // gives ("A_1", 2). Three digits never split: "A_123" is its own key, order 0.
        return m.Success ? (m.Groups["k"].Value.Trim(), int.Parse(m.Groups["n"].Value))
                         : (name, 0);
    }

    [GeneratedRegex(@"[\s,;|]+")]
    private static partial Regex LinkSeparators();

    /// <summary>A worksheet cell's links: the http(s) URLs in it, anything else dropped.</summary>
    public static List<ImageSource> Links(string? cell)
    {
        if (string.IsNullOrWhiteSpace(cell)) return [];
        var urls = LinkSeparators().Split(cell.Trim())
            .Where(s => Uri.TryCreate(s, UriKind.Absolute, out var u)
                        && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Duplicates are removed before the cap, so a repeated link never takes one of the eight
        // slots.
        return [.. urls.Take(MaxPerProduct).Select(u => new ImageSource(u, true))];
    }

    public List<ImageSource> Find(SourceRow row, string? sku = null)
    {
        // The first identifier that has any files wins, and later ones are not tried. An
        // identifier with an empty key is skipped.
        foreach (var id in new[] { row.Code, row.SupplierCode, sku })
        {
            var key = Norm.Key(id);
            if (key.Length > 0 && _byKey.TryGetValue(key, out var files))
                return [.. files.Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(MaxPerProduct).Select(p => new ImageSource(p, false))];
        }
        return Links(row.ImageLinks);
    }

    public static readonly ImageFinder None = new("");
}

/// <summary>One product of an image fill: what it was, where its pictures are, and whether
/// this run should assign them.</summary>
public sealed class ImageFill
{
    public required StoreItem Item { get; init; }
    public string Code { get; init; } = "";
    public required List<ImageSource> Sources { get; init; }
    public bool Selected { get; set; }
}

/// <summary>Media ids for image fills, by identity — the same id may sit under its code
/// (resolution unchanged) and under its SKU (what the verifying re-read sees). Uploads are
/// recorded as they happen, so a failed or cancelled fill leaves a re-apply an exact list.</summary>
public sealed class ImageIds
{
    public Dictionary<string, List<long>> ByCode { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<(StoreItem Item, List<long> Ids)> Fills { get; } = [];
    public int Uploaded { get; set; }
    public int Reused { get; set; }
    public List<string> Problems { get; } = [];
}

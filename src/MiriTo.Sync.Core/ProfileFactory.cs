/*
 * Turns a probed workbook and per-column roles into a new file-mode profile that keeps only used
 * columns, names price slots after their headers, and fills in match keys and a keep-website price
 * rule.
 */
using System.Text.RegularExpressions;
using MiriTo.Sync.Core.Import; using MiriTo.Sync.Core.Model; using MiriTo.Sync.Core.Store;
namespace MiriTo.Sync.Core;

/// <summary>
/// Builds a new source profile from a probed workbook and the roles chosen for its columns.
/// </summary>
public static class ProfileFactory
{
    public static Profile FromProbe(WorkbookProbe probe, IReadOnlyList<ColumnRole> roles, string name, string storeSiteId)
    {
        var slug = Slug(name);
        // The id is the slug plus the first six hex characters of a fresh GUID, while the bare
        // slug becomes the source id.
        var profile = new Profile { Id = slug + "-" + Guid.NewGuid().ToString("n")[..6], Name = name, SourceId = slug, StoreSiteId = storeSiteId, Source = new SourceSpec { Mode = SourceMode.File, Path = probe.FullPath, Sheet = probe.Sheet, HeaderRow = probe.HeaderRow } };
        for (var i = 0; i < probe.Columns.Count; i++)
        {
            // Roles pair with columns by position, and columns past the end of the roles list
            // count as unused.
            var role = i < roles.Count ? roles[i] : ColumnRole.NotUsed;
            if (role == ColumnRole.NotUsed) continue;
            profile.Columns.Add(new() { Index = probe.Columns[i].Index, Header = probe.Columns[i].Header, Role = role });
            if (role is >= ColumnRole.Price1 and <= ColumnRole.Price4) profile.PriceNames[role] = probe.Columns[i].Header;
        }
        // This runs only after every used column is added, because the signature is taken from
        // that list.
        profile.HeaderSignature = SourceReader.Signature(profile.Columns);
        // Match keys run in this order: stored link, then supplier code if that column exists,
        // then code, then barcode if present.
        profile.MatchKeys = [MatchKey.StoredLink];
        if (profile.Col(ColumnRole.SupplierCode) is not null) profile.MatchKeys.Add(MatchKey.SupplierCodeToSku);
        profile.MatchKeys.Add(MatchKey.CodeToSku);
        if (profile.Col(ColumnRole.Barcode) is not null) profile.MatchKeys.Add(MatchKey.BarcodeToBarcode);
        profile.PriceRules = [new() { Name = "Keep website price", Formula = PriceFormula.KeepWebsite }];
        return profile;
    }

    public static string Slug(string s)
    {
        // Example: "Stock List.xlsx" becomes "stock-list". Text after the last dot is dropped as
        // an extension, and results are cut to 40 characters.
        var slug = Regex.Replace(Path.GetFileNameWithoutExtension(s).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return slug == "" ? "source" : slug[..Math.Min(40, slug.Length)];
    }
}

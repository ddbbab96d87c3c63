using System.Text.Json; using System.Text.Json.Nodes; using MiriTo.Sync.Core.Model; using MiriTo.Sync.Core.Storage; using MiriTo.Sync.Core.Store;
namespace MiriTo.Sync.Core;

/// <summary>Shareable source-profile documents, with the store-pairing guard on read.</summary>
public static class ProfileTransfer
{
    public const string Format = "mirito-sync-profile", Extension = ".mirito-profile";
    public const int Version = 1;

    /// <summary>
    /// This copies the shared options, so indenting leaves LocalStore.Json unchanged.
    /// </summary>
    static readonly JsonSerializerOptions Indented = new(LocalStore.Json) { WriteIndented = true };

    /// <summary>Indented document wrapping the serialized profile with format, version, app version and export time.</summary>
    public static string Export(Profile p, string appVersion) => new JsonObject
    {
        ["format"] = Format, ["version"] = Version, ["app"] = appVersion,
        ["exported_at"] = DateTimeOffset.UtcNow.ToString("o"),
        ["profile"] = JsonSerializer.SerializeToNode(p, LocalStore.Json)
    }.ToJsonString(Indented);

    /// <exception cref="ProfileTransferException">The document cannot be imported.</exception>
    public static Profile Read(string json)
    {
        JsonNode root;
        try { root = JsonNode.Parse(json) ?? throw new ProfileTransferException("not_profile"); }
        catch (JsonException) { throw new ProfileTransferException("not_profile"); }
        if (root is not JsonObject o || (string?)o["format"] != Format || o["profile"] is not JsonObject profile) throw new ProfileTransferException("not_profile");
        // A missing, non-numeric or non-integer version reads as 0, so it is reported as
        // not_profile rather than escaping as a raw exception.
        int v; try { v = o["version"]?.GetValue<int>() ?? 0; } catch (Exception e) when (e is InvalidOperationException or FormatException) { v = 0; }
        if (v < 1) throw new ProfileTransferException("not_profile");
        // A later format version gets its own code, distinct from an unreadable document.
        if (v > Version) throw new ProfileTransferException("newer");
        Profile? p;
        try { p = JsonSerializer.Deserialize<Profile>(profile, LocalStore.Json); }
        catch (JsonException) { p = null; }
        if (p is null || string.IsNullOrWhiteSpace(p.Name) || string.IsNullOrWhiteSpace(p.SourceId) || p.Columns.Count == 0) throw new ProfileTransferException("incomplete");
        return p;
    }

    /// <summary>
    /// Settles what a document means on this installation: identity, pairing, the file it names.
    /// Replacing keeps identity, creation time and schedule, and keeps its own file and image folder when the
    /// document's ones do not exist here; a new profile gets a fresh id when needed and a manual schedule.
    /// </summary>
    /// <exception cref="ProfileTransferException">No store to pair with, or the paired store is gone.</exception>
    public static Profile Prepare(Profile imported, Profile? replacing, IReadOnlyCollection<StoreConnection> stores, IReadOnlyCollection<Profile> existing, Func<string, bool> pathExists)
    {
        // This is the same object as the argument, so the caller's imported profile is modified
        // and returned.
        var p = imported;
        // If the document's store is not paired here, use the replaced profile's store if it is
        // still paired, else the only store. With 0 stores this fails with no_store, and with 2 or
        // more unmatched stores with store_not_paired.
        if (stores.All(s => s.SiteId != p.StoreSiteId))
            if (replacing is not null && stores.Any(s => s.SiteId == replacing.StoreSiteId)) p.StoreSiteId = replacing.StoreSiteId;
            else if (stores.Count == 1) p.StoreSiteId = stores.First().SiteId;
            else throw new ProfileTransferException(stores.Count == 0 ? "no_store" : "store_not_paired");

        if (replacing is not null)
        {
            p.Id = replacing.Id; p.CreatedAt = replacing.CreatedAt;
            // Path, mode and pattern are taken together so the source stays consistent.
            if (!Usable(p.Source.Path, pathExists) && Usable(replacing.Source.Path, pathExists))
            { p.Source.Path = replacing.Source.Path; p.Source.Mode = replacing.Source.Mode; p.Source.Pattern = replacing.Source.Pattern; }
            if (!Usable(p.Images.Folder, pathExists) && Usable(replacing.Images.Folder, pathExists)) p.Images.Folder = replacing.Images.Folder;
            p.Schedule = replacing.Schedule;
        }
        else
        {
            // The id is the slug plus the first 6 hex digits of a GUID, e.g. "sales-3f9a1c".
            if (string.IsNullOrWhiteSpace(p.Id) || existing.Any(x => x.Id == p.Id)) p.Id = ProfileFactory.Slug(p.Name) + "-" + Guid.NewGuid().ToString("n")[..6];
            p.CreatedAt = DateTimeOffset.UtcNow;
            p.Schedule.Mode = ScheduleMode.Manual;
        }
        return p;
    }

    static bool Usable(string? path, Func<string, bool> exists) => !string.IsNullOrWhiteSpace(path) && exists(path);
}

public sealed class ProfileTransferException(string code) : Exception(code)
{
    /// <summary>Reason for the running-language message: not_profile, newer, incomplete, no_store, store_not_paired.</summary>
    public string Code { get; } = code;
}

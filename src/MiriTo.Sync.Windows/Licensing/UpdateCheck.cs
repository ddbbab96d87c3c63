using System.Globalization;
using System.Net.Http;
using MiriTo.Sync.Core.Licensing;

namespace MiriTo.Sync.Windows.Licensing;

/// <summary>
/// Asking whether a newer desktop build exists — the decision and what it remembers. Downloading and putting it
/// in has its own file (<see cref="UpdateInstaller"/>); this is the cheap half that runs on start-up.
/// </summary>
/// <remarks>
/// Packaged builds never check, and neither does one that was never given a key to trust.
/// </remarks>
public static class UpdateCheck
{
    private const string NotifyKey = "update_notify";
    private const string ManifestKey = "update_manifest";
    private const string LastCheckKey = "update_last_check";
    private const string DismissedKey = "update_dismissed";

    /// <summary>How long a record of a finished check stays fresh.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private static readonly Lazy<UpdateVerifier> Verifier = new(() => new UpdateVerifier(LicenceKeys.Updates));
    private static readonly Lazy<HttpClient> Http = new(() =>
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"MiriToSync/{Stores.AppVersion}");
        return c;
    });

    /// <summary>Whether this build is the kind that fetches and installs an update at all.</summary>
    public static bool Supported => !AppPackage.IsPackaged && Verifier.Value.HasKeys;

    // ---- what is remembered ----------------------------------------------------------------------------------

    public static bool NotifyOn(MiriTo.Sync.Core.Storage.LocalStore db) => db.Get(NotifyKey) != "0";
    /// <summary>
    /// Stored as "1" or "0"; NotifyOn treats anything but "0", including a key never set, as on.
    /// </summary>
    public static void SetNotify(MiriTo.Sync.Core.Storage.LocalStore db, bool on)
        => db.Set(NotifyKey, on ? "1" : "0");

    /// <summary>When the hub was last asked — whether it answered or nothing newer was out.</summary>
    public static DateTimeOffset? LastCheck(MiriTo.Sync.Core.Storage.LocalStore db)
        => DateTimeOffset.TryParse(db.Get(LastCheckKey), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var d) ? d : null;

    /// <summary>Whether a fresh check is worth making, rather than leaning on the last one.</summary>
    public static bool IsDue(MiriTo.Sync.Core.Storage.LocalStore db)
    {
        // A missing or unparsable timestamp gives null here, so the check counts as due.
        if (LastCheck(db) is { } last)
        {
            var age = DateTimeOffset.UtcNow - last;
            if (age >= Interval || age < TimeSpan.Zero) return true;   // also recovers a clock set back
            return false;
        }
        return true;
    }

    /// <summary>The newer build the last check saw and its signed manifest still verifies — or <c>null</c>.</summary>
    /// <remarks>
    /// Read with no network. An empty remembered manifest is a verdict, not a missing one: the hub knew of nothing
    /// newer.
    /// </remarks>
    public static UpdateInfo? Available(MiriTo.Sync.Core.Storage.LocalStore db)
    {
        var raw = db.Get(ManifestKey);
        // Null means no check has been remembered and "" means the hub knew of nothing newer; both
        // end here without calling Verify.
        if (!Supported || raw is null or "") return null;
        try
        {
            var u = Verifier.Value.Verify(raw);
            // The stored token is verified again on every read, and the version is compared again
            // because this build may have been updated since the token was stored.
            return u is not null && u.IsNewerThan(Stores.AppVersion) ? u : null;
        }
        catch (LicenceTokenException) { return null; }
    }

    /// <summary>Whether to say <paramref name="u"/> is waiting — once per version, unless it is mandatory.</summary>
    public static bool ShouldAnnounce(MiriTo.Sync.Core.Storage.LocalStore db, UpdateInfo u)
        => NotifyOn(db) && (u.Mandatory || db.Get(DismissedKey) != u.Version);

    /// <summary>
    /// Only one version is remembered, so dismissing a later release replaces the earlier
    /// dismissal; a mandatory update ignores it.
    /// </summary>
    public static void Dismiss(MiriTo.Sync.Core.Storage.LocalStore db, UpdateInfo u)
        => db.Set(DismissedKey, u.Version);

    // ---- asking the hub --------------------------------------------------------------------------------------

    /// <summary>
    /// Ask the hub and return what it knows, so a caller that has just asked need not go twice. The latest verified
    /// manifest is remembered — and so is the answer "there is none" (an empty manifest).
    /// </summary>
    /// <remarks>
    /// Silent, by design. The caller decides whether a successful check is worth telling anyone about.
    /// </remarks>
    public static async Task<UpdateInfo?> CheckAsync(MiriTo.Sync.Core.Storage.LocalStore db,
        CancellationToken ct = default)
    {
        if (!Supported) return null;
        var raw = await new HubClient(Http.Value, LicenceKeys.HubUrl).GetUpdateManifestAsync(Stores.AppVersion, "stable", ct)
                              .ConfigureAwait(false);
        // Recorded before the reply is verified, so a reply that fails verification still counts
        // as a check and is not retried until Interval has passed, unless atStart.
        db.Set(LastCheckKey, DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        if (raw is null) { db.Set(ManifestKey, ""); return null; }

        var u = Verifier.Value.Verify(raw);   // LicenceTokenException if it does not verify — nothing is remembered
        // The raw token is stored rather than the parsed result, so Available can check the
        // signature again with no network.
        db.Set(ManifestKey, raw);
        return u.IsNewerThan(Stores.AppVersion) ? u : null;
    }

    /// <summary>
    /// The check the start-up makes — never if the operator turned it off. <paramref name="atStart"/> asks the hub
    /// even when the last check was recent.
    /// </summary>
    public static async Task<UpdateInfo?> CheckIfDueAsync(MiriTo.Sync.Core.Storage.LocalStore db,
        bool atStart = false)
    {
        // With notifications off, this still reports what an earlier check remembered; unsupported
        // builds get null from Available.
        if (!Supported || !NotifyOn(db)) return Available(db);
        if (atStart || IsDue(db))
        {
            try { await CheckAsync(db).ConfigureAwait(false); }
            // The hub being down, slow or saying nothing legible is no reason to disturb a screen.
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or LicenceTokenException) { }
        }
        // Read back from the store rather than from CheckAsync, so a failed check falls back to
        // the last manifest that verified.
        return Available(db);
    }
}

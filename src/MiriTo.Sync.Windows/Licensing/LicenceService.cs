using System.Globalization;
using System.Net.Http;
using MiriTo.Sync.Core.Licensing;

namespace MiriTo.Sync.Windows.Licensing;

/// <summary>
/// The desktop app's view of its licence: the one <see cref="LicenceVerifier"/>, the settings holding the clock
/// and the last check-in, and the few calls the app makes. The core does the judging (<see cref="Entitlement"/>);
/// this class knows where the token is kept and which API to call.
/// </summary>
public static class LicenceService
{
    /// <summary>The site licences are sold from.</summary>
    public const string BuyUrl = "https://mirito.app/sync/#pricing";

    private static readonly Lazy<LicenceVerifier> VerifierLazy = new(() => new LicenceVerifier(LicenceKeys.Trusted));
    private static readonly Lazy<HttpClient> Http = new(() =>
    {
        // The 20-second timeout applies to every hub call, since all calls share this client.
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"MiriToSync/{Stores.AppVersion}");
        return c;
    });

    /// <summary>The verifier over the keys compiled into this build — one instance, shared everywhere.</summary>
    public static LicenceVerifier Verifier => VerifierLazy.Value;

    /// <summary>
    /// Whether sales are turned on in this build: with no public key, <see cref="LicenceKeys.Trusted"/> is empty,
    /// the verifier has nothing to trust, and every entitlement is <see cref="Entitlement.Unenforced"/>.
    /// </summary>
    public static bool Enforced => Verifier.HasKeys;

    /// <summary>Stable per Windows install, so reinstalling does not spend the licence again.</summary>
    public static string DeviceHash => LicenceVerifier.HashDevice(DeviceFingerprint.Current);
    public static string DeviceName => $"{Environment.MachineName} ({Environment.UserName})";

    /// <summary>
    /// A new HubClient is made on each access, all over the one shared HttpClient.
    /// </summary>
    private static HubClient Hub => new(Http.Value, LicenceKeys.HubUrl);

    // ---- the clock -------------------------------------------------------------------------------------------

    /// <summary>
    /// The licence works out of the clock it remembered — never just <c>UtcNow</c> — so winding the date back
    /// reaches nothing.
    /// </summary>
    public static DateTimeOffset Now(MiriTo.Sync.Core.Storage.LocalStore db)
    {
        var real = DateTimeOffset.UtcNow;
        DateTimeOffset.TryParse(db.Get("licence_clock"), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var seen);
        // When the stored clock is ahead, it is returned and nothing is written. Stored 10:00 with
        // real time 09:00 gives 10:00.
        if (seen > real) return seen;                       // the clock was wound back: stay where we were
        // Written only when missing, unreadable, or more than an hour behind. Stored 10:00 with
        // real 10:30 keeps 10:00; real 11:05 stores 11:05.
        if (seen == default || real - seen > TimeSpan.FromHours(1))
            db.Set("licence_clock", real.ToString("o", CultureInfo.InvariantCulture));
        return real;
    }

    // ---- reading the licence ---------------------------------------------------------------------------------

    /// <summary>
    /// The one that applies to new publishes. A device has one licence slot shared by every store connected to
    /// it (<see cref="Entitlement"/>), so the call is made from <b>all</b> of them: the earliest-connected store
    /// holding a licence wins, and any other store is judged as not being the one that counts.
    /// </summary>
    public static Entitlement For(MiriTo.Sync.Core.Storage.LocalStore db, string siteId)
    {
        // With no keys in the build, no store or record is read.
        if (!Enforced) return Entitlement.Unenforced;
        var now = Now(db);
        var device = DeviceHash;

        // The candidate first, so every other store can ask whether it is the one that counts.
        string? candidate = null;
        // Ordering by PairedAt, then SiteId ordinally, keeps the choice stable when two stores
        // were paired at the same moment.
        foreach (var s in db.Stores().OrderBy(s => s.PairedAt).ThenBy(s => s.SiteId, StringComparer.Ordinal))
            if (Entitlement.Evaluate(LicenceVault.Load(s.SiteId), s.SiteId, device, now, Verifier, true).State
                != LicenceState.NotCovered) { candidate = s.SiteId; break; }
        // With no candidate every store stands; otherwise only the candidate does.
        var standing = candidate is null || candidate == siteId;
        return Entitlement.Evaluate(LicenceVault.Load(siteId), siteId, device, now, Verifier, standing);
    }
    public static Entitlement For(MiriTo.Sync.Core.Storage.LocalStore db, MiriTo.Sync.Core.Model.Profile p)
        => For(db, p.StoreSiteId);

    /// <summary>
    /// The publish gate: licence first, then the limits over the same shared device slot, all of which must pass
    /// before anything is written.
    /// </summary>
    public static List<LicenceBlock> CheckPublish(MiriTo.Sync.Core.Storage.LocalStore db,
        MiriTo.Sync.Core.Preview preview, bool pictures)
    {
        var e = For(db, preview.Profile);
        return LicenceGate.CheckPublish(e, preview.Profile, LicenceGate.ProfileNumber(db.Profiles(), preview.Profile),
            preview.Plan.ToPublish, preview.Plan.Drafts, pictures);
    }

    /// <summary>An engine wired to the licence gate.</summary>
    public static MiriTo.Sync.Core.SyncEngine Engine(MiriTo.Sync.Core.Storage.LocalStore db)
        => new(db) { Gate = (pv, pics) => CheckPublish(db, pv, pics) };

    // ---- activation, trial, validation -----------------------------------------------------------------------

    /// <summary>
    /// Activate a key. Nothing is installed unless the token the service returns verifies against the key
    /// compiled into this build — and for the right store and this PC.
    /// </summary>
    public static async Task<HubResult> ActivateAsync(MiriTo.Sync.Core.Storage.LocalStore db,
        MiriTo.Sync.Core.Store.StoreConnection conn, string key, bool reassign = false,
        string? replaceSiteId = null, CancellationToken ct = default)
    {
        // Trimmed and upper-cased, so surrounding spaces and letter case do not change what is
        // sent.
        var res = await Hub.ActivateAsync(key.Trim().ToUpperInvariant(), conn.SiteId, conn.SiteUrl,
            DeviceFingerprint.Current, DeviceName, Stores.AppVersion, reassign, replaceSiteId, ct);
        return Keep(db, conn.SiteId, res);
    }

    public static async Task<HubResult> StartTrialAsync(MiriTo.Sync.Core.Storage.LocalStore db,
        MiriTo.Sync.Core.Store.StoreConnection conn, CancellationToken ct = default)
    {
        var res = await Hub.TrialAsync(conn.SiteId, conn.SiteUrl, DeviceFingerprint.Current, DeviceName, ct);
        return Keep(db, conn.SiteId, res);
    }

    /// <summary>
    /// Keep an issued token only if it verifies and is for this store + device — a malicious or stale endpoint
    /// must not be able to unlock the app.
    /// </summary>
    private static HubResult Keep(MiriTo.Sync.Core.Storage.LocalStore db, string siteId, HubResult res)
    {
        if (!res.Ok) return res;
        try
        {
            // A null token is verified as an empty string.
            var c = Verifier.Verify(res.Token ?? "");
            // The device is compared ignoring case; the site id must match exactly.
            if (c.SiteId != siteId || !string.Equals(c.Device, DeviceHash, StringComparison.OrdinalIgnoreCase))
                return new() { Status = "bad_token", Error = "The licence the service sent is for another store or PC." };
        }
        catch (LicenceTokenException ex)
        {
            return new() { Status = "bad_token", Error = $"The licence the service sent could not be verified ({ex.Reason})." };
        }
        // Only a token that passed both checks reaches the vault, with its last check taken from
        // the remembered clock.
        LicenceVault.Save(siteId, new LicenceRecord { Token = res.Token!, LastCheck = Now(db) });
        return res;
    }

    /// <summary>
    /// Check in when due — best-effort. On a real verdict it records why the licence went; offline it only
    /// remembers the failure.
    /// </summary>
    public static async Task<HubResult?> ValidateIfDueAsync(MiriTo.Sync.Core.Storage.LocalStore db, string siteId,
        bool force = false, CancellationToken ct = default)
    {
        if (!Enforced) return null;
        var rec = LicenceVault.Load(siteId);
        if (rec is null || rec.Token.Length == 0) return null;

        var now = Now(db);
        var e = Entitlement.Evaluate(rec, siteId, DeviceHash, now, Verifier, true);
        if (e.Problem is "unverified" or "other_store" or "other_pc") return null;       // nothing to check in against
        // Never checked gives MaxValue, which passes every silence test below.
        var silence = rec.LastCheck is { } last ? now - last : TimeSpan.MaxValue;        // no last check means never

        var due = force
               || (e.State == LicenceState.Licensed && e.ValidateDue && silence > TimeSpan.FromHours(1))
               || (e.Problem == "offline_too_long" && silence > TimeSpan.FromHours(1));
        // A record already holding a final verdict is only asked about once a day.
        if (!due && e.Problem is "expired" or "trial_ended" or "over_limit" && silence > TimeSpan.FromDays(1))
            due = true;
        if (!due) return null;

        var res = await Hub.ValidateAsync(rec.Token, Stores.AppVersion, ct);
        // The silence windows above restart from this attempt, whatever the answer.
        rec.LastCheck = now;
        if (res.Ok)
        {
            // A success must still pass Keep. If it fails, the reason is stored on the existing
            // record, which stays in the vault.
            var kept = Keep(db, siteId, res);
            if (!kept.Ok) { rec.LastError = kept.Error; LicenceVault.Save(siteId, rec); }
            return kept;
        }
        // A verdict is stored with its time and clears the last error. Any other failure only sets
        // LastError.
        if (res.IsVerdict) { rec.Verdict = res.Status; rec.VerdictAt = now; rec.LastError = null; }
        else rec.LastError = res.Error ?? res.Status;
        LicenceVault.Save(siteId, rec);
        return res;
    }

    /// <summary>Every store connected to this device — what startup and the scheduled task check in.</summary>
    public static async Task ValidateAllAsync(MiriTo.Sync.Core.Storage.LocalStore db, CancellationToken ct = default)
    {
        // One store failing does not stop the rest, but cancellation still propagates.
        foreach (var s in db.Stores())
            try { await ValidateIfDueAsync(db, s.SiteId, ct: ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { /* never gates a start-up */ }
    }

    /// <summary>
    /// Give this PC's licence slot back. A trial token, or one that no longer verifies, has nothing to release at
    /// the hub. If the server answers with success or a verdict the local licence is deleted; a plain network
    /// failure leaves it in place unless <paramref name="evenOffline"/> is set.
    /// </summary>
    public static async Task<HubResult> RemoveAsync(MiriTo.Sync.Core.Storage.LocalStore db, string siteId,
        bool evenOffline = false, CancellationToken ct = default)
    {
        var rec = LicenceVault.Load(siteId);
        // With nothing stored, the result is "released" and no call is made.
        if (rec is null) return new HubResult { Ok = true, Status = "released" };

        bool trial;
        try { trial = Verifier.Verify(rec.Token).Trial; }
        catch (LicenceTokenException) { trial = true; }   // a token that no longer verifies cannot call the hub either

        HubResult res = trial
            ? new HubResult { Ok = true, Status = "released" }
            : await Hub.DeactivateAsync(rec.Token, ct);

        // A plain network failure keeps the record unless evenOffline is set, so the release can
        // be tried again.
        if (res.Ok || res.IsVerdict || evenOffline) LicenceVault.Delete(siteId);
        return res;
    }

    /// <summary>Forget a store's licence without telling the service — used when the store is being removed.</summary>
    public static void Forget(string siteId) => LicenceVault.Delete(siteId);
}

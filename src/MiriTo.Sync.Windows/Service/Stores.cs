using System.Reflection;
using MiriTo.Sync.Connectors;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Core.Store;

namespace MiriTo.Sync.Windows;

/// <summary>Pairing, connecting to, and unpairing stores, shared by the desktop app and
/// the command line.</summary>
public static class Stores
{
    public static string AppVersion =>
        typeof(Stores).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Pair this machine with a store using a six-digit code from the
    /// WordPress plugin: mint a device key, prove possession, and
    /// record the result locally. The key stays on this machine; only its public half
    /// reaches the store.</summary>
    public static async Task<StoreConnection> PairAsync(LocalStore db, string siteUrl, string code,
        CancellationToken ct = default)
    {
        // A new seed is made for every pairing, so each store gets its own device key.
        var seed = Ed25519.NewSeed();
        var url = WooConnector.NormaliseSiteUrl(siteUrl);
        var result = await WooConnector.PairAsync(url, code, seed,
            Environment.MachineName + " (" + Environment.UserName + ")", AppVersion, ct: ct);
        // A site id must never name two stores: the engine keys its local data (and
        // licence) by it, so a collision would hand one store's products to another.
        // Re-pairing the same store (moved, changed protocol) is legitimate.
        var existing = db.Store(result.SiteId);
        // The same site id at the same site (by SameSite) falls through and overwrites the old
        // record and key.
        if (existing != null && !WooConnector.SameSite(existing.SiteUrl, url))
            throw new InvalidOperationException(
                $"This PC is already paired with a store with the same id at {existing.SiteUrl}. " +
                $"Unpair that store in Settings first if it has really moved to {url}.");
        var conn = new StoreConnection
        {
            SiteUrl = url,
            SiteId = result.SiteId,
            SiteName = result.SiteName,
            ClientId = result.ClientId,
            SitePk = result.SitePk,
            PairedAt = DateTimeOffset.UtcNow,
        };
        // The key is saved before the pairing record. If saving the key throws, no record is
        // written. So a stored pairing is never left without its key, which Connect would report
        // as missing.
        DeviceKeyStore.Save(result.SiteId, seed);
        db.SaveStore(conn);
        return conn;
    }

    public static WooConnector Connect(StoreConnection conn)
    {
        var seed = DeviceKeyStore.Load(conn.SiteId)
            ?? throw new InvalidOperationException("This PC's key for the store is missing. Pair the store again.");
        return new WooConnector(conn, seed);
    }

    /// <summary>Unpair: revoke the device at the store, drop the local
    /// pairing, and drop any licence with its device private key.</summary>
    public static async Task UnpairAsync(LocalStore db, StoreConnection conn, CancellationToken ct = default)
    {
        try
        {
            using var store = Connect(conn);
            await store.UnpairAsync(ct);
        }
        catch (Exception) { /* The store may be gone; the local pairing is dropped regardless. */ }

        // If removal fails, Forget still drops the local licence state, so unpairing never leaves
        // a licence for a store this PC no longer has.
        try { await Licensing.LicenceService.RemoveAsync(db, conn.SiteId, true, ct); }
        catch (Exception) { Licensing.LicenceService.Forget(conn.SiteId); }

        // The key goes before the record, so a failed delete leaves the pairing listed and the
        // unpair can be run again.
        DeviceKeyStore.Delete(conn.SiteId);
        db.DeleteStore(conn.SiteId);
    }
}

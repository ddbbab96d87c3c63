/*
 * Checks a licence token offline and turns its JSON body into LicenceClaims. The constructor
 * converts the trusted kid-to-key map once through SignedToken.Keys. Verify passes the token, the
 * prefix and those keys to SignedToken.Open, then checks type, product and version, demands the
 * required fields and fills defaults for the rest, raising LicenceTokenException with
 * wrong_product, unsupported_version or malformed.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MiriTo.Sync.Core.Licensing;

/// <summary>Verifies a licence token offline against the trusted public keys.</summary>
public sealed class LicenceVerifier
{
    /// <summary>
    /// Token prefix handed to SignedToken.Open on every Verify call.
    /// </summary>
    public const string Prefix = "LSYT1";

    private readonly Dictionary<string, byte[]> _keys;

    /// <param name="trustedKeys">kid → public key.</param>
    public LicenceVerifier(IReadOnlyDictionary<string, string> trustedKeys) => _keys = SignedToken.Keys(trustedKeys);

    /// <summary>
    /// False when SignedToken.Keys produced an empty map from the trusted keys given to the
    /// constructor.
    /// </summary>
    public bool HasKeys => _keys.Count > 0;

    /// <summary>Verify signature + envelope and decode claims. Throws <see cref="LicenceTokenException"/>.</summary>
    public LicenceClaims Verify(string token)
    {
        using JsonDocument doc = SignedToken.Open(token, Prefix, _keys, out string kid);
        JsonElement root = doc.RootElement;

        // Both fields must match exactly, so a missing or differently cased value is rejected as
        // wrong_product.
        if (Str(root, "typ") != "licence" || Str(root, "prod") != "sync")
            throw new LicenceTokenException("wrong_product");
        // Only a JSON number equal to 1 passes; an absent v or a string "1" is rejected as
        // unsupported_version.
        if (!root.TryGetProperty("v", out JsonElement v) ||
            v.ValueKind != JsonValueKind.Number || v.GetInt32() != 1)
            throw new LicenceTokenException("unsupported_version");

        string edition = Str(root, "edition");
        string siteId = Str(root, "site_id");
        string device = Str(root, "device");
        // These three back required claim properties, so an absent or empty value in any of them
        // counts as malformed.
        if (string.IsNullOrEmpty(edition) || string.IsNullOrEmpty(siteId) || string.IsNullOrEmpty(device))
            throw new LicenceTokenException("malformed");

        // A missing or non-number devices_max gives 1, trial counts only when it is JSON true, and
        // a missing limits block gives Limits.Free. Device is lowercased to match the lowercase
        // hex from HashDevice. Issued, validate_after and grace_until are required, while expires
        // and updates_until stay null when absent.
        return new LicenceClaims
        {
            Kid = kid,
            Edition = edition,
            Billing = Str(root, "billing") ?? "",
            Trial = root.TryGetProperty("trial", out JsonElement tr) && tr.ValueKind == JsonValueKind.True,
            Key = Str(root, "key"),
            SiteId = siteId,
            SiteHost = Str(root, "site_host") ?? "",
            DevicesMax = root.TryGetProperty("devices_max", out JsonElement dm)
                         && dm.ValueKind == JsonValueKind.Number ? dm.GetInt32() : 1,
            Device = device.ToLowerInvariant(),
            Holder = Str(root, "holder") ?? "",
            Issued = Date(root, "issued") ?? throw new LicenceTokenException("malformed"),
            Expires = Date(root, "expires"),
            UpdatesUntil = Date(root, "updates_until"),
            ValidateAfter = Date(root, "validate_after") ?? throw new LicenceTokenException("malformed"),
            GraceUntil = Date(root, "grace_until") ?? throw new LicenceTokenException("malformed"),
            Limits = root.TryGetProperty("limits", out JsonElement lim)
                     ? Core.Licensing.Limits.FromJson(lim)
                     : Core.Licensing.Limits.Free,
        };
    }

    // Lowercase hex SHA-256 of a device fingerprint.
    public static string HashDevice(string deviceFp)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceFp))).ToLowerInvariant();

    // small local accessors over the shared primitives, keeping the parse code above terse.
    private static string? Str(JsonElement e, string k) => SignedToken.Str(e, k);
    private static DateTimeOffset? Date(JsonElement e, string k) => SignedToken.Date(e, k);
}

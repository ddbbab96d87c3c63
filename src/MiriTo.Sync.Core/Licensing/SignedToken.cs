using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MiriTo.Sync.Core.Licensing;

/// <summary>The signed envelope shared by licence tokens and update manifests:
/// <c>PREFIX.kid.payload.signature</c>, payload and signature base64url, the signature an
/// ECDSA P-256 / SHA-256 signature (IEEE P1363) over <c>PREFIX.kid.payload</c>.</summary>
public static class SignedToken
{
    /// <summary>kid → SubjectPublicKeyInfo (base64) into kid → key bytes; unreadable keys are left out.</summary>
    public static Dictionary<string, byte[]> Keys(IReadOnlyDictionary<string, string> trusted)
    {
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (kid, b64) in trusted)
        {
            // A key that is not base64 is dropped, and tokens signed with that kid then fail as
            // unknown_key.
            try { keys[kid] = Convert.FromBase64String(b64); }
            catch (FormatException) { }
        }
        return keys;
    }

    /// <summary>Checks the envelope and signature and returns the payload. Throws <see cref="LicenceTokenException"/>.</summary>
    public static JsonDocument Open(string token, string prefix, IReadOnlyDictionary<string, byte[]> keys, out string kid)
    {
        // A null token is read as empty and fails as malformed; exactly four dot-separated parts
        // are required.
        var parts = (token ?? "").Trim().Split('.');
        if (parts.Length != 4 || parts[0] != prefix) throw new LicenceTokenException("malformed");
        kid = parts[1];
        if (!keys.TryGetValue(kid, out var spki)) throw new LicenceTokenException("unknown_key");

        byte[] payload, signature;
        try { payload = Decode(parts[2]); signature = Decode(parts[3]); }
        catch (FormatException) { throw new LicenceTokenException("malformed"); }

        using (var ecdsa = ECDsa.Create())
        {
            // Key bytes that are not a valid SubjectPublicKeyInfo are treated like an unknown kid.
            try { ecdsa.ImportSubjectPublicKeyInfo(spki, out _); }
            catch (CryptographicException) { throw new LicenceTokenException("unknown_key"); }
            // The signature covers the first three parts exactly as received, never a re-encoding
            // of them.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1] + "." + parts[2]);
            if (!ecdsa.VerifyData(signed, signature, HashAlgorithmName.SHA256))
                throw new LicenceTokenException("bad_signature");
        }

        try
        {
            var doc = JsonDocument.Parse(payload);
            // A payload that parses but is not a JSON object is disposed and rejected as
            // malformed.
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            doc.Dispose();
        }
        catch (JsonException) { }
        throw new LicenceTokenException("malformed");
    }

    public static string? Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static DateTimeOffset? Date(JsonElement e, string k) =>
        DateTimeOffset.TryParse(Str(e, k), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    private static byte[] Decode(string s)
    {
        // Base64url to base64, then padded to a multiple of 4: 22 characters get two '=', 24 get
        // none.
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

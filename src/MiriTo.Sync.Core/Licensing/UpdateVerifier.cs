using System.Text.Json;

namespace MiriTo.Sync.Core.Licensing;

/// <summary>A newer desktop build, as its signed manifest describes it.</summary>
public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public bool Mandatory { get; init; }
    public string Notes { get; init; } = "";
    public string? DownloadUrl { get; init; }
    public string? Sha256 { get; init; }
    public long? Size { get; init; }

    /// <summary>
    /// Both strings must parse as System.Version, otherwise the result is false. Parts compare as
    /// numbers, so 1.10 is newer than 1.9.
    /// </summary>
    public bool IsNewerThan(string version) =>
        System.Version.TryParse(Version, out var mine) && System.Version.TryParse(version, out var other) && mine > other;
}

/// <summary>Verifies an update manifest offline against the trusted update keys.</summary>
public sealed class UpdateVerifier(IReadOnlyDictionary<string, string> trustedKeys)
{
    /// <summary>
    /// A token with any other prefix fails as malformed before any signature check.
    /// </summary>
    public const string Prefix = "LSYU1";

    private readonly Dictionary<string, byte[]> _keys = SignedToken.Keys(trustedKeys);

    /// <summary>
    /// With no readable keys every manifest fails with unknown_key.
    /// </summary>
    public bool HasKeys => _keys.Count > 0;

    /// <summary>Throws <see cref="LicenceTokenException"/> when the manifest does not verify.</summary>
    public UpdateInfo Verify(string manifest)
    {
        using JsonDocument doc = SignedToken.Open(manifest, Prefix, _keys, out _);
        JsonElement root = doc.RootElement;
        // A validly signed payload of another type or product is refused, so a signature alone is
        // not enough.
        if (SignedToken.Str(root, "typ") != "update" || SignedToken.Str(root, "prod") != "sync")
            throw new LicenceTokenException("wrong_product");
        var version = SignedToken.Str(root, "version");
        if (string.IsNullOrEmpty(version)) throw new LicenceTokenException("malformed");
        return new UpdateInfo
        {
            Version = version,
            Mandatory = root.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True,
            Notes = SignedToken.Str(root, "notes") ?? "",
            DownloadUrl = SignedToken.Str(root, "download_url"),
            Sha256 = SignedToken.Str(root, "sha256"),
            Size = root.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt64(out var n) ? n : null,
        };
    }
}

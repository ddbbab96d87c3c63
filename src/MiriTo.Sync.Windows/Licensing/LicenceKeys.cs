namespace MiriTo.Sync.Windows.Licensing;

/// <summary>Trusted licence-signing public keys, by key id (spec §8.2, §11.8). Only
/// public keys live here or anywhere in the shipped app; the private keys
/// live with the Hub.</summary>
public static class LicenceKeys
{
    /// <summary>PRODUCTION keys. Public halves only - the private halves never
    /// live in this tree. Replacing one is a coordinated release: the Hub must be
    /// redeployed and every app trusting the new id rebuilt.</summary>
    public static IReadOnlyDictionary<string, string> Production { get; } = new Dictionary<string, string>
    {
        ["SYNCL1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0704NikbmlXH+Wyv2su7lOzF9OaETJ6KK+uWw421I30zgQjzBz7jOgvW09XSzix3scJZjLUlnqtZYPW+N78SCg==",
    };

    /// <summary>PRODUCTION updates-feed key.</summary>
    public static IReadOnlyDictionary<string, string> Updates { get; } = new Dictionary<string, string>
    {
        ["SYNCU1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAET7zsJ98MnDSgJJfrrJS6gcU8vD4Tvtt02c8SksikIDEBwV/c9r87O2yUBVLNrMNhtBK7Qc/u35Fc4bgniDkjBQ==",
    };

    /// <summary>The Hub a default build talks to.</summary>
    public static Uri HubUrl => Core.Licensing.HubClient.Production;

    /// <summary>Trusted licence keys. Start and checkpoint responses must name a key
    /// listed here; a forged response under an unknown key fails verification.</summary>
    public static IReadOnlyDictionary<string, string> Trusted => Production;
}

using System;

namespace MiriTo.Sync.Core.Licensing;

/// <summary>The verified body of a licence token (<c>typ:"licence"</c>).</summary>
public sealed record LicenceClaims
{
    public required string Kid { get; init; }

    public required string Edition { get; init; }

    /// <summary>
    /// Empty string, not null, when the token has no billing field; SiteHost and Holder follow the
    /// same rule.
    /// </summary>
    public string Billing { get; init; } = "";
    public bool Trial { get; init; }

    /// <summary>Licence key carried in the token.</summary>
    public string? Key { get; init; }

    /// <summary>Identifier of the licensed site.</summary>
    public required string SiteId { get; init; }

    public string SiteHost { get; init; } = "";
    /// <summary>
    /// Verify falls back to 1 when devices_max is absent or not a number.
    /// </summary>
    public int DevicesMax { get; init; } = 1;

    /// <summary>Lowercased SHA-256 of the device fingerprint.</summary>
    public required string Device { get; init; }

    public string Holder { get; init; } = "";

    /// <summary>
    /// Verify rejects a token lacking issued, validate_after or grace_until, so these three always
    /// come from the token.
    /// </summary>
    public DateTimeOffset Issued { get; init; }

    /// <summary>End of the paid period; null = no expiry.</summary>
    public DateTimeOffset? Expires { get; init; }

    /// <summary>Version cut-off; null = unlimited updates.</summary>
    public DateTimeOffset? UpdatesUntil { get; init; }

    /// <summary>Re-validate after this instant.</summary>
    public DateTimeOffset ValidateAfter { get; init; }

    /// <summary>End of the grace period.</summary>
    public DateTimeOffset GraceUntil { get; init; }

    public required Limits Limits { get; init; }
}

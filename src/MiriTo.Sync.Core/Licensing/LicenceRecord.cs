using System;

namespace MiriTo.Sync.Core.Licensing;

/// <summary>A stored licence: its token, the last server verdict on it and when that was taken, the last check and
/// the last error.</summary>
public sealed class LicenceRecord
{
    /// <summary>
    /// Starts as an empty string rather than null, before any token is stored.
    /// </summary>
    public string Token { get; set; } = "";
    public string? Verdict { get; set; }
    public DateTimeOffset? VerdictAt { get; set; }
    public DateTimeOffset? LastCheck { get; set; }
    public string? LastError { get; set; }
}

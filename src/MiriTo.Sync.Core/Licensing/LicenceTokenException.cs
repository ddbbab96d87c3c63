using System;

namespace MiriTo.Sync.Core.Licensing;

/// <summary>A licence-token failure; <see cref="Reason"/> is a short stable slug.</summary>
public sealed class LicenceTokenException : Exception
{
    /// <summary>
    /// The slug also serves as the exception message.
    /// </summary>
    public LicenceTokenException(string reason) : base(reason) => Reason = reason;

    public string Reason { get; }
}

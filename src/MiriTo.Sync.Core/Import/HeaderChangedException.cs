namespace MiriTo.Sync.Core.Import;

/// <summary>The mapped columns of the file are not where the profile expects them.</summary>
public sealed class HeaderChangedException(string message, IReadOnlyList<string> details) : Exception(message)
{
    /// <summary>One sentence for each column that moved or changed.</summary>
    public IReadOnlyList<string> Details { get; } = details;
}

namespace MiriTo.Sync.App.ViewModels;

/// <summary>One run, one line in History.</summary>
public sealed class RunRow
{
    /// <summary>
    /// Text fields left unset read as empty, not null.
    /// </summary>
    public string RunId { get; init; } = "";
    public string Type { get; init; } = "";
    public DateTimeOffset When { get; init; }
    /// <summary>
    /// Shown in this PC's time zone and the current culture's short date and time, so the same run
    /// can read differently on another PC.
    /// </summary>
    public string WhenText => When.ToLocalTime().ToString("g");
    public string By { get; init; } = "";
    public string Result { get; init; } = "";
    public string File { get; init; } = "";
    /// <summary>What the run reported back, or "" when there was nothing to report.</summary>
    public string Status { get; init; } = "";
    /// <summary>True for the run Undo will act on.</summary>
    public bool CanUndo { get; init; }
    /// <summary>Said plainly on the button when the undo is a retry.</summary>
    public bool UndoRetry { get; init; }
    /// <summary>True if this line's store is the one paired on this PC right now.</summary>
    public bool OnStore { get; init; }
}

/// <summary>One item, one field — what a run's detail is made of.</summary>
public sealed class ItemChangeRow
{
    public long ProductId { get; init; }
    public string Sku { get; init; } = "";
    public string Name { get; init; } = "";
    public string Field { get; init; } = "";
    /// <summary>
    /// Before and After are text, whatever the field's type.
    /// </summary>
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    public string Result { get; init; } = "";
}

using MiriTo.Sync.Core.Storage;

/// <summary>How much of each store the recorded runs checked: the live products a file row was checked against
/// and those none was, as the last run of each store in the period saw them, and the value the runs planned.</summary>
sealed class SafetyCoverage(LocalStore db, string? siteId)
{
    readonly List<LocalRun> _runs = db.AllRuns().Where(r => siteId is null || r.SiteId == siteId).ToList();

    /// <summary>
    /// Only runs that recorded Checked count. For each store, its latest such run by CreatedAt
    /// stands for the period, so several runs of one store are never added together.
    /// </summary>
    static List<LocalRun> Latest(IEnumerable<LocalRun> runs) =>
        runs.Where(r => r.Checked is not null).GroupBy(r => r.SiteId).Select(g => g.MaxBy(r => r.CreatedAt)!).ToList();

    /// <summary>
    /// Days are compared as UTC dates.
    /// </summary>
    List<LocalRun> On(DateTimeOffset day) => Latest(_runs.Where(r => r.CreatedAt.UtcDateTime.Date == day.UtcDateTime.Date));

    /// <summary>
    /// null when no run that day recorded Checked; the caller prints "unknown".
    /// </summary>
    public int? WooChecked(DateTimeOffset day) => On(day) is { Count: > 0 } l ? l.Sum(r => r.Checked!.Value) : null;

    public int WooUnchecked(DateTimeOffset day) => On(day).Sum(r => r.NotChecked);

    public (int? Checked, int Unchecked) Overall() => Latest(_runs) is { Count: > 0 } l
        ? (l.Sum(r => r.Checked!.Value), l.Sum(r => r.NotChecked)) : (null, 0);

    public IEnumerable<(int Year, int Month, decimal Value, int? Checked, int Unchecked, int Runs)> Table() =>
        _runs.GroupBy(r => (r.CreatedAt.Year, r.CreatedAt.Month)).OrderBy(g => g.Key).Select(g =>
        {
            var last = Latest(g);
            return (g.Key.Year, g.Key.Month, g.Sum(r => r.Value), last.Count > 0 ? last.Sum(r => r.Checked!.Value) : (int?)null,
                last.Sum(r => r.NotChecked), g.Count());
        });
}

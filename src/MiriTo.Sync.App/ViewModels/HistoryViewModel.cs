/*
 * Backs a run-history view. LoadAsync builds one row per run of the current profile from the
 * store's run list, tags each with the status of its latest non-failed undo, brings stale local
 * run records up to date, then adds runs known only to the local database and sorts everything
 * newest first. Changing the selected run or the issues-only filter reloads the per-item detail
 * rows page by page, and a load counter stops an older request from writing into a newer view.
 * UndoAsync confirms with the user, starts an undo on the store, polls until it ends, drops cached
 * state and reloads the list.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Core.Storage;

namespace MiriTo.Sync.App.ViewModels;

public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly AppState _s;
    /// <summary>
    /// Product catalogue keyed by id, filled on the first detail load and reused by every later
    /// one.
    /// </summary>
    private Dictionary<long, StoreItem>? _names;
    /// <summary>
    /// Bumped at the start of each detail load; a load whose number no longer matches has been
    /// replaced and must not touch Items, Error or Busy.
    /// </summary>
    private int _itemsLoad;
    /// <summary>
    /// Records that Busy is held by a detail load, so a later local-only selection can release it
    /// without clearing a Busy set by LoadAsync or UndoAsync.
    /// </summary>
    private bool _loadingItems;

    public ObservableCollection<RunRow> Runs { get; } = new();
    public ObservableCollection<ItemChangeRow> Items { get; } = new();

    [ObservableProperty] private RunRow? _selected;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _detailTitle = "";
    [ObservableProperty] private bool _onlyIssues;

    /// <summary>
    /// Starts the first list load without awaiting it, so the constructor returns before any runs
    /// arrive.
    /// </summary>
    public HistoryViewModel(AppState s) { _s = s; _ = LoadAsync(); }

    /// <summary>
    /// Both hooks ignore the passed value; LoadItemsAsync reads Selected and OnlyIssues itself.
    /// </summary>
    async partial void OnSelectedChanged(RunRow? value) => await LoadItemsAsync();
    async partial void OnOnlyIssuesChanged(bool value) => await LoadItemsAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Without a profile it returns before touching Busy or Error, so the current rows stay.
        if (_s.Profile is null) return;
        Busy = true;
        Error = "";
        try
        {
            var list = new List<RunRow>();
            // Ids of runs seen on the store, so the local pass below does not list them a second
            // time.
            var onStore = new HashSet<string>();
            try
            {
                using var store = _s.Connect();
                var remote = await store.ListRunsAsync(1);
                // Get the latest non-failed undo run for each original run: shows the status of the undo.
                var undos = remote.Runs
                    .Where(r => r.Type == "undo" && r.UndoOf != null && r.Status != "failed")
                    .GroupBy(r => r.UndoOf!).ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.CreatedAt).First());
                // Undo runs of this profile become rows too, while the undos map was built from
                // the runs of every profile.
                foreach (var r in remote.Runs.Where(r => r.ProfileId == _s.Profile!.Id))
                {
                    var undo = undos.GetValueOrDefault(r.RunId);
                    onStore.Add(r.RunId);
                    // If the run was started from this app and its local record has a different status, bring
                    // that local record up to date with the store's final status and result.
                    if (r.IsFinished && _s.Db.Run(r.RunId) is { } local && local.Status != r.Status)
                    {
                        // The local Note gets the same counts text as the row's Result column.
                        local.Finish(r);
                        local.Note = Loc.F("History.Result", r.Applied, r.Skipped, r.Failed, r.Unchanged);
                        _s.Db.SaveRun(local);
                    }
                    // By prefers the trigger in the local record; without one, ClientId tells this
                    // PC from another. CanUndo example: status "completed", Applied 3, last undo
                    // "completed_with_errors" gives CanUndo and UndoRetry both true; Applied 0
                    // gives false whatever the undo.
                    list.Add(new RunRow
                    {
                        RunId = r.RunId, When = r.CreatedAt ?? DateTimeOffset.MinValue,
                        Type = r.Type == "undo" ? Loc.I["History.Undo"] : Loc.I["History.Sync"],
                        By = _s.Db.Run(r.RunId)?.Trigger is "schedule" ? Loc.I["History.Schedule"] :
                             _s.Db.Run(r.RunId)?.Trigger is "file" ? Loc.I["History.FileChange"] :
                             _s.Db.Run(r.RunId)?.Trigger is "cli" ? "CLI" :
                             r.ClientId == _s.Store?.ClientId ? Loc.I["History.ThisPc"] : Loc.I["History.OtherPc"],
                        Result = Loc.F("History.Result", r.Applied, r.Skipped, r.Failed, r.Unchanged),
                        File = r.SourceFileName,
                        Status = r.Status.Replace('_', ' ') + (undo?.Status is "completed" ? " · " + Loc.I["History.Undone"]
                            : undo?.Status is "completed_with_errors" ? " · " + Loc.I["History.UndonePartly"]
                            : undo is null ? "" : " · " + Loc.I["History.Undoing"]),
                        // Undo is a self-diff reversal — it also makes sense for "Completed with
                        // errors" (retry/partial undo), as long as something was applied. Only when there is
                        // no undo yet, or the last undo completed with errors (then it can be retried).
                        CanUndo = r.Status is "completed" or "completed_with_errors" && r.Applied > 0
                                  && (undo is null || undo.Status == "completed_with_errors"),
                        UndoRetry = undo?.Status == "completed_with_errors",
                        OnStore = true
                    });
                }
            }
            catch (Exception ex) { Error = ex.Message; }

            // Runs with no record on the store (recorded only in this PC's local DB): add them from
            // the local DB.
            foreach (var l in _s.Db.Runs(_s.Profile.Id, 200).Where(l => !onStore.Contains(l.RunId)))
                list.Add(new RunRow
                {
                    RunId = l.RunId, When = l.CreatedAt, Type = Loc.I["History.Sync"],
                    By = l.Trigger == "schedule" ? Loc.I["History.Schedule"] :
                         l.Trigger == "file" ? Loc.I["History.FileChange"] : Loc.I["History.ThisPc"],
                    Result = l.Note ?? "", File = l.SourceFile, Status = l.Status
                });
            // Runs is replaced only after both sources are read, so a store failure still shows
            // whatever was gathered, the local runs and the error together.
            Runs.Clear();
            // Store runs with no CreatedAt carry MinValue and sort last.
            foreach (var r in list.OrderByDescending(r => r.When)) Runs.Add(r);
        }
        finally { Busy = false; }
    }

    private async Task LoadItemsAsync()
    {
        // Bumping the counter here already makes any earlier detail load stale, even if this call
        // returns at once.
        int load = ++_itemsLoad;
        Items.Clear();
        DetailTitle = "";
        var run = Selected;
        // Only runs on the store have details: runs recorded only locally have no store record.
        if (run is not { OnStore: true })
        {
            // The stale load's finally will no longer reset Busy, so it is released here when that
            // load had set it.
            if (_loadingItems) Busy = _loadingItems = false;
            return;
        }
        // Captured once so every page of this load uses the same filter; a filter change starts a
        // new load.
        bool issues = OnlyIssues;
        Busy = _loadingItems = true;
        try
        {
            using var store = _s.Connect();
            _names ??= (await _s.Cache.CatalogueAsync(store, Freshness.Cached)).ToDictionary(i => i.Id);
            int page = 1;
            while (true)
            {
                // Each detail load (selection or filter change) gets a number; a stale
                // detail load must not write its old rows into the new detail view.
                var r = await store.GetRunAsync(run.RunId, issues ? "failed" : "all", page);
                // Checked after every page request, since selection or filter may have changed
                // during the await.
                if (load != _itemsLoad) return;
                foreach (var it in r.Items ?? new())
                {
                    _names.TryGetValue(it.ProductId, out var item);
                    var fields = Fields(it);
                    // An item with no field changes still gets one dash row so it shows in the
                    // list.
                    if (fields.Count == 0) fields.Add(("—", "", ""));
                    foreach (var (field, before, after) in fields)
                        Items.Add(new ItemChangeRow
                        {
                            ProductId = it.ProductId, Sku = item?.Sku ?? "#" + it.ProductId,
                            Name = item?.Name ?? "",
                            Field = field, Before = before, After = after,
                            Result = Describe(it)
                        });
                }
                // Compares, then increments: with ItemsPages 3, pages 1 to 3 load; ItemsPages 0 or
                // 1 stops after the first page.
                if (page++ >= r.ItemsPages) break;
            }
            // Set only after all pages arrive; a failed or superseded load leaves it empty.
            DetailTitle = run.WhenText + " · " + run.Result;
        }
        catch (Exception ex) { if (load == _itemsLoad) Error = ex.Message; }
        finally { if (load == _itemsLoad) Busy = _loadingItems = false; }
    }

    /// <summary>
    /// Field names come from Before, or from Set when Before is not a JSON object; After never adds
    /// names. "live" and "_link_from" are dropped, "_link" gets its own label, and the after column
    /// reads After, falling back to Set.
    /// </summary>
    private static List<(string Field, string Before, string After)> Fields(RunItemResult it)
    {
        var before = it.Before is { ValueKind: JsonValueKind.Object } b ? b : (JsonElement?)null;
        var after = it.After is { ValueKind: JsonValueKind.Object } a ? a : (JsonElement?)null;
        var set = it.Set is { ValueKind: JsonValueKind.Object } s ? s : (JsonElement?)null;
        var list = new List<string>();
        if (before is not null) list.AddRange(before.Value.EnumerateObject().Select(p => p.Name));
        else if (set is not null) list.AddRange(set.Value.EnumerateObject().Select(p => p.Name));
        return list.Distinct().Where(k => k is not ("live" or "_link_from"))
            .Select(k => (
                k switch { "_link" => Loc.I["Field.link"], _ => Loc.I["Field." + k] },
                ValueText(before, k), ValueText(after ?? set, k)))
            .ToList();

        // An absent object or property gives an empty string; JSON null shows a dash, booleans yes
        // or no, strings their value, other kinds their JSON text.
        static string ValueText(JsonElement? o, string k) => o?.TryGetProperty(k, out var x) == true
            ? x.ValueKind switch { JsonValueKind.Null => "—", JsonValueKind.True => "yes", JsonValueKind.False => "no", _ => x.ToString() }
            : "";
    }

    /// <summary>
    /// The exact statuses are matched before the "failed" prefix test; any other status is shown as
    /// it is.
    /// </summary>
    private static string Describe(RunItemResult it) => it.Status switch
    {
        "applied" => Loc.I["Item.applied"],
        "applied_with_warning" => Loc.I["Item.applied"] + " — " + it.Message,
        "skipped:unchanged" => Loc.I["Item.unchanged"],
        "skipped:conflict" => Loc.I["Item.conflict"] + " " + it.Message,
        { } s when s.StartsWith("failed") => Loc.I["Item.failed"] + " " + it.Message,
        var s => s
    };

    [RelayCommand]
    private async Task UndoAsync()
    {
        var r = Selected;
        // CanUndo is checked again here, since the command can be invoked without going through
        // the row's own state.
        if (r is null || !r.CanUndo) return;
        // A retry of a partly completed undo uses its own confirmation text.
        if (System.Windows.MessageBox.Show(Loc.I[r.UndoRetry ? "History.UndoRetryConfirm" : "History.UndoConfirm"], "MiriTo Sync",
            System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
        Busy = true;
        Error = "";
        try
        {
            using var store = _s.Connect();
            var st = await store.UndoRunAsync(r.RunId);
            // Polls every 1.5 seconds, asking for no items and page 1 only to read status and
            // counts; there is no time limit, so it waits while the run stays unfinished.
            while (!st.IsFinished)
            {
                await Task.Delay(1500);
                st = await store.GetRunAsync(st.RunId, "none", 1);
            }
            _s.Preview = null;                    // discard the preview made from the old state
            _s.Cache.MarkStale();                   // so Sync shows the new stock
            _s.Cache.ForgetCategories();            // new/removed categories, also in the product dialogs
            _s.Cache.ForgetAttributes();            // variation attributes/values
            _s.Cache.ForgetBrands();                // brands: newly created ones -> reload the store's list
            // Any failed item switches to a warning icon and appends the hint to undo again.
            System.Windows.MessageBox.Show(Loc.F("History.UndoDone", st.Applied, st.Skipped, st.Failed) +
                (st.Failed > 0 ? "\n\n" + Loc.I["History.UndoAgainHint"] : ""), "MiriTo Sync",
                System.Windows.MessageBoxButton.OK, st.Failed > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { Busy = false; }
        // Runs after finally whether or not the undo succeeded, so the row's undo status and
        // CanUndo come fresh from the store.
        await LoadAsync();
    }
}

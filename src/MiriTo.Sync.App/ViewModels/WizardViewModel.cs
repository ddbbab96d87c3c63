/*
 * Runs a seven-step setup wizard that builds a new sync profile or edits an existing one. The
 * steps pick or pair a store and load its catalogue, read a spreadsheet source and map its columns
 * to roles, and test matching against the catalogue. Later steps define ordered price rules and
 * then the stock and schedule settings. All edits go into a JSON deep copy of the current profile,
 * which is saved only by Finish; Finish then applies the schedule, refreshes file watching and
 * navigates to review. NextAsync validates the current step and writes that step's fields into the
 * copy before advancing, and GoToStepAsync reuses it to move forward. Async work runs through Run,
 * which sets Busy and turns exceptions into Error text; store loading and re-probing also start
 * from the change hooks for SelectedStore and Sheet.
 */
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Connectors;
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Import;
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Core.Pricing;
using MiriTo.Sync.Core.Licensing;
using MiriTo.Sync.Windows;
using MiriTo.Sync.Windows.Licensing;
using Microsoft.Win32;
using WpfMessageBox = System.Windows.MessageBox;

namespace MiriTo.Sync.App.ViewModels;

public sealed partial class WizardViewModel : ObservableObject
{
    private readonly AppState _s;
    private readonly MainViewModel _main;
    /// <summary>
    /// Working copy of the profile: a clone of the app's current profile, or a fresh Profile when
    /// none was loaded. The Apply methods write each step's fields into it.
    /// </summary>
    private Profile _p;
    /// <summary>
    /// True when the wizard opened with no profile. In that case the match-key ticks keep their
    /// default of true instead of being read from the profile.
    /// </summary>
    private readonly bool _isNew;

    // ----- steps store, file, columns, matching, pricing, stock, finish -----
    public static string[] StepKeys =>
        ["Wizard.Store", "Wizard.File", "Wizard.Columns", "Wizard.Matching", "Wizard.Pricing", "Wizard.Stock", "Wizard.Finish"];
    public IReadOnlyList<string> StepTitles => StepKeys.Select(k => Loc.I[k]).ToList();

    /// <summary>
    /// Zero-based index into StepKeys, from 0 to 6. NextAsync handles steps 0 to 5 and only
    /// increments past them; step 6 is completed by Finish.
    /// </summary>
    [ObservableProperty] private int _step;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _error = "";

    // ----- store -----
    public ObservableCollection<StoreConnection> PairedStores { get; } = [];
    [ObservableProperty] private StoreConnection? _selectedStore;
    [ObservableProperty] private string _siteUrl = "";
    [ObservableProperty] private string _pairCode = "";
    [ObservableProperty] private StoreInfo? _storeInfo;

    // ----- file -----
    [ObservableProperty] private string _filePath = "";
    [ObservableProperty] private string _folderPath = "";
    [ObservableProperty] private bool _useFolder;
    [ObservableProperty] private string _pattern = "*.xlsx";
    public ObservableCollection<string> Sheets { get; } = [];
    [ObservableProperty] private string? _sheet;
    /// <summary>
    /// Set while ProbeAsync writes back the sheet it actually read, so OnSheetChanged does not
    /// start a second probe.
    /// </summary>
    private bool _sheetLock;
    [ObservableProperty] private string _fileSummary = "";
    private WorkbookProbe? _probe;
    /// <summary>
    /// Sample values per column, keyed by column index, from the last probe; ColumnSuggester uses
    /// them together with the catalogue.
    /// </summary>
    private Dictionary<int, List<string>> _values = new();

    // ----- columns -----
    public ObservableCollection<ColumnRow> Columns { get; } = [];

    // ----- matching -----
    [ObservableProperty] private string _profileName = "";
    [ObservableProperty] private bool _keySupplier = true;
    [ObservableProperty] private bool _keyCode = true;
    [ObservableProperty] private bool _keyBarcode = true;
    [ObservableProperty] private string _matchSummary = "";

    // ----- pricing -----
    public ObservableCollection<RuleRow> Rules { get; } = [];
    /// <summary>
    /// The selected store's products, loaded by LoadStoreAsync and emptied whenever the selected
    /// store changes. They feed the column suggestions, matching and the product count in
    /// StoreSummary.
    /// </summary>
    private List<StoreItem> _catalogue = [];
    /// <summary>
    /// Result of the last matching test; Detect refuses to run until it exists.
    /// </summary>
    private MatchSet? _matches;
    /// <summary>
    /// Source rows read during the matching test; SourceCategories stays null until this is set.
    /// </summary>
    private SourceFile? _file;
    public ObservableCollection<DetectedRow> Detected { get; } = [];
    [ObservableProperty] private Option<ColumnRole>? _detectColumn;
    [ObservableProperty] private string _detectSummary = "";
    [ObservableProperty] private decimal _maxChangePercent = 25m;
    [ObservableProperty] private bool _fallbackKeep = true;

    /// <summary>
    /// Each option list wraps every value of its enum, in enum order, with a label found under
    /// "Scope.", "Formula.", "Target." or "Rounding." plus the value's name.
    /// </summary>
    public IReadOnlyList<Option<ScopeKind>> ScopeKinds { get; } =
        Enum.GetValues<ScopeKind>().Select(k => new Option<ScopeKind>(k, Loc.I["Scope." + k])).ToList();
    public IReadOnlyList<Option<PriceFormula>> Formulas { get; } =
        Enum.GetValues<PriceFormula>().Select(k => new Option<PriceFormula>(k, Loc.I["Formula." + k])).ToList();
    public IReadOnlyList<Option<PriceTarget>> Targets { get; } =
        Enum.GetValues<PriceTarget>().Select(k => new Option<PriceTarget>(k, Loc.I["Target." + k])).ToList();
    public IReadOnlyList<Option<RoundingMode>> RoundingModes { get; } =
        Enum.GetValues<RoundingMode>().Select(k => new Option<RoundingMode>(k, Loc.I["Rounding." + k])).ToList();
    public IReadOnlyList<decimal> Steps { get; } =
    [
        0.001m, 0.005m, 0.01m, 0.05m, 0.1m, 0.25m, 0.5m, 1m
    ];

    [ObservableProperty] private string _newScopeValues = "";
    [ObservableProperty] private Option<ScopeKind>? _newScope;
    [ObservableProperty] private Option<ColumnRole>? _newBase;
    [ObservableProperty] private Option<PriceFormula>? _newFormula;
    /// <summary>
    /// Kept as text and parsed by Norm.ParsePrice only when AddRule runs.
    /// </summary>
    [ObservableProperty] private string _newValue = "1.000";
    [ObservableProperty] private Option<PriceTarget>? _newTarget;
    [ObservableProperty] private Option<RoundingMode>? _newRounding;
    [ObservableProperty] private decimal _newStep = 0.005m;
    public IReadOnlyList<Option<ColumnRole>> RoleOptions { get; }
    /// <summary>
    /// Built from the profile's mapped columns, not from the Columns grid, so it reflects a mapping
    /// only after ApplyColumnsToProfile has run and raised its change. The Price1 to Price4 range
    /// depends on those roles being consecutive in the enum.
    /// </summary>
    public IReadOnlyList<Option<ColumnRole>> PriceColumns =>
        _p.Columns.Where(c => c.Role >= ColumnRole.Price1 && c.Role <= ColumnRole.Price4)
            .Select(c => new Option<ColumnRole>(c.Role, c.Header)).ToList();
    /// <summary>
    /// Distinct ignores case, so "Tools" and "tools" collapse to the first one seen.
    /// </summary>
    public IEnumerable<string>? SourceCategories =>
        _file?.Rows.Select(r => r.Category).Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c);

    // ----- stock + schedule -----
    [ObservableProperty] private bool _syncStock = true;
    [ObservableProperty] private bool _enableTracking = true;
    [ObservableProperty] private bool _clampNegative = true;
    [ObservableProperty] private int _buffer;
    [ObservableProperty] private bool _subtractOrders;
    [ObservableProperty] private ScheduleMode _scheduleMode;
    [ObservableProperty] private string _at = "09:00";
    [ObservableProperty] private int _everyHours = 3;
    [ObservableProperty] private string _windowEnd = "21:00";
    [ObservableProperty] private bool _autoPublish = true;
    /// <summary>
    /// These four flags back radio buttons. Setting one to true switches ScheduleMode, and setting
    /// it to false is ignored, so unchecking the old radio cannot clear the mode.
    /// </summary>
    public bool ModeManual { get => ScheduleMode == ScheduleMode.Manual; set { if (value) ScheduleMode = ScheduleMode.Manual; } }
    public bool ModeDaily  { get => ScheduleMode == ScheduleMode.Daily;  set { if (value) ScheduleMode = ScheduleMode.Daily; } }
    public bool ModeHours  { get => ScheduleMode == ScheduleMode.EveryHours;  set { if (value) ScheduleMode = ScheduleMode.EveryHours; } }
    public bool ModeFile   { get => ScheduleMode == ScheduleMode.OnFileChange; set { if (value) ScheduleMode = ScheduleMode.OnFileChange; } }

    /// <summary>
    /// Copies the profile's values into the bindable fields. Assigning SelectedStore fires
    /// OnSelectedStoreChanged, which starts loading that store in the background.
    /// </summary>
    public WizardViewModel(AppState s, MainViewModel main)
    {
        _s = s; _main = main;
        _isNew = s.Profile is null;
        _p = s.Profile is null ? new Profile() : Clone(s.Profile);

        foreach (var x in s.Db.Stores()) PairedStores.Add(x);
        // Selects the store the profile points at, or the first paired store if none of them
        // matches.
        SelectedStore = PairedStores.FirstOrDefault(x => x.SiteId == _p.StoreSiteId) ?? PairedStores.FirstOrDefault();
        ProfileName = _p.Name;
        FilePath = _p.Source.Mode == SourceMode.File ? _p.Source.Path : "";
        FolderPath = _p.Source.Mode == SourceMode.NewestInFolder ? _p.Source.Path : "";
        UseFolder = _p.Source.Mode == SourceMode.NewestInFolder;
        Pattern = _p.Source.Pattern;
        // Sheet is set here before any probe exists, so OnSheetChanged does not probe yet.
        Sheet = _p.Source.Sheet;
        if (!_isNew)
        {
            KeySupplier = _p.MatchKeys.Contains(MatchKey.SupplierCodeToSku);
            KeyCode = _p.MatchKeys.Contains(MatchKey.CodeToSku);
            KeyBarcode = _p.MatchKeys.Contains(MatchKey.BarcodeToBarcode);
        }
        LoadRulesFromProfile();
        LoadStockAndSchedule();

        RoleOptions = Enum.GetValues<ColumnRole>().Select(r => new Option<ColumnRole>(r, Loc.I["Role." + r])).ToList();
    }

    /// <summary>
    /// Serialises and deserialises with the local store's JSON options, giving a deep copy, so
    /// wizard edits do not reach the app's current profile unless Finish saves them.
    /// </summary>
    static Profile Clone(Profile p) =>
        JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(p, LocalStore.Json), LocalStore.Json)!;

    public bool IsEditing => !_isNew;

    // =========================================================================
    // step 1 - store
    // =========================================================================
    [RelayCommand]
    private async Task PairAsync() => await Run(async () =>
    {
        // Pairs using the trimmed code and then replaces any existing entry with the same SiteId,
        // so pairing the same store again does not list it twice.
        Status = Loc.I["Wizard.Pairing"];
        var conn = await Stores.PairAsync(_s.Db, SiteUrl, PairCode.Trim());
        // ToList takes a snapshot first, because removing items from the collection while
        // enumerating it would throw.
        foreach (var x in PairedStores.Where(p => p.SiteId == conn.SiteId).ToList()) PairedStores.Remove(x);
        PairedStores.Add(conn);
        SelectedStore = conn;
        PairCode = "";
        await LoadStoreAsync();
    });

    /// <summary>
    /// Performs the handshake and then the catalogue download. After each await it checks that the
    /// store is still the selected one, so a slow reply for a store chosen earlier cannot overwrite
    /// newer data.
    /// </summary>
    private async Task LoadStoreAsync()
    {
        if (SelectedStore is not { } store) return;
        Status = Loc.I["Wizard.CheckingStore"];
        // Disposes the connection on every exit, including the early returns.
        using var c = Stores.Connect(store);
        var info = await c.HandshakeAsync();
        if (store != SelectedStore) return;    // another store was chosen meanwhile; its own load fills these
        StoreInfo = info;
        // Progress<T> posts each report back to the context that created it, so the done and total
        // counts update Status on the UI thread.
        var catalogue = await c.GetCatalogueAsync(progress: new Progress<(int done, int total)>(p =>
            Status = Loc.F("Review.LoadingProducts", p.done, p.total)));
        if (store != SelectedStore) return;
        _catalogue = catalogue;
        Status = "";
        // StoreSummary depends on _catalogue, which raises no change of its own, so it has to be
        // announced here.
        OnPropertyChanged(nameof(StoreSummary));
    }
    /// <summary>
    /// Empty until a handshake succeeds. An extra line is appended when the store reports the
    /// woocommerce-multi-currency plugin.
    /// </summary>
    public string StoreSummary => StoreInfo is null ? "" :
        Loc.F("Wizard.StoreSummary", StoreInfo.SiteName, StoreInfo.WcVersion, StoreInfo.Currency, StoreInfo.PriceDecimals, _catalogue.Count) +
        (StoreInfo.DetectedPlugins.Contains("woocommerce-multi-currency") ? "\n" + Loc.I["Wizard.MultiCurrency"] : "");

    // =========================================================================
    // step 2 - file, columns
    // =========================================================================
    [RelayCommand]
    private async Task BrowseAsync()
    {
        // Besides the file path, the chosen file sets the folder and the pattern. For example,
        // picking prices.xlsx gives the pattern "*.xlsx" and, if no name has been typed yet, the
        // profile name "prices".
        var d = new OpenFileDialog
        {
            Filter = "Excel or CSV|*.xlsx;*.xlsm;*.xls;*.csv|All files|*.*",
            Title = Loc.I["Wizard.ChooseFile"]
        };
        if (d.ShowDialog() != true) return;
        FilePath = d.FileName;
        FolderPath = Path.GetDirectoryName(d.FileName) ?? "";
        Pattern = "*" + Path.GetExtension(d.FileName);
        if (string.IsNullOrWhiteSpace(ProfileName)) ProfileName = Path.GetFileNameWithoutExtension(d.FileName);
        // Clearing Sheet lets the probe pick a sheet in the new file.
        Sheet = null;
        await ProbeAsync();
    }

    /// <summary>
    /// In folder mode the newest file matching Pattern is resolved at the moment of probing, so a
    /// later probe may read a different file.
    /// </summary>
    private async Task ProbeAsync() => await Run(async () =>
    {
        var path = UseFolder
            ? SourceReader.ResolvePath(new SourceSpec { Mode = SourceMode.NewestInFolder, Path = FolderPath, Pattern = Pattern })
            : FilePath;
        Status = Loc.I["Wizard.ReadingFile"];
        // Reading runs on the thread pool so the window stays responsive while large workbooks
        // load.
        var (probe, values) = await Task.Run(() => SourceReader.Probe(path, Sheet));
        _probe = probe; _values = values;
        Sheets.Clear();
        foreach (var x in probe.Sheets) Sheets.Add(x);
        if (Sheet != probe.Sheet) { _sheetLock = true; Sheet = probe.Sheet; _sheetLock = false; }

        FileSummary = Loc.F("Wizard.FileSummary",
            Path.GetFileName(path), probe.Sheet, probe.HeaderRow + 1, probe.DataRows);

        BuildColumns();
        Status = "";
    });

    /// <summary>
    /// Reuses the saved roles only when every saved mapping still exists at its index with the same
    /// normalised header. Probe columns with no saved mapping then become NotUsed. A new profile
    /// has no mappings, so it always takes the suggested roles refined against the store catalogue.
    /// </summary>
    private void BuildColumns()
    {
        if (_probe is null) return;
        // keep roles the user already set, as long as the layout didn't change
        var roles = _probe.Columns.Select(c => c.Suggested).ToList();
        var existing = _p.Columns.ToDictionary(c => c.Index);
        if (_p.Columns.Count > 0 && _p.Columns.All(c =>
                c.Index < _probe.Columns.Count && Norm.Key(_probe.Columns[c.Index].Header) == Norm.Key(c.Header)))
        {
            roles = _probe.Columns.Select(c => existing.TryGetValue(c.Index, out var old) ? old.Role : ColumnRole.NotUsed).ToList();
        }
        else
        {
            ColumnSuggester.RefineWithStore(roles, _values, _catalogue);
        }

        Columns.Clear();
        foreach (var c in _probe.Columns)
        {
            // A blank column is hidden unless it has a role; a blank column that has one is shown
            // as "(blank)".
            if (c.IsBlank && roles[c.Index] == ColumnRole.NotUsed) continue;
            Columns.Add(new ColumnRow
            {
                Index = c.Index,
                Letter = c.Letter,
                Header = c.Header.Length == 0 ? "(blank)" : c.Header,
                Samples = c.LooksConfidential ? Loc.I["Wizard.NotShown"] : string.Join(" · ", c.Samples),
                LooksConfidential = c.LooksConfidential,
                Role = roles[c.Index]
            });
        }
        OnPropertyChanged(nameof(ColumnsSummary));
    }

    public string ColumnsSummary => Columns.Count == 0 ? "" :
        Loc.F("Wizard.ColumnsUsed", Columns.Count(c => c.Role != ColumnRole.NotUsed), Columns.Count);

    /// <summary>
    /// Returns the first failing rule, or null when all pass. There must be exactly one Code column
    /// and no role may be used twice. At least one role from Stock to Price4 must be mapped, which
    /// relies on that enum range.
    /// </summary>
    private string? ValidateColumns()
    {
        if (Columns.Count(c => c.Role == ColumnRole.Code) != 1)
            return Loc.I["Wizard.NeedOneCode"];
        // For example, two columns both set to Price1 fail here with the name of that role.
        var dup = Columns.Where(c => c.Role != ColumnRole.NotUsed).GroupBy(c => c.Role).FirstOrDefault(g => g.Count() > 1);
        if (dup is not null) return Loc.F("Wizard.DuplicateRole", Loc.I["Role." + dup.Key]);
        if (!Columns.Any(c => c.Role is >= ColumnRole.Stock and <= ColumnRole.Price4))
            return Loc.I["Wizard.NeedStockOrPrice"];
        return null;
    }

    private void ApplyColumnsToProfile()
    {
        // Unused columns are dropped, and the "(blank)" display placeholder turns back into an
        // empty header.
        _p.Columns = Columns.Where(c => c.Role != ColumnRole.NotUsed)
            .Select(c => new ColumnMapping { Index = c.Index, Header = c.Header == "(blank)" ? "" : c.Header, Role = c.Role })
            .ToList();
        // Maps each price role to its header, for example Price1 to "Retail"; Describe and
        // PriceName show these names.
        _p.PriceNames = _p.Columns.Where(c => c.Role is >= ColumnRole.Price1 and <= ColumnRole.Price4)
            .ToDictionary(c => c.Role, c => c.Header);
        // The signature is computed from the mapped columns only, not from every column in the
        // sheet.
        _p.HeaderSignature = SourceReader.Signature(_p.Columns);
        _p.Source = new SourceSpec
        {
            Mode = UseFolder ? SourceMode.NewestInFolder : SourceMode.File,
            Path = UseFolder ? FolderPath : FilePath,
            Pattern = Pattern,
            Sheet = _probe?.Sheet,
            HeaderRow = _probe?.HeaderRow
        };
        OnPropertyChanged(nameof(PriceColumns));
    }

    // =========================================================================
    // step 3 - matching
    // =========================================================================
    /// <summary>The profile's match keys from the ticks of the matching step.</summary>
    private void SetMatchKeys()
    {
        // code to code is always allowed.
        _p.MatchKeys = [MatchKey.StoredLink];
        // Supplier and barcode keys are added only when their column is mapped. The code key needs
        // only its tick, because ValidateColumns already guarantees a Code column.
        if (KeySupplier && _p.Col(ColumnRole.SupplierCode) is not null) _p.MatchKeys.Add(MatchKey.SupplierCodeToSku);
        if (KeyCode) _p.MatchKeys.Add(MatchKey.CodeToSku);
        if (KeyBarcode && _p.Col(ColumnRole.Barcode) is not null) _p.MatchKeys.Add(MatchKey.BarcodeToBarcode);
    }

    /// <summary>
    /// Reads the whole source with the current profile and matches it against the loaded catalogue.
    /// A missing SourceId is first derived from the profile name, because reading the source goes
    /// through the profile.
    /// </summary>
    private async Task TestMatchingAsync()
    {
        SetMatchKeys();
        if (string.IsNullOrEmpty(_p.SourceId)) _p.SourceId = ProfileFactory.Slug(ProfileName);

        Status = Loc.I["Review.Matching"];
        _file = await Task.Run(() => SourceReader.Read(_p));
        _matches = Matcher.Match(_p, _file.Rows, _catalogue, null);
        // Counts matches per key kind, giving text such as "CodeToSku: 120 · BarcodeToBarcode: 8".
        var byKind = _matches.Matched.GroupBy(m => m.By).Select(g => $"{g.Key}: {g.Count()}");
        MatchSummary = Loc.F("Wizard.MatchSummary",
            _matches.Matched.Count(), _file.Rows.Count, string.Join(" · ", byKind),
            _matches.Rows.Count(r => r.Kind == MatchKind.Ambiguous), _matches.Unlinked.Count);
        Status = "";
    }

    [RelayCommand]
    private async Task RetestMatchingAsync() => await Run(TestMatchingAsync);

    // =========================================================================
    // step 4 - pricing
    // =========================================================================
    private void LoadRulesFromProfile()
    {
        // Only the last rule is checked; when it is an All-scope KeepWebsite rule it is hidden
        // from the list. ApplyRulesToProfile appends it again, so a load and apply round trip does
        // not stack copies.
        Rules.Clear();
        var rules = _p.PriceRules.ToList();
        // the trailing keep-website rule is added back by ApplyRulesToProfile
        if (rules.Count > 0 && rules[^1].Scope.Kind == ScopeKind.All && rules[^1].Formula == PriceFormula.KeepWebsite)
            rules.RemoveAt(rules.Count - 1);
        foreach (var rule in rules) Rules.Add(new RuleRow(rule, Describe(rule)));
        MaxChangePercent = _p.Holds.MaxPriceChangePercent;
    }

    /// <summary>
    /// Scope values are cut to six. For example, nine values show the first six followed by " +3".
    /// Multiply drops trailing zeros, so 1.250000 shows as 1.25, and the rounding part is left out
    /// when its mode is None.
    /// </summary>
    private string Describe(PriceRule r)
    {
        var scope = r.Scope.Kind == ScopeKind.All
            ? Loc.I["Scope.All"]
            : Loc.I["Scope." + r.Scope.Kind] + ": " + string.Join(", ", r.Scope.Values.Take(6)) +
              (r.Scope.Values.Count > 6 ? $" +{r.Scope.Values.Count - 6}" : "");
        var formula = r.Formula switch
        {
            PriceFormula.KeepWebsite => Loc.I["Formula.KeepWebsite"],
            PriceFormula.Fixed => $"= {r.Value}",
            PriceFormula.Multiply => $"{_p.PriceName(r.Base)} × {r.Value:0.######}",
            PriceFormula.AddAmount => $"{_p.PriceName(r.Base)} + {r.Value}",
            PriceFormula.MarginPercent => $"{_p.PriceName(r.Base)} + {r.Value}%",
            _ => ""
        };
        var rounding = r.Rounding.Mode == RoundingMode.None
            ? ""
            : $" · {Loc.I["Rounding." + r.Rounding.Mode]} {r.Rounding.Step}";
        return $"{scope}  →  {formula}{rounding} · {Loc.I["Target." + r.Target]}";
    }

    /// <summary>
    /// The price column comes from DetectColumn, then the first mapped price column, then Price1.
    /// Price decimals come from the store, or 2 if no store info has loaded.
    /// </summary>
    [RelayCommand]
    private void Detect()
    {
        if (_matches is null) { Error = Loc.I["Wizard.TestMatchingFirst"]; return; }
        var col = DetectColumn?.Value ?? PriceColumns.FirstOrDefault()?.Value ?? ColumnRole.Price1;
        var result = PricingDetector.Detect(_matches.Matched, col, StoreInfo?.PriceDecimals ?? 2);
        Detected.Clear();
        foreach (var p in result.Patterns)
            Detected.Add(new DetectedRow { Pattern = p });
        DetectSummary = Loc.F("Wizard.DetectSummary",
            result.ItemsCompared, result.Patterns.Count, result.Mixed.Count, result.Mixed.Sum(m => m.Diffs));
    }

    /// <summary>
    /// Uses the same column fallback as Detect, adds only the ticked patterns as rules, and then
    /// clears the detection results.
    /// </summary>
    [RelayCommand]
    private void AcceptDetected()
    {
        var col = DetectColumn?.Value ?? PriceColumns.FirstOrDefault()?.Value ?? ColumnRole.Price1;
        foreach (var d in Detected.Where(d => d.Accept))
        {
            var rule = PricingDetector.ToRule(d.Pattern, col, _p.PriceName(col));
            Rules.Add(new RuleRow(rule, Describe(rule)));
        }
        Detected.Clear();
        DetectSummary = "";
    }

    /// <summary>
    /// A value that does not parse sets an error and adds nothing. Scope text is split on commas,
    /// semicolons and newlines with empty parts dropped, so "A; B,,C" becomes A, B, C. Choices left
    /// unselected take the defaults shown, and only the scope text is cleared, so the next rule
    /// reuses the other choices.
    /// </summary>
    [RelayCommand]
    private void AddRule()
    {
        Error = "";
        if (Norm.ParsePrice(NewValue) is not { } value)
        {
            Error = Loc.I["Wizard.BadNumber"]; return;
        }
        var rule = new PriceRule
        {
            Scope = new RuleScope
            {
                Kind = NewScope?.Value ?? ScopeKind.All,
                Values = NewScopeValues.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            },
            Base = NewBase?.Value ?? PriceColumns.FirstOrDefault()?.Value ?? ColumnRole.Price1,
            Formula = NewFormula?.Value ?? PriceFormula.Multiply,
            Value = value,
            Target = NewTarget?.Value ?? PriceTarget.Regular,
            Rounding = new Rounding { Mode = NewRounding?.Value ?? RoundingMode.Nearest, Step = NewStep }
        };
        rule.Name = Describe(rule);
        Rules.Add(new RuleRow(rule, rule.Name));
        NewScopeValues = "";
        Error = "";
    }

    /// <summary>
    /// A null argument is ignored.
    /// </summary>
    [RelayCommand]
    private void RemoveRule(RuleRow? r) { if (r is not null) Rules.Remove(r); }

    [RelayCommand]
    private void MoveUp(RuleRow? r)
    {
        if (r is null) return;
        int i = Rules.IndexOf(r);
        // IndexOf returns -1 for a row that is not in the list; neither check passes then, so
        // nothing moves. The first row cannot move up and the last cannot move down.
        if (i > 0) Rules.Move(i, i - 1);
    }

    [RelayCommand]
    private void MoveDown(RuleRow? r)
    {
        if (r is null) return;
        int i = Rules.IndexOf(r);
        if (i >= 0 && i < Rules.Count - 1) Rules.Move(i, i + 1);
    }

    /// <summary>
    /// Replaces the profile's rules with the grid rows in their shown order and then appends a
    /// catch-all KeepWebsite rule after them.
    /// </summary>
    private void ApplyRulesToProfile()
    {
        _p.PriceRules = Rules.Select(r => r.Rule).ToList();
        _p.PriceRules.Add(new PriceRule
        {
            Name = Loc.I["Wizard.EverythingElseKeep"],
            Formula = PriceFormula.KeepWebsite
        });
        _p.Holds.MaxPriceChangePercent = MaxChangePercent;
    }

    // =========================================================================
    // step 5 - stock, app behaviour, schedule
    // =========================================================================
    private void LoadStockAndSchedule()
    {
        // Only the All-scope buffer is shown, with 0 when there is none. A null At or WindowEnd,
        // or an EveryHours of zero or less, keeps the field's default.
        SyncStock = _p.Stock.SyncStock;
        EnableTracking = _p.Stock.EnableStockTracking;
        ClampNegative = _p.Stock.ClampNegativeToZero;
        Buffer = _p.Stock.Buffers.FirstOrDefault(b => b.Scope.Kind == ScopeKind.All)?.Units ?? 0;
        SubtractOrders = _p.SubtractOrdersSinceExport;
        ScheduleMode = _p.Schedule.Mode;
        At = _p.Schedule.At ?? At;
        if (_p.Schedule.EveryHours > 0) EveryHours = _p.Schedule.EveryHours;
        WindowEnd = _p.Schedule.WindowEnd ?? WindowEnd;
        AutoPublish = _p.Schedule.AutoPublishSafeChanges;
    }

    /// <summary>
    /// The four radio flags are computed from ScheduleMode, so each one has to be announced
    /// whenever the mode changes.
    /// </summary>
    partial void OnScheduleModeChanged(ScheduleMode value)
    {
        OnPropertyChanged(nameof(ModeManual));
        OnPropertyChanged(nameof(ModeDaily));
        OnPropertyChanged(nameof(ModeHours));
        OnPropertyChanged(nameof(ModeFile));
    }

    /// <summary>
    /// Removes only the All-scope buffers and adds a new one only when Buffer is positive, so a
    /// buffer of 0 clears it. Buffers with other scopes are left untouched.
    /// </summary>
    private void ApplyStockAndSchedule()
    {
        _p.Stock.SyncStock = SyncStock;
        _p.Stock.EnableStockTracking = EnableTracking;
        _p.Stock.ClampNegativeToZero = ClampNegative;
        _p.Stock.Buffers.RemoveAll(b => b.Scope.Kind == ScopeKind.All);
        if (Buffer > 0) _p.Stock.Buffers.Add(new StockBuffer { Units = Buffer });
        _p.SubtractOrdersSinceExport = SubtractOrders;
        _p.Schedule.Mode = ScheduleMode;
        _p.Schedule.At = At;
        _p.Schedule.EveryHours = EveryHours;
        _p.Schedule.WindowEnd = WindowEnd;
        _p.Schedule.AutoPublishSafeChanges = AutoPublish;
    }

    // =========================================================================
    // nav
    // =========================================================================
    [RelayCommand]
    private async Task NextAsync()
    {
        // Each case validates its step and writes that step's fields into the profile. A return
        // leaves Step unchanged, which GoToStepAsync relies on to stop.
        Error = "";
        switch (Step)
        {
            case 0:
                if (SelectedStore is null || StoreInfo is null) { Error = Loc.I["Wizard.ConnectFirst"]; return; }
                // The profile cap is per store, and a finish screen's worth of
                // reconfiguring an existing profile is not a new profile. Checking
                // here, up front, stops the wizard from walking you to the last
                // step and then refusing the save.
                {
                    if (NewProfileBlock(SelectedStore.SiteId) is { } limit)
                    {
                        Error = LicenceText.Block(limit); LicenceText.OfferUpgrade(Error); return;
                    }
                }
                _p.StoreSiteId = SelectedStore.SiteId;
                // When opening an existing profile the source is probed here, so the file step
                // already has data.
                if (_probe is null && (!string.IsNullOrEmpty(FilePath) || !string.IsNullOrEmpty(FolderPath)))
                    await ProbeAsync();
                break;
            case 1:
                if (_probe is null) { Error = Loc.I["Wizard.ChooseFileFirst"]; return; }
                break;
            case 2:
                if (ValidateColumns() is { } e) { Error = e; return; }
                ApplyColumnsToProfile();
                if (string.IsNullOrWhiteSpace(ProfileName)) ProfileName = Path.GetFileNameWithoutExtension(_probe.FullPath);
                // Run converts any exception into Error instead of throwing, so Error is the only
                // sign that the test failed.
                await Run(TestMatchingAsync);
                if (!string.IsNullOrEmpty(Error)) return;
                break;
            case 3:
                if (string.IsNullOrWhiteSpace(ProfileName)) { Error = Loc.I["Wizard.NeedName"]; return; }
                SetMatchKeys();
                // Each pricing field gets a default only if it has none. The defaults are picked
                // by position in enum order.
                DetectColumn ??= PriceColumns.FirstOrDefault();
                NewBase ??= PriceColumns.FirstOrDefault();
                NewScope ??= ScopeKinds[1];
                NewFormula ??= Formulas[0];
                NewTarget ??= Targets[0];
                NewRounding ??= RoundingModes[1];
                OnPropertyChanged(nameof(SourceCategories));
                break;
            case 4:
                ApplyRulesToProfile();
                // Both properties read the licence for the selected store, which step 0 may have
                // changed.
                OnPropertyChanged(nameof(AutoSyncAllowed));
                OnPropertyChanged(nameof(AutoSyncLocked));
                break;
            case 5:
                if (ScheduleMode != ScheduleMode.Manual && !AutoSyncAllowed)
                {
                    Error = LicenceText.Block(new LicenceBlock("auto_sync", 0, 0)); LicenceText.OfferUpgrade(Error); return;
                }
                ApplyStockAndSchedule();
                break;
        }
        if (Step < StepKeys.Length - 1) Step++;
    }

    [RelayCommand]
    private void Back() { Error = ""; if (Step > 0) Step--; }

    // The step rail lets you click anywhere. Stepping backwards goes straight
    // there. Forwards goes one step at a time through Next's validation, and
    // stops at the first step that doesn't pass.
    [RelayCommand]
    private async Task GoToStepAsync(int target)
    {
        // 7 is the number of steps in StepKeys.
        if (Busy || target == Step || target is < 0 or >= 7) return;
        Error = "";
        if (target < Step) { Step = target; return; }
        while (Step < target)
        {
            int before = Step;
            await NextAsync();
            if (Step == before) break;      // validation stopped us; Error says why
        }
    }

    // ----- licence -----
    // An edit of an existing profile never uses up the cap, so finishing off a
    // wizard over a profile that already exists is always allowed. Only a NEW
    // profile counts, and new profiles count per store.
    private LicenceBlock? NewProfileBlock(string siteId)
    {
        // A profile that already exists under the same site is an edit and returns null. One moved
        // to a different site counts as new there, and the count excludes the profile's own id.
        var all = _s.Db.Profiles();
        if (!string.IsNullOrEmpty(_p.Id) && all.Any(x => x.Id == _p.Id && x.StoreSiteId == siteId)) return null;
        return LicenceGate.CheckNewProfile(
            LicenceService.For(_s.Db, siteId), all.Count(x => x.StoreSiteId == siteId && x.Id != _p.Id));
    }

    /// <summary>
    /// Uses the selected store's licence, falling back to the profile's store when nothing is
    /// selected.
    /// </summary>
    public bool AutoSyncAllowed => LicenceService.For(_s.Db, SelectedStore?.SiteId ?? _p.StoreSiteId).Limits.AutoSync;
    public bool AutoSyncLocked => !AutoSyncAllowed;
    [RelayCommand] private void SeeEditions() => LicenceText.OpenEditions();

    [RelayCommand]
    private void Finish()
    {
        // The licence checks are repeated because Finish can be reached without passing through
        // those NextAsync steps again.
        Error = "";
        if (NewProfileBlock(_p.StoreSiteId) is { } limit)
        {
            Error = LicenceText.Block(limit); LicenceText.OfferUpgrade(Error); return;
        }
        if (ScheduleMode != ScheduleMode.Manual && !AutoSyncAllowed)
        {
            Error = LicenceText.Block(new LicenceBlock("auto_sync", 0, 0)); LicenceText.OfferUpgrade(Error); return;
        }
        ApplyRulesToProfile();
        ApplyStockAndSchedule();
        _p.Name = ProfileName.Trim();
        // A new id is the name's slug plus "-" and the first six hex characters of a new GUID,
        // which keeps ids for profiles with the same name apart.
        if (string.IsNullOrEmpty(_p.Id)) _p.Id = ProfileFactory.Slug(_p.Name) + "-" + Guid.NewGuid().ToString("n")[..6];
        if (string.IsNullOrEmpty(_p.SourceId)) _p.SourceId = ProfileFactory.Slug(_p.Name);
        _s.Db.SaveProfile(_p);

        // A scheduling failure only shows a warning, because the profile is already saved by this
        // point.
        var (ok, msg) = Scheduler.Apply(_p);
        if (!ok) WpfMessageBox.Show(Loc.I["Wizard.ScheduleFailed"] + "\n" + msg, "MiriTo Sync", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        FileWatchAgent.Refresh(_s);
        _main.ReloadProfiles();
        // Reloads the saved profile from the database, so the app holds the stored version and not
        // the wizard's working copy.
        _s.Profile = _s.Db.Profile(_p.Id);
        _main.Go("review");
    }

    /// <summary>
    /// Clearing the current profile makes the next wizard start blank, with _isNew set.
    /// </summary>
    [RelayCommand] private void NewProfile() { _s.Profile = null; _main.Go("setup"); }

    // -------------------------------------------------------------------------
    private async Task Run(Func<Task> f)
    {
        // Error is cleared before the work starts. A HeaderChangedException adds its details one
        // per line, and Status is always cleared when the work ends.
        Busy = true; Error = "";
        try { await f(); }
        catch (HeaderChangedException ex) { Error = ex.Message + "\n" + string.Join("\n", ex.Details); }
        catch (Exception ex) { Error = ex.Message; }
        finally { Busy = false; Status = ""; }
    }

    /// <summary>
    /// The old store info and catalogue are cleared before loading, so the previous store's data is
    /// never shown under the new one. The load runs without being awaited, and its errors still
    /// reach Error through Run.
    /// </summary>
    partial void OnSelectedStoreChanged(StoreConnection? value) { StoreInfo = null; _catalogue = []; if (value is not null) _ = Run(LoadStoreAsync); }
    /// <summary>
    /// Probes again only for a sheet the user actually changed. It skips changes made under the
    /// lock, null values, changes before the first probe, and the sheet already read.
    /// </summary>
    partial void OnSheetChanged(string? value) { if (!_sheetLock && value is not null && _probe is not null && value != _probe.Sheet) _ = ProbeAsync(); }
}

/*
 * Drives the review screen for one run. It turns the Preview held in AppState into one observable
 * collection per tab, and gives each searchable tab a filtered view that the shared search box
 * narrows. PrepareAsync asks the engine for a new preview, while Recompute re-runs matching and
 * planning on the preview already held and keeps the user's ticks. Both end in Fill, which
 * rebuilds every collection. Edits to drafts and variant groups are written to the profile's
 * NewProducts, saved, and shown again through Redraw and ShowDraft. Row change events keep
 * SelectedSummary and CanPublish current, and ContinueToPublish hands the ticked drafts and
 * picture fills to the preview.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.App.Views;
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Import;
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Store;
using System.Windows.Data;

namespace MiriTo.Sync.App.ViewModels;

// Everything for one run: the file, the shop, the matching and the
// website's catalogue are read once; the rows are classified once; the user
// sees the counts, works each kind in its own tab, then publishes.
public sealed partial class ReviewViewModel : ObservableObject
{
    /// <summary>
    /// Shared with the other screens: the profile, the current preview, the store connection and
    /// the caches live here, so a preview built or changed on this screen is what the publish
    /// screen sees.
    /// </summary>
    private readonly AppState _s;

    /// <summary>
    /// The four filtered views are set up before any loading, so Fill can populate the collections
    /// behind them.
    /// </summary>
    public ReviewViewModel(AppState s)
    {
        _s = s;
        ChangesView = CollectionViewSource.GetDefaultView(Changes);
        // Each filter joins the fields a row shows into one string and tests it with Match;
        // anything that is not the expected row type gives "", which passes only while the search
        // box is empty.
        ChangesView.Filter = o => Match(o is ChangeRow c ? $"{c.Code} {c.Sku} {c.Barcode} {c.Name} {c.Category} {c.Rule}" : "");
        NewItemsView = CollectionViewSource.GetDefaultView(NewItems);
        // A missing stock value counts as 0, so with HideZeroStock on, rows with no stock figure
        // are hidden too.
        NewItemsView.Filter = o => o is FileRow r
            && (!HideZeroStock || r.Row.Stock.GetValueOrDefault() > 0)
            && Match($"{r.Code} {r.Description} {r.SupplierCode} {r.Barcode} {r.Category} {r.CategoryChoice?.Path} {r.WebCategory}");
        NotMatchedView = CollectionViewSource.GetDefaultView(NotMatched);
        NotMatchedView.Filter = o => Match(o is WebRow w ? w.Sku + " " + w.Name : "");
        ImagesView = CollectionViewSource.GetDefaultView(ImageFills);
        // Image rows must pass both the HideVariants rule and the search text.
        ImagesView.Filter = o => o is ImageRow r && ImageShown(r) && Match($"{r.Code} {r.Sku} {r.Name}");

        // The prepare is started and not awaited, so the constructor returns at once; PrepareAsync
        // catches its own failures and shows them in Error.
        if (s.Preview is not null)
            Fill(s.Preview);
        else
            _ = PrepareAsync(Freshness.Cached);
    }

    /// <summary>
    /// A blank search passes every row; otherwise the trimmed text must appear anywhere in the row
    /// text, ignoring case, so "ab" matches "XAB-1 Cable".
    /// </summary>
    private bool Match(string text) =>
        string.IsNullOrWhiteSpace(Filter) || text.Contains(Filter.Trim(), StringComparison.OrdinalIgnoreCase);

    // ----- Data -----

    public ObservableCollection<ChangeRow> Changes { get; } = new();
    /// <summary>
    /// Planned changes flagged IsHeld; Fill puts them here instead of in Changes, and the Warnings
    /// tab counts them.
    /// </summary>
    public ObservableCollection<ChangeRow> Held { get; } = new();
    public ObservableCollection<FileRow> NewItems { get; } = new();
    public ObservableCollection<WebRow> NotMatched { get; } = new();
    /// <summary>
    /// Website products the plan reports as orphans, each carrying the planner's reason in its
    /// note.
    /// </summary>
    public ObservableCollection<WebRow> Orphans { get; } = new();
    public ObservableCollection<FileRow> Ignored { get; } = new();
    public ObservableCollection<FileRow> FileWarnings { get; } = new();
    public ObservableCollection<ImageRow> ImageFills { get; } = new();
    public ObservableCollection<SuggestionRow> Suggestions { get; } = new();
    /// <summary>
    /// ShowDraft falls back to the first brand option as "No brand", so a single option means there
    /// is no real brand to pick.
    /// </summary>
    public bool HasBrands => BrandOptions.Count > 1;

    /// <summary>
    /// Only these four tabs are filtered; Held, Orphans, Ignored and FileWarnings are not narrowed
    /// by the search box.
    /// </summary>
    public ICollectionView ChangesView { get; }
    public ICollectionView NewItemsView { get; }
    public ICollectionView NotMatchedView { get; }
    public ICollectionView ImagesView { get; }

    /// <summary>
    /// CanPublish reads Busy; PrepareAsync and WebActionAsync raise CanPublish themselves after
    /// they reset it.
    /// </summary>
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _header = "";
    // The tab's search box: narrows what the current tab shows.
    [ObservableProperty] private string _filter = "";
    /// <summary>
    /// Index of the open tab. SelectedSummary, RowsToAct and SetAll treat 0 as Changes, 1 as New, 4
    /// as Ignored and 6 as Images.
    /// </summary>
    [ObservableProperty] private int _tab;
    /// <summary>
    /// Set from RunHoldText by Fill and cleared when a prepare starts.
    /// </summary>
    [ObservableProperty] private string _runHold = "";
    /// <summary>
    /// Rebuilt by Fill. ShowDraft hands this same list to every draft row, and AddMissingParents
    /// reads parent chains from it.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CategoryOption> _categoryOptions = Array.Empty<CategoryOption>();
    /// <summary>
    /// Inputs for the act-on-ticked commands. Fill resets both bulk pickers to null after each
    /// rebuild.
    /// </summary>
    [ObservableProperty] private CategoryOption? _bulkCategory;
    [ObservableProperty] private IReadOnlyList<CategoryOption> _brandOptions = Array.Empty<CategoryOption>();
    [ObservableProperty] private CategoryOption? _bulkBrand;
    [ObservableProperty] private string _bulkPrice = "";
    [ObservableProperty] private string _bulkNote = "";
    /// <summary>
    /// The website product picked on the Not matched tab; changing it or LinkSearch rebuilds
    /// Suggestions.
    /// </summary>
    [ObservableProperty] private WebRow? _selectedWeb;
    [ObservableProperty] private string _linkSearch = "";
    [ObservableProperty] private SuggestionRow? _selectedSuggestion;

    /// <summary>
    /// One search box serves every tab, so all four views are refreshed together.
    /// </summary>
    partial void OnFilterChanged(string value)
    {
        ChangesView.Refresh();
        NewItemsView.Refresh();
        NotMatchedView.Refresh();
        ImagesView.Refresh();
    }

    /// <summary>
    /// SelectedSummary's wording depends on the tab, so the binding must re-read it.
    /// </summary>
    partial void OnTabChanged(int value) => OnPropertyChanged(nameof(SelectedSummary));

    partial void OnSelectedWebChanged(WebRow? value) => BuildSuggestions();

    partial void OnLinkSearchChanged(string value) => BuildSuggestions();

    /// <summary>
    /// Kept in AppState, not on this object, so the choice survives the screen being rebuilt.
    /// </summary>
    public bool HideZeroStock
    {
        get => _s.HideZeroStock;
        set
        {
            // Setting the same value does nothing, which avoids a pointless refresh.
            if (_s.HideZeroStock == value) return;
            _s.HideZeroStock = value;
            // Rows hidden by the filter must not stay ticked.
            if (value)
                foreach (var row in NewItems.Where(r => r.Ticked && r.Row.Stock.GetValueOrDefault() <= 0))
                    row.Ticked = false;
            // TabNew is raised as well, because its count switches between "total" and "in
            // stock/total".
            OnPropertyChanged();
            NewItemsView.Refresh();
            OnPropertyChanged(nameof(TabNew));
        }
    }

    /// <summary>
    /// Column heading for the file's price, taken from the profile's name for the Price1 column;
    /// falls back to the localized "Col.Price" when there is no profile or no name.
    /// </summary>
    public string FilePriceName => _s.Profile?.PriceName(ColumnRole.Price1) ?? Loc.I["Col.Price"];

    // The tab names carry their counts.
    public string TabChanges => $"{Loc.I["Review.Changes"]}  {Changes.Count}";
    /// <summary>
    /// With 10 new rows of which 3 have no stock, the tab reads "New  7/10" while the filter is on
    /// and "New  10" while it is off.
    /// </summary>
    public string TabNew
    {
        get
        {
            // With the zero-stock filter on, show the count of rows in stock
            // next to the total so the hidden rows are not a mystery.
            if (!HideZeroStock) return $"{Loc.I["Review.New"]}  {NewItems.Count}";
            var inStock = NewItems.Count(r => r.Row.Stock.GetValueOrDefault() > 0);
            return $"{Loc.I["Review.New"]}  {inStock}/{NewItems.Count}";
        }
    }
    public string TabNotMatched => $"{Loc.I["Review.NotMatched"]}  {NotMatched.Count}";
    public string TabOrphans => $"{Loc.I["Review.Orphans"]}  {Orphans.Count}";
    public string TabIgnored => $"{Loc.I["Review.Ignored"]}  {Ignored.Count}";
    /// <summary>
    /// Held changes and file warnings share one tab, so both counts are added.
    /// </summary>
    public string TabWarnings => $"{Loc.I["Review.Warnings"]}  {Held.Count + FileWarnings.Count}";
    /// <summary>
    /// Shows "shown/total" only while variations are hidden; otherwise it shows a plain total.
    /// </summary>
    public string TabImages
    {
        get
        {
            var shown = ImageFills.Count(ImageShown);
            return HideVariants
                ? $"{Loc.I["Review.Images"]}  {shown}/{ImageFills.Count}"
                : $"{Loc.I["Review.Images"]}  {ImageFills.Count}";
        }
    }

    // Shown image rows that have at least one picture to use.
    public int ImagesWithPictures => ImageFills.Where(ImageShown).Count(r => r.HasPictures);

    // With variations hidden, only the other rows are shown.
    private bool ImageShown(ImageRow r) => !HideVariants || r.Fill.Item.Type != "variation";

    /// <summary>
    /// Stored in the profile's image settings and saved at once. With no profile it reads false and
    /// ignores writes.
    /// </summary>
    public bool HideVariants
    {
        get => _s.Profile?.Images.HideVariants ?? false;
        set
        {
            var p = _s.Profile;
            if (p is null || p.Images.HideVariants == value) return;
            p.Images.HideVariants = value;
            _s.SaveProfile();
            // Hidden rows must not stay ticked.
            if (value)
                foreach (var r in ImageFills.Where(r => r.Selected && !ImageShown(r)))
                    r.Selected = false;
            // ImagesHelp and SelectedSummary both count only shown rows, and CanPublish depends on
            // the unticked rows, so all of them are raised.
            OnPropertyChanged();
            ImagesView.Refresh();
            foreach (var n in new[] { nameof(TabImages), nameof(ImagesHelp), nameof(SelectedSummary), nameof(CanPublish) })
                OnPropertyChanged(n);
        }
    }

    // The tab only appears when the shop can take pictures, filling them is
    // switched on, and there is somewhere to look: the pictures folder or the
    // Images column.
    public bool ShowImagesTab => _s.Preview is { StoreTakesImages: true }
        && _s.Profile is { Images.FillMissing: true } p
        && (p.Images.Folder.Length > 0 || p.Col(ColumnRole.ImageLink) is not null);

    /// <summary>
    /// Names where pictures are looked for: the folder, with its file count from the cached scan,
    /// or else the Images column. When any row is shown, it adds how many shown rows have a
    /// picture.
    /// </summary>
    public string ImagesHelp
    {
        get
        {
            var p = _s.Profile;
            var where = p is not null && p.Images.Folder.Length > 0
                ? Loc.F("Review.ImagesHelp", p.Images.Folder, _s.Pictures(false).FileCount)
                : Loc.I["Review.ImagesHelpLinks"];
            return where + (ImageFills.Any(ImageShown)
                ? "  " + Loc.F("Review.ImagesFound", ImagesWithPictures, ImageFills.Count(ImageShown))
                : "");
        }
    }

    /// <summary>
    /// Ticks on held changes count too, so a held change can still be published if the user ticks
    /// it.
    /// </summary>
    public int SelectedCount => Changes.Count(c => c.Selected) + Held.Count(c => c.Selected);
    /// <summary>
    /// On the New tab, the summary counts only ticked rows that can be created, and says the shop's
    /// plugin is too old when drafts cannot be made. Tabs other than 1, 4 and 6 report selected
    /// changes and how many held ones stay unticked.
    /// </summary>
    public string SelectedSummary => Tab switch
    {
        1 when _s.Preview is { StoreCanCreateDrafts: false } => Loc.I["Review.PluginTooOld"],
        1 => Loc.F("Review.DraftsSummary", NewItems.Count(r => r.Ticked && r.CanCreate)),
        4 => Loc.F("Review.TickedSummary", Ignored.Count(r => r.Ticked)),
        6 => Loc.F("Review.ImagesSummary", ImageFills.Count(r => r.Selected)),
        _ => Loc.F("Review.SelectedSummary", SelectedCount, Held.Count(c => !c.Selected)),
    };

    // Ticking one row of a variant group ticks the rest of the group.
    private bool _tickingGroup;
    /// <summary>
    /// Activated compares this against AppState's preview to tell whether another screen replaced
    /// it.
    /// </summary>
    private Preview? _shown;       // the preview on screen right now
    /// <summary>
    /// Handles every watched FileRow change; only Ticked matters. A row with VariantText belongs to
    /// a variant group. The first profile group that holds its code, compared without case, decides
    /// the group, and every other New row in that group takes the same tick.
    /// </summary>
    private void OnTickChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(FileRow.Ticked)) return;
        // _tickingGroup stops the ticks set inside the loop from spreading the group again; those
        // nested changes still fall through to the summary updates below.
        if (!_tickingGroup
            && sender is FileRow r && r.VariantText.Length > 0
            && _s.Profile is { } p
            && p.NewProducts.Groups.FirstOrDefault(g => g.Members.Any(m =>
                m.Code.Equals(r.Code, StringComparison.OrdinalIgnoreCase))) is { } grp)
        {
            _tickingGroup = true;
            // The flag is reset in finally, so a setter that throws cannot leave group ticking
            // switched off for good.
            try
            {
                foreach (var other in NewItems.Where(x =>
                    !ReferenceEquals(x, r) && grp.Members.Any(m =>
                        m.Code.Equals(x.Code, StringComparison.OrdinalIgnoreCase))))
                    other.Ticked = r.Ticked;
            }
            finally { _tickingGroup = false; }
        }
        OnPropertyChanged(nameof(SelectedSummary));
        OnPropertyChanged(nameof(CanPublish));
    }

    /// <summary>
    /// Subscribes the row to OnTickChanged. Fill uses it for the New, Ignored and FileWarnings
    /// rows.
    /// </summary>
    private FileRow Watch(FileRow r)
    {
        r.PropertyChanged += OnTickChanged;
        return r;
    }

    // Which rows one act applies to. The "New" and "Ignored"
    // tabs work on everything ticked; when nothing is ticked there, and on the
    // other tabs, the highlighted rows are used.
    public IList? RowsToAct(IList? highlighted) => Tab switch
    {
        1 => NewItems.Where(r => r.Ticked).ToList(),
        4 => Ignored.Where(r => r.Ticked).ToList(),
        _ => new List<FileRow>(),
    } is { Count: > 0 } act ? act : highlighted;

    /// <summary>
    /// Publishing needs at least one thing to send: a ticked change, a ticked creatable draft, or a
    /// ticked picture fill.
    /// </summary>
    public bool CanPublish => !Busy &&
        (SelectedCount > 0 || NewItems.Any(r => r.Ticked && r.CanCreate) || ImageFills.Any(r => r.Selected));

    // ----- Loading -----

    [RelayCommand]
    public Task RefreshAsync()
    {
        // Pictures in a folder change while open; the only thing that finds
        // them is going back through the folder again.
        _s.Pictures(true);
        // Pictures(true) rescans the folder first, then a full prepare runs with
        // Freshness.Refresh.
        return PrepareAsync(Freshness.Refresh);
    }

    // Shown again after a trip to Settings: use what the last preview saw,
    // never re-fetch the whole website behind the user's back.
    public void Activated()
    {
        // With no preview yet, a cached prepare starts; with a different preview than the one
        // shown, it is filled in; with the same one, nothing happens and ticks and edits stay.
        if (_s.Preview is null) _ = PrepareAsync(Freshness.Cached);
        else if (!ReferenceEquals(_s.Preview, _shown)) Fill(_s.Preview);
    }

    /// <summary>
    /// Without a profile, nothing runs and Busy is never set.
    /// </summary>
    private async Task PrepareAsync(Freshness f)
    {
        if (_s.Profile is null) return;
        Busy = true;
        Error = "";
        RunHold = "";
        try
        {
            // The connection is disposed when the try block ends, whether the prepare succeeds or
            // fails.
            using var store = _s.Connect();
            // Engine progress messages go straight into Status. The cache and freshness decide how
            // much is fetched again.
            var p = await _s.Engine.PrepareAsync(_s.Profile, store, _s.ManualLinks,
                new Progress<string>(m => Status = m), cache: _s.Cache, freshness: f);
            // Only Refresh passes through as Refresh; anything else loads the lists as Cached.
            // This runs before Fill, so lists that Fill reads from AppState are current.
            await _s.LoadListsAsync(store, f == Freshness.Refresh ? Freshness.Refresh : Freshness.Cached);
            // The preview is replaced only after everything succeeded; on an exception the
            // previous preview and its rows stay on screen.
            _s.Preview = p;
            Fill(p);
        }
        catch (HeaderChangedException e)
        {
            // The message is followed by each detail on its own bulleted line.
            Error = e.Message + "\n• " + string.Join("\n• ", e.Details);
        }
        catch (Exception e) { Error = e.Message; }
        finally
        {
            // Runs on success and failure alike, so the screen never stays busy.
            Busy = false;
            Status = "";
            OnPropertyChanged(nameof(CanPublish));
        }
    }

    // ----- Reclassifying -----

    // After changing what is ignored or what a row was linked to.
    private void Recompute()
    {
        // Nothing is fetched here. Matching runs again over the file rows already held, against
        // the held catalogue with the current manual links and ignores, and the plan is rebuilt
        // from the held file, store and orders.
        if (_s.Preview is not { } p || _s.Profile is not { } profile) return;
        var matches = Matcher.Match(profile, p.File.Rows,
            store: p.Catalogue, manualLinks: _s.ManualLinks);
        var plan = ChangePlanner.Build(profile, p.File, matches, p.Store, p.Orders);

        // Keep the ticks the user already made: resetting them after every
        // small edit made a big list useless.
        var wasTicked = p.Plan.Changes.GroupBy(c => (c.Item.Id, c.Row.Code))
            .ToDictionary(g => g.Key, g => g.First().Selected);
        foreach (var c in plan.Changes)
            if (wasTicked.TryGetValue((c.Item.Id, c.Row.Code), out var t)) c.Selected = t;
        // Codes are collected from both New and Ignored, ignoring case, because an ignore or
        // unignore can move a row from one tab to the other.
        var ticked = NewItems.Concat(Ignored).Where(r => r.Ticked).Select(r => r.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Picture ticks are keyed by product id, since image rows are rebuilt from scratch by
        // Fill.
        var pictures = ImageFills.Where(r => r.Selected).Select(r => r.Fill.Item.Id).ToHashSet();
        // The new preview takes the new matches and plan, plus the file, store, catalogue, orders,
        // build time and cache flag of the old one.
        _s.Preview = new Preview
        {
            Profile = profile, File = p.File, Store = p.Store,
            Catalogue = p.Catalogue, Matches = matches, Plan = plan,
            BuiltAt = p.BuiltAt, Orders = p.Orders, OrdersSubtracted = p.OrdersSubtracted, FromCache = p.FromCache,
        };
        Fill(_s.Preview);
        // Setting Ticked fires OnTickChanged, so restored ticks spread to their variant groups
        // again.
        foreach (var r in NewItems.Concat(Ignored).Where(r => ticked.Contains(r.Code))) r.Ticked = true;
        // Fill() wiped the picture ticks: put them back, like the product ticks above.
        foreach (var r in ImageFills.Where(r => pictures.Contains(r.Fill.Item.Id))) r.Selected = true;
    }

    // Says why the run is held back, with the numbers it was held for.
    public static string RunHoldText(Plan p) => p.RunHold is null
        ? ""
        : Loc.F("Review.RunHoldItems", p.RunHoldItems, p.RunHoldOf, p.RunHoldPrices, p.RunHoldOutOfStock);

    /// <summary>
    /// Rebuilds every tab from the given preview. Order matters: category and brand options are set
    /// before drafts are built, because ShowDraft and AddMissingParents read them.
    /// </summary>
    private void Fill(Preview p)
    {
        _shown = p;
        // The old rows must stop reporting to this screen before they go.
        foreach (var c in Changes) c.PropertyChanged -= OnRowChanged;
        foreach (var c in Held) c.PropertyChanged -= OnRowChanged;
        foreach (var c in ImageFills) c.PropertyChanged -= OnRowChanged;
        // Row handlers for Changes, Held and ImageFills are dropped before these clears.
        Changes.Clear(); Held.Clear(); NewItems.Clear();
        NotMatched.Clear(); Orphans.Clear();
        Ignored.Clear(); FileWarnings.Clear(); ImageFills.Clear();
        // Checked once per run, not once per row: the pictures folder is a
        // directory walk.
        var have = _s.Pictures(false);

        // Each planned change goes to exactly one of Held or Changes, and its Selected changes
        // update the summary.
        foreach (var c in p.Plan.Changes)
        {
            var row = new ChangeRow(c);
            row.PropertyChanged += OnRowChanged;
            (c.IsHeld ? Held : Changes).Add(row);
        }
        // Choosing a category for a new product needs the store's list -- fetched
        // at connect. Until then, offer the names already known.
        CategoryOptions = _s.Categories.Count > 0
            ? CategoryOption.Build(_s.Categories)
            : new[] { new CategoryOption(0, Loc.I["NewProducts.NoCategory"]) }
                .Concat(_s.CategoryNames.Select(kv => new CategoryOption(kv.Key, kv.Value)).OrderBy(o => o.Path))
                .ToList();
        // Bulk picks from the previous rebuild would point at option objects that no longer exist,
        // so they are cleared.
        BulkCategory = null;
        BrandOptions = _s.BrandOptions();
        BulkBrand = null;
        OnPropertyChanged(nameof(HasBrands));

        // Widens the stored category choices before the drafts below are planned, so the drafts
        // already carry the parent categories.
        AddMissingParents(p.Profile);
        // Drafts are keyed by file code; if one code appears twice, only the first draft is used.
        var drafts = DraftPlanner.Plan(p.Profile, p.Plan.NewItems.Select(n => n.Row),
                                       p.Catalogue, p.CategorySuggestions, p.Store.PriceDecimals,
                                       p.BrandSuggestions)
            .GroupBy(d => d.Row.Code).ToDictionary(g => g.Key, g => g.First());
        foreach (var n in p.Plan.NewItems)
        {
            // CanCreate follows the store's ability to make drafts. Setting Edited marks the row
            // as an editable draft, which is what TickedNew looks for.
            var row =
                new FileRow(n.Row)
                { CanCreate = p.StoreCanCreateDrafts, Edited = OnDraftEdited };
            // A row the planner gave no draft keeps its plain file values.
            if (drafts.TryGetValue(n.Row.Code, out var d))
            {
                // Photos shows the number of pictures found for the row, or stays blank when there
                // are none; the tooltip lists their names.
                var found = have.Find(n.Row, d.Sku);
                row.Photos = found.Count == 0 ? "" : found.Count.ToString(CultureInfo.CurrentCulture);
                row.PhotosTip = string.Join("\n", found.Select(f => f.Name));
                ShowDraft(row, d);
                // A draft blocked for a reason mentioning the website cannot be created; the note
                // names the SKU that is taken.
                if (d.Blocked is { } why && why.Contains("website"))
                {
                    row.CanCreate = false;
                    row.Note = Loc.F("Review.SkuTaken", d.Sku);
                }
            }
            NewItems.Add(Watch(row));
        }
        // Ambiguous rows also go to the New tab, with the candidate SKUs listed. They get no draft
        // and no Edited callback, so bulk edits pass them by.
        foreach (var row in p.Plan.Ambiguous)
            NewItems.Add(Watch(new FileRow(row.Row,
                Loc.I["Review.Ambiguous"] + ": " + string.Join(", ", row.Candidates.Select(c => c.Sku)))));
        foreach (var item in p.Plan.Unlinked) NotMatched.Add(new WebRow(item));
        foreach (var (item, why) in p.Plan.Orphans)
            Orphans.Add(new WebRow(item, Loc.F("Review.OrphanNote", why)));

        foreach (var row in p.Plan.IgnoredRows)
            Ignored.Add(Watch(new FileRow(row)));

        // Image rows come from three sources: the planner's fills, matched products with no image,
        // and variable parents with no image. Ignored product ids are left out of each. listed.Add
        // returns false for an id already taken, so each product appears once, under the first
        // source that names it.
        if (ShowImagesTab)
        {
            // The pictures the planner found come first.
            var fills = ImagePlanner.Missing(p.Matches.Matched, p.Catalogue, have)
                .Where(f => !p.Profile.IgnoredProductIds.Contains(f.Item.Id)).ToList();
            // Listed once per product: a product is taken by the first list
            // that names it.
            var listed = fills.Select(f => f.Item.Id).ToHashSet();
            // Decides which reason text goes with a row that has no picture: nothing in the
            // folder, or nothing in the Images column.
            var byFolder = p.Profile.Images.Folder.Length > 0;
            // Matched products with no picture and nothing found for them.
            var photoless = p.Matches.Matched
                .Where(m => m.Item is { HasNoImage: true } i
                    && !p.Profile.IgnoredProductIds.Contains(i.Id) && listed.Add(i.Id))
                .Select(m => (f: new ImageFill { Item = m.Item!, Code = m.Row.Code, Sources = new() },
                              why: byFolder
                                  ? Loc.F("Images.NoneFound", string.IsNullOrWhiteSpace(m.Row.Code)
                                        ? m.Item!.Sku : m.Row.Code)
                                  : Loc.I["Images.NoneInColumn"]))
                .OrderBy(x => x.f.Code, StringComparer.OrdinalIgnoreCase);
            // A parent's picture is drawn on its variations' pages.
            // Without a SKU of its own, it is named after a matched variation.
            var variantCode = p.Matches.Matched.Where(m => m.Item is { Type: "variation" })
                .GroupBy(m => m.Item!.ParentId).ToDictionary(g => g.Key, g => g.First().Row.Code);
            // Parents appear only when variable, imageless, with a matched variation, and not
            // ignored. Without a folder, the reason is the column text; with a SKU, it is
            // NoneFound with that SKU; with a blank SKU, it is ParentNone naming the variation's
            // code.
            var parents = p.Catalogue
                .Where(i => i.Type == "variable" && i.HasNoImage && variantCode.ContainsKey(i.Id)
                    && !p.Profile.IgnoredProductIds.Contains(i.Id) && listed.Add(i.Id))
                .Select(i => (f: new ImageFill { Item = i, Code = i.Sku, Sources = new() },
                              why: !byFolder ? Loc.I["Images.NoneInColumn"]
                                   : i.Sku.Trim().Length > 0
                                       ? Loc.F("Images.NoneFound", i.Sku.Trim())
                                       : Loc.F("Images.ParentNone", variantCode[i.Id])))
                .OrderBy(x => x.f.Item.Name, StringComparer.OrdinalIgnoreCase);
            // Final order: planner fills as they came, with an empty reason, then photoless
            // products by code, then parents by name.
            foreach (var (f, why) in fills.Select(fill => (fill, ""))
                         .Concat(photoless.Select(x => (x.f, x.why)))
                         .Concat(parents.Select(x => (x.f, x.why))))
            {
                var row = new ImageRow(f, why);
                row.PropertyChanged += OnRowChanged;
                ImageFills.Add(row);
            }
        }

        // Each warning is tied to its file row by row number. When no row has that number, a bare
        // row holding only the code stands in, so the warning is still listed.
        foreach (var w in p.Plan.FileWarnings)
            FileWarnings.Add(Watch(new FileRow(
                p.File.Rows.FirstOrDefault(r => r.RowNumber == w.RowNumber)
                    ?? new SourceRow { Code = w.Code },
                $"Row {w.RowNumber}: {w.Message}")));

        // RunHoldText gives an empty string when the plan is not held.
        RunHold = RunHoldText(p.Plan);
        // A printed list or a copied file gets checked long after it is made;
        // say how old it is before anything gets written from it.
        var age = DateTimeOffset.Now - p.File.Modified.ToLocalTime();
        Header = Loc.F("Review.Header", p.File.FileName, p.File.Modified.ToLocalTime().ToString("g"),
            p.File.Rows.Count, p.Catalogue.Count, p.BuiltAt.ToLocalTime().ToString("t"))
            + (age > TimeSpan.FromHours(24)
                ? "  ·  " + Loc.F("Review.FileOld", (int)age.TotalHours) : "")
            + (p.Plan.Unchanged > 0 ? "  ·  " + Loc.F("Review.Unchanged", p.Plan.Unchanged) : "");
        // Every count and flag that Fill may have changed is raised in one pass.
        foreach (var n in new[] { nameof(TabChanges), nameof(TabNew), nameof(TabNotMatched), nameof(TabOrphans), nameof(TabIgnored), nameof(TabWarnings),
            nameof(TabImages), nameof(ShowImagesTab), nameof(ImagesHelp), nameof(HideVariants), nameof(SelectedSummary), nameof(CanPublish) })
            OnPropertyChanged(n);
        // The image rows may be hidden by HideVariants, so the view is refreshed after the adds.
        ImagesView.Refresh();
    }

    // Every draft goes through here -- the preview, a category or brand edit,
    // a Rebuild -- so the picker choosing the category always agrees with
    // the name.
    private void ShowDraft(FileRow row, PlannedDraft d)
    {
        row.Quiet = true; // these lines write the row's own choices back out
        try
        {
            // Each row gets the current option list, so its picker can hold the choice made below.
            row.Options = CategoryOptions;
            // A suggestion keeps its Id, even when the profile's map still
            // holds its old spelling -- the review must show the
            // category the product will actually be put into.
            var main = d.CategoryIds.FirstOrDefault();
            // Deepest picks the deepest of the draft's categories found among the options. Failing
            // that, an option is built from the known name, or from "#" and the id, e.g. "#42".
            row.CategoryChoice = CategoryOption.Deepest(CategoryOptions, d.CategoryIds)
                ?? new CategoryOption(main,
                    _s.CategoryNames.TryGetValue(main, out var n) ? n : "#" + main);
            // Every category is named the same way, joined with " + "; the tooltip is set only
            // when there is more than one.
            var names = d.CategoryIds.Select(i => _s.CategoryNames.TryGetValue(i, out var n) ? n : "#" + i).ToList();
            row.WebCategory = string.Join(" + ", names);
            row.CategoryTip = names.Count > 1 ? string.Join(" + ", names) : "";
            row.DraftPrice = d.Price ?? "";
            // The ByHand flags are true when the value came from the row's own stored override,
            // marked "item" by the planner.
            row.PriceByHand = d.PriceFrom == "item";
            // Stays empty outside a group, which OnTickChanged relies on. Inside a new group it
            // reads e.g. "Red · Shirt"; when the row is added to an existing product, the AddsTo
            // text is used.
            row.VariantText = d.Group is null ? "" :
                d.Group.AddsToExisting ? Loc.F("Review.AddsTo", d.VariantValue, d.Group.Name)
                                       : d.VariantValue + " · " + d.Group.Name;
            row.CategoryByHand = d.CategoryFrom == "item";
            row.BrandOptions = BrandOptions;
            // Without a brand id, brandId is 0; when no option has the id, the first option, "No
            // brand", is chosen.
            var brandId = d.BrandIds.FirstOrDefault();
            row.BrandChoice = BrandOptions.FirstOrDefault(o => o.Id == brandId)
                ?? BrandOptions.FirstOrDefault(); // "No brand" when none fits
            row.BrandByHand = d.BrandFrom == "item";
        }
        finally { row.Quiet = false; }
    }

    // Recomputes the given rows as typed (category and price), without reading
    // the file or the website, and without disturbing the other rows.
    private void Redraw(IEnumerable<FileRow> rows)
    {
        // Redraw recomputes only the given rows. It pairs drafts[i] with list[i], so it takes the
        // planner's result in input order, one draft per row.
        if (_s.Preview is not { } p) return;
        var list = rows.ToList();
        var drafts = DraftPlanner.Plan(p.Profile, list.Select(r => r.Row), p.Catalogue,
                                       p.CategorySuggestions, p.Store.PriceDecimals,
                                       p.BrandSuggestions);
        for (int i = 0; i < list.Count; i++)
            ShowDraft(list[i], drafts[i]);
    }

    // ----- Editing drafts -----

    // Stores one row's own choices in the profile; false when the price cannot be read.
    private bool Remember(FileRow r, CategoryOption? category, string? price, CategoryOption? brand = null)
    {
        // The row's existing override is reused, so setting one kind of choice leaves the others
        // in place.
        var items = _s.Profile!.NewProducts.Items;
        items.TryGetValue(r.Code, out var o);
        o ??= new DraftOverride();
        // A brand with id 0 is "no brand" and is stored as an empty list, not as a missing value.
        if (brand is not null)
            o.BrandIds = brand.Id != 0 ? new List<long> { brand.Id } : new List<long>();
        // The category is expanded to its parents when the profile asks for parent categories.
        if (category is not null)
            o.CategoryIds = category.Ids(_s.Profile.NewProducts.AddParentCategories);
        // A blank price clears the override; text that parses to a number above 0 is stored;
        // anything else returns false.
        if (price is not null)
        {
            var text = price.Trim();
            if (text.Length == 0)
                o.Price = null;
            else if (Norm.ParsePrice(text) is { } value && value > 0)
                o.Price = value;
            else
                return false;
        }
        // An override left with nothing in it is removed, so the profile keeps entries only for
        // rows with real choices.
        if (o.IsEmpty) items.Remove(r.Code);
        else items[r.Code] = o;
        return true;
    }

    /// <summary>
    /// "what" picks which edited value is stored: "cat", "price" or "brand". With a bad price, the
    /// profile is not saved, and the redraw puts the planner's price back in place of the typed
    /// text.
    /// </summary>
    private void OnDraftEdited(FileRow r, string what)
    {
        if (_s.Profile is null) return;
        Error = "";
        if (!Remember(r, what == "cat" ? r.CategoryChoice : null,
                         what == "price" ? r.DraftPrice : null,
                         what == "brand" ? r.BrandChoice : null))
            Error = Loc.F("Review.BadPrice", r.DraftPrice, r.Code);
        else
            _s.SaveProfile();
        Redraw(new[] { r });
    }

    // The ticked new products that can be edited; null (and a hint) when none are.
    private List<FileRow>? TickedNew()
    {
        // Only rows with an Edited callback are drafts. Ambiguous rows and rows in other tabs are
        // left out even when ticked.
        var rows = NewItems.Where(r => r.Ticked && r.Edited != null).ToList();
        if (rows.Count == 0)
        {
            Error = Loc.I["Review.TickFirst"];
            return null;
        }
        Error = "";
        return rows;
    }

    [RelayCommand]
    private void SetBrandForTicked()
    {
        // Nothing happens until a brand is chosen in the bulk picker and at least one draft is
        // ticked.
        if (_s.Profile is null || BulkBrand is null || TickedNew() is not { } rows) return;
        foreach (var r in rows) Remember(r, null, null, BulkBrand);
        _s.SaveProfile();
        Redraw(rows);
        Done(rows);
    }

    [RelayCommand]
    private void SetCategoryForTicked()
    {
        if (_s.Profile is null || BulkCategory is null || TickedNew() is not { } rows) return;
        foreach (var r in rows) Remember(r, BulkCategory, null);
        _s.SaveProfile();
        Redraw(rows);
        Done(rows);
    }

    [RelayCommand]
    private void SetPriceForTicked()
    {
        if (_s.Profile is null || TickedNew() is not { } rows) return;
        // The price is checked once, before any row is touched, so a bad value leaves every row
        // unchanged.
        if (Norm.ParsePrice(BulkPrice) is not { } price || price <= 0)
        {
            Error = Loc.F("Review.BadPrice", BulkPrice, "");
            return;
        }
        foreach (var r in rows) Remember(r, null, BulkPrice);
        _s.SaveProfile();
        Redraw(rows);
        Done(rows);
    }

    /// <summary>
    /// Unticking also goes through OnTickChanged, and the note reports how many rows were edited.
    /// </summary>
    private void Done(List<FileRow> rows)
    {
        foreach (var r in rows) r.Ticked = false;
        BulkNote = Loc.F("Review.EditedTicked", rows.Count);
    }

    // With parent categories switched on, widen every stored choice to its
    // whole chain of parents.
    private void AddMissingParents(Profile profile)
    {
        // Runs only with the parent-categories option on and the store's category list loaded,
        // since the chains come from those options; option 0, "no category", has no chain.
        if (!profile.NewProducts.AddParentCategories || _s.Categories.Count == 0) return;
        var chains = CategoryOptions.Where(o => o.Id != 0).ToDictionary(o => o.Id, o => o.Chain);

        // Returns the widened list, or null when nothing was added. With a chain of {1,3,7}, [7]
        // becomes [1,3,7]; [1,3,7] expands to the same three ids and gives null.
        List<long>? Widen(List<long> ids)
        {
            var all = ids.SelectMany(id => chains.TryGetValue(id, out var chain) && chain.Count > 0
                    ? chain : new[] { id })
                .Distinct().ToList();
            return all.Count != ids.Count ? all : null;
        }

        var changed = false;
        foreach (var o in profile.NewProducts.Items.Values)
        {
            if (o.CategoryIds is { Count: > 0 } ids && Widen(ids) is { } wider)
            {
                o.CategoryIds = wider;
                changed = true;
            }
        }
        // The keys are copied first, because the map's values are replaced inside the loop.
        foreach (var key in profile.NewProducts.CategoryMap.Keys.ToList())
        {
            if (Widen(profile.NewProducts.CategoryMap[key]) is { } wider)
            {
                profile.NewProducts.CategoryMap[key] = wider;
                changed = true;
            }
        }
        // Saves only when something was widened and the profile is still the one in use.
        if (changed && ReferenceEquals(profile, _s.Profile))
            _s.SaveProfile();
    }

    // ----- Variants -----

    private static string DraftName(NewProductRules np, FileRow r) =>
        np.TitleCaseNames ? Norm.TitleCase(r.Description) : r.Description.Trim();

    /// <summary>
    /// Each line takes the member's value from the old group when the code is there, ignoring case,
    /// and otherwise the suggested value at the same index.
    /// </summary>
    private static List<VariantsDialog.Line> VariantLines(List<FileRow> rows, VariantGroup? old, List<string> values) =>
        rows.Select((r, i) => new VariantsDialog.Line
        {
            Code = r.Code,
            Description = r.Description,
            Value = old?.Members.FirstOrDefault(m => m.Code.Equals(r.Code, StringComparison.OrdinalIgnoreCase))?.Value
                    ?? values[i],
        }).ToList();

    [RelayCommand]
    private void MakeVariants()
    {
        // Needs at least one ticked draft; the row count is then checked against the group limits.
        if (_s.Profile is null || TickedNew() is not { } rows) return;
        // Fewer than 2 or more than 50 ticked rows gives the same NeedTwo message.
        if (rows.Count < 2 || rows.Count > 50)
        {
            Error = Loc.I["Review.NeedTwo"];
            return;
        }
        var np = _s.Profile.NewProducts;
        var (name, values) = VariantNaming.Suggest(
            rows.Select(r => DraftName(np, r)).ToList(),
            rows.Select(r => r.Code).ToList());
        // An existing group counts as the old one only when it holds every ticked code.
        var old = np.Groups.FirstOrDefault(g => rows.All(r => g.Members.Any(m =>
            m.Code.Equals(r.Code, StringComparison.OrdinalIgnoreCase))));
        var attributes = _s.Attributes;
        // An old group with an attribute id keeps that attribute. An old group without one gets
        // none, and its attribute text goes to the dialog instead. With no old group, the best
        // match for the values is tried, then an attribute named "Size".
        var attribute = old is { AttributeId: > 0 }
            ? attributes.FirstOrDefault(a => a.Id == old.AttributeId)
            : old is not null
                ? null
                : AttributeMatcher.Best(attributes, values)
                  ?? attributes.FirstOrDefault(a => a.Name.Equals("Size", StringComparison.OrdinalIgnoreCase));
        var lines = VariantLines(rows, old, values);
        var group = VariantsDialog.Ask(old?.Name ?? name, attributes, attribute?.Id ?? 0,
            old is { AttributeId: 0 } ? old.Attribute : "Size", lines);
        // A null group means the dialog was cancelled; nothing is changed.
        if (group is null) return;
        // The ticked codes leave every other group first, so no code belongs to two groups.
        RemoveFromGroups(np, rows.Select(r => r.Code));
        np.Groups.Add(group);
        _s.SaveProfile();
        // Every draft is redrawn, not just the ticked ones, because removing codes can dissolve
        // another group and change its rows' variant text.
        Redraw(NewItems.Where(r => r.Edited != null));
        Done(rows);
        // The group is still saved when the shop cannot create variants; only a warning is shown.
        if (_s.Preview is { StoreCanCreateVariants: false })
            Error = Loc.I["Review.VariantsNeedPlugin"];
    }

    [RelayCommand]
    private void SplitVariants()
    {
        // Removes the ticked codes from their groups. Groups left too small are dropped by
        // RemoveFromGroups.
        if (_s.Profile is null || TickedNew() is not { } rows) return;
        RemoveFromGroups(_s.Profile.NewProducts, rows.Select(r => r.Code));
        _s.SaveProfile();
        Redraw(NewItems.Where(r => r.Edited != null));
        Done(rows);
    }

    [RelayCommand]
    private void AddToExisting()
    {
        if (_s.Profile is null || _s.Preview is null || TickedNew() is not { } rows) return;
        // One row is allowed here, but more than 50 is refused with the same message as
        // MakeVariants.
        if (rows.Count > 50)
        {
            Error = Loc.I["Review.NeedTwo"];
            return;
        }
        // The store must list the "add_variations" capability before the dialog opens.
        if (!_s.Preview.Store.Capabilities.Contains("add_variations"))
        {
            Error = Loc.I["Review.AddToNeedsPlugin"];
            return;
        }
        var np = _s.Profile.NewProducts;
        var names = rows.Select(r => DraftName(np, r)).ToList();
        string? name;
        List<string> values;
        // A single row has nothing to compare, so it keeps its own name and an empty value.
        if (rows.Count <= 1)
        {
            name = names[0];
            values = new List<string> { "" };
        }
        else
        {
            (name, values) = VariantNaming.Suggest(names, rows.Select(r => r.Code).ToList());
        }
        // Only groups that add to an existing product and hold every ticked code count as the old
        // one.
        var old = np.Groups.FirstOrDefault(g => g.AddsToExisting && rows.All(r => g.Members.Any(m =>
            m.Code.Equals(r.Code, StringComparison.OrdinalIgnoreCase))));
        var lines = VariantLines(rows, old, values);
        // The dialog's starting title is the old group's name, or the first two words of the
        // suggested name, so "Blue Cotton Shirt" gives "Blue Cotton".
        var title = old?.Name
            ?? string.Join(" ", (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2));
        var group = AddToProductDialog.Ask(_s.Preview.Catalogue, _s.Attributes, lines, title);
        if (group is null) return;
        RemoveFromGroups(np, rows.Select(r => r.Code));
        np.Groups.Add(group);
        _s.SaveProfile();
        Redraw(NewItems.Where(r => r.Edited != null));
        Done(rows);
    }

    /// <summary>
    /// Codes are compared without case. Groups left below their minimum are removed: one member for
    /// adding to an existing product, two for a new group. A three-member new group that loses two
    /// is dropped.
    /// </summary>
    private static void RemoveFromGroups(NewProductRules np, IEnumerable<string> codes)
    {
        var set = codes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var g in np.Groups)
            g.Members.RemoveAll(m => set.Contains(m.Code));
        np.Groups.RemoveAll(g => g.Members.Count < (g.AddsToExisting ? 1 : 2));
    }

    [RelayCommand]
    private void ClearEditsForTicked()
    {
        // Only the rows' own overrides are removed; their variant group memberships stay.
        if (_s.Profile is null || TickedNew() is not { } rows) return;
        foreach (var r in rows) _s.Profile.NewProducts.Items.Remove(r.Code);
        _s.SaveProfile();
        Redraw(rows);
        Done(rows);
    }

    // ----- Selecting -----

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Selected matters, from change rows and image rows alike.
        if (e.PropertyName == nameof(ChangeRow.Selected))
        {
            OnPropertyChanged(nameof(SelectedSummary));
            OnPropertyChanged(nameof(CanPublish));
        }
    }

    [RelayCommand]
    private void SelectAll() => SetAll(true);

    [RelayCommand]
    private void SelectNone() => SetAll(false);

    // Works on what the current tab shows.
    private void SetAll(bool on)
    {
        switch (Tab)
        {
            case 0:
                foreach (var c in ChangesView.Cast<ChangeRow>()) c.Selected = on;
                break;
            case 1:
                foreach (var r in NewItemsView.Cast<FileRow>()) r.Ticked = on;
                break;
            case 4:
                foreach (var r in Ignored) r.Ticked = on;
                break;
            case 6:
                foreach (var r in ImagesView.Cast<ImageRow>()) r.Selected = on;
                break;
        }
    }

    // ----- Ignoring and linking -----

    [RelayCommand]
    private void IgnoreRows(IList? rows)
    {
        // Rows from the file side are ignored by code, rows for website products by product id;
        // then the profile is saved and everything is reclassified.
        if (_s.Profile is null || rows is null || rows.Count == 0) return;
        foreach (var o in rows.Cast<object>().ToList())
        {
            switch (o)
            {
                case ChangeRow c: _s.Profile.IgnoredCodes.Add(c.Code); break;
                case FileRow f: _s.Profile.IgnoredCodes.Add(f.Code); break;
                case WebRow w: _s.Profile.IgnoredProductIds.Add(w.Id); break;
                case ImageRow i: _s.Profile.IgnoredProductIds.Add(i.Fill.Item.Id); break;
            }
        }
        _s.SaveProfile();
        Recompute();
    }

    [RelayCommand]
    private void Unignore(IList? rows)
    {
        // Only file rows are handled. Besides the code, the product the row matched is removed
        // from the ignored ids, so the pair shows up again.
        if (_s.Profile is null || rows is null) return;
        foreach (var r in rows.Cast<object>().OfType<FileRow>().ToList())
        {
            _s.Profile.IgnoredCodes.Remove(r.Code);
            if (_s.Preview?.Matches.Rows.FirstOrDefault(m => m.Row == r.Row)?.Item is { } item) _s.Profile.IgnoredProductIds.Remove(item.Id);
        }
        _s.SaveProfile();
        Recompute();
    }

    // File rows the selected website product could be linked to: the search
    // box's hits, or else the best guesses.
    private void BuildSuggestions()
    {
        // Candidates are the rows still planned as new or ambiguous.
        Suggestions.Clear();
        if (SelectedWeb is null || _s.Preview is null) return;
        var rows = _s.Preview.Plan.NewItems.Select(n => n.Row)
            .Concat(_s.Preview.Plan.Ambiguous.Select(a => a.Row)).ToList();
        IEnumerable<SuggestionRow> found;
        if (!string.IsNullOrWhiteSpace(LinkSearch))
        {
            // A search gives up to 50 rows whose code, supplier code, description or barcode
            // contain the text, ignoring case, each with score 0.
            var q = LinkSearch.Trim();
            found = rows
                .Where(r => $"{r.Code} {r.SupplierCode} {r.Description} {r.Barcode}".Contains(q, StringComparison.OrdinalIgnoreCase))
                .Take(50)
                .Select(r => new SuggestionRow(new FileRow(r), 0, ""));
        }
        else
        {
            // Without a search, each row is scored against only the selected product; rows with no
            // guess are dropped and the top 10 by score are kept.
            var web = SelectedWeb.Item;
            found = rows
                .Select(r => (row: r, guess: Matcher.Suggest(r, new[] { web }, 1).FirstOrDefault()))
                .Where(x => x.guess is not null)
                .OrderByDescending(x => x.guess!.Score)
                .Take(10)
                .Select(x => new SuggestionRow(new FileRow(x.row), x.guess!.Score, x.guess.Reason));
        }
        foreach (var s in found) Suggestions.Add(s);
    }

    [RelayCommand]
    private void Link()
    {
        // The file code is linked to the product, replacing any earlier link for that code.
        // Clearing LinkSearch afterwards rebuilds the suggestions against the new plan.
        if (SelectedWeb is null || SelectedSuggestion is null) return;
        _s.ManualLinks[SelectedSuggestion.Code] = SelectedWeb.Id;
        Recompute();
        LinkSearch = "";
    }

    // ----- Acting on the website -----

    public Task HideOnWebsiteAsync(IList rows) =>
        WebActionAsync(rows, ProductEdit.Hide, "Review.ConfirmHide", "Review.HideLabel");

    /// <summary>
    /// Both website actions share WebActionAsync and differ only in the edit builder and the
    /// message keys.
    /// </summary>
    public Task OutOfStockOnWebsiteAsync(IList rows) =>
        WebActionAsync(rows, ProductEdit.OutOfStock, "Review.ConfirmOutOfStock", "Review.OutOfStockLabel");

    private async Task WebActionAsync(IList rows, Func<StoreItem, int, JsonObject?> make, string confirmKey, string labelKey)
    {
        // The store is needed here for its site address in the confirmation.
        if (_s.Profile is null || _s.Store is null) return;
        var items = rows.Cast<object>().OfType<WebRow>().Select(w => w.Item).ToList();
        if (items.Count == 0)
        {
            Error = Loc.I["Review.PickWebFirst"];
            return;
        }
        var edits = new List<JsonObject>();
        // make returns null for a product that needs no edit. The number passed is the edit's
        // 1-based position among the edits made so far.
        foreach (var item in items)
            if (make(item, edits.Count + 1) is { } edit)
                edits.Add(edit);
        if (edits.Count == 0)
        {
            Error = Loc.I["Review.AlreadyDone"];
            return;
        }
        // Nothing is sent unless the user confirms the count and site in the dialog.
        if (System.Windows.MessageBox.Show(Loc.F(confirmKey, edits.Count, _s.Store.SiteUrl), "MiriTo Sync",
                System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.OK)
            return;

        Busy = true;
        Error = "";
        Status = Loc.I["Review.Sending"];
        try
        {
            using var store = _s.Connect();
            // The edits are sent as a run labelled with the action's name.
            var run = RunBuilder.BuildItems(_s.Profile, edits, Loc.I[labelKey]);
            var result = await _s.Engine.PublishItemsAsync(_s.Profile, _s.Profile.StoreSiteId, run,
                Loc.I[labelKey], store, null, default);
            // All picked products are marked as changed in the cache, including any that needed no
            // edit, before the cached prepare that follows.
            _s.Cache.MarkChanged(items.Select(i => i.Id));
            // Skipped and failed edits are reported as one number.
            BulkNote = Loc.F("Review.WebActionDone", result.Applied, result.Skipped + result.Failed);
            // The screen is rebuilt from a new cached prepare without progress messages, so the
            // acted-on products show their new state.
            var p = await _s.Engine.PrepareAsync(_s.Profile, store, _s.ManualLinks,
                null, cache: _s.Cache, freshness: Freshness.Cached);
            _s.Preview = p;
            Fill(p);
        }
        catch (Exception e) { Error = e.Message; }
        finally
        {
            Busy = false;
            Status = "";
            OnPropertyChanged(nameof(CanPublish));
        }
    }

    // ----- Moving on -----

    [RelayCommand]
    private void ContinueToPublish()
    {
        // Only ticked rows that can be created are handed on as drafts.
        _s.Preview?.ChooseDrafts(NewItems.Where(r => r.Ticked && r.CanCreate).Select(r => r.Row));
        if (_s.Preview is { } p)
        {
            // The preview's picture fills are replaced by the ticked image rows, not added to.
            p.ImageFills.Clear();
            p.ImageFills.AddRange(ImageFills.Where(r => r.Selected).Select(r => r.Fill));
        }
        _s.Navigate("publish");
    }

    [RelayCommand]
    private void OpenSetup() => _s.Navigate("setup");
}

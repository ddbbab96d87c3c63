using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Windows.Licensing;

namespace MiriTo.Sync.App.ViewModels;

/// <summary>The confirm-and-run page: what the batch will send to the shop, then the run itself,
/// with what went out, what came back and what is still owed.</summary>
public sealed partial class PublishViewModel : ObservableObject
{
    private readonly AppState _s;

    public PublishViewModel(AppState s)
    {
        _s = s;
        // Without a preview every count stays at zero, so Total is zero and CanPublish stays
        // false.
        var plan = s.Preview?.Plan;
        if (plan is null) return;

        // Materialised once because the counts below walk it several times.
        var toPublish = plan.ToPublish.ToList();
        StockCount = toPublish.Count(c => c.ChangesStock);
        PriceCount = toPublish.Count(c => c.ChangesPrice);
        LinkCount = toPublish.Count(c => c.LinkCode != null);
        // Counts every unticked change in the plan, held or not; these are the ones this run
        // leaves out.
        HeldCount = plan.Changes.Count(c => !c.Selected);

        // Blocked drafts are left out of every count below; DraftsBlocked is the difference, e.g.
        // 7 drafts with 2 blocked gives DraftCount from 5.
        var drafts = plan.Drafts.Where(d => d.Blocked == null).ToList();
        var products = RunBuilder.CountProducts(drafts);
        DraftCount = products.Item1;
        WithVariants = products.Item2;
        Variants = products.Item3;
        LiveIfChosen = RunBuilder.CountLive(drafts);
        // Plan was read from Preview above, so Preview cannot be null here.
        CanCreateLive = s.Preview!.StoreCanCreateLive;
        // Set on the backing field so opening the page does not run the setter, which would save
        // the profile.
        _createLive = CanCreateLive && s.Profile is { } profile && profile.NewProducts.CreateLive;
        DraftsWithoutPrice = drafts.Count(d => d.Price == null);
        DraftsBlocked = plan.Drafts.Count - drafts.Count;
        var added = RunBuilder.CountAdded(drafts);
        AddedTo = added.Item1;
        AddedVariants = added.Item2;

        if (s.Preview.StoreTakesImages)
        {
            // False reuses the last look at the pictures folder; only RefreshAsync asks for a
            // fresh walk.
            var finder = s.Pictures(false);
            foreach (var d in drafts)
            {
                var found = finder.Find(d.Row, d.Sku);
                // Only products with at least one picture are kept; a second draft with the same
                // code, in any letter case, replaces the first.
                if (found != null && found.Count > 0) _pictures[d.Row.Code] = found;
            }
            // Its own list, so later edits to the preview's list do not change what this page
            // counts and sends.
            _fills = new List<ImageFill>(s.Preview.ImageFills);
        }

        // One step per change, new product, extended product and picture row; e.g. 3 changes + 2
        // drafts + 1 added-to + 4 fills = 10. Variants and single images are not counted
        // separately.
        Total = toPublish.Count + DraftCount + AddedTo + _fills.Count;
        // Counts changes that write manage_stock at all, whatever value they write.
        TrackingOn = toPublish.Count(c => c.Set.ContainsKey("manage_stock"));
        StoreName = s.Preview.Store.SiteName;
        StoreUrl = s.Store?.SiteUrl ?? "";
    }

    // ── Variants added to products already in the shop. ──
    public int AddedTo { get; }
    public int AddedVariants { get; }

    public string NoteAdded => AddedTo <= 0 ? "" : Loc.F("Publish.NoteAdded", AddedVariants, AddedTo);

    /// <summary>What uploading the pictures will do. Empty when there are no pictures to send,
    /// which keeps the note off the page.</summary>
    public string NoteImages => string.Join("\n", new[]
    {
        _pictures.Count > 0 ? Loc.F("Publish.NoteImagesNew", _pictures.Count, _pictures.Values.Sum(v => v.Count)) : "",
        _fills.Count > 0 ? Loc.F("Publish.NoteImagesFill", _fills.Count) : "",
    }.Where(t => t.Length > 0));

    /// <summary>
    /// Products and rows, not images: one product with five pictures counts once.
    /// </summary>
    public int PictureCount => _pictures.Count + _fills.Count;
    public bool HasPictures => PictureCount > 0;
    public int StockCount { get; }
    public int PriceCount { get; }
    public int LinkCount { get; }
    public int HeldCount { get; }
    public int Total { get; }

    // ── New products: their own card, not a line in the batch. ──
    public int DraftCount { get; }
    public int DraftsWithoutPrice { get; }
    /// <summary>Cannot be made at all. Shown, not hidden: the owner should know these products
    /// will not be created, not discover it later.</summary>
    public int DraftsBlocked { get; }
    public int WithVariants { get; }
    public int Variants { get; }

    /// <summary>How many of the new products go live when live creation is chosen.</summary>
    public int LiveIfChosen { get; }

    /// <summary>Offered only where the shop can make a live product.</summary>
    public bool CanCreateLive { get; }

    public bool HasNewProducts => DraftCount > 0;

    /// <summary>Starts from the profile's choice, and only where the shop can create live
    /// products.</summary>
    private bool _createLive;

    public bool CreateLive
    {
        get => _createLive;
        set
        {
            // SetProperty is false when the value did not change: then nothing is raised and the
            // profile is not saved.
            if (!SetProperty(ref _createLive, value)) return;
            OnPropertyChanged(nameof(CreateDraft));
            OnPropertyChanged(nameof(NoteDrafts));
            OnPropertyChanged(nameof(DraftsTile));
            // Remembered in the profile for the next run.
            var p = _s.Profile;
            // With no profile the choice lasts only for this page.
            if (p is not null) { p.NewProducts.CreateLive = value; _s.SaveProfile(); }
        }
    }

    /// <summary>
    /// The pair is bound like radio buttons: only setting CreateDraft to true acts; false is left
    /// to the CreateLive side.
    /// </summary>
    public bool CreateDraft { get => !CreateLive; set { if (value) CreateLive = false; } }
    public string DraftsTile => CreateLive ? Loc.I["Publish.NewProducts"] : Loc.I["Publish.Drafts"];

    public string NoteDrafts
    {
        get
        {
            if (DraftCount == 0) return "";
            // With live creation, LiveIfChosen go live and the rest stay drafts for want of a
            // price, e.g. 5 drafts with 3 live also says 2 without a price. The separate no-price
            // note is then not needed.
            var note = CreateLive
                ? Loc.F("Publish.NoteLive", LiveIfChosen)
                    + (DraftCount - LiveIfChosen > 0 ? "\n" + Loc.F("Publish.NoteLiveNoPrice", DraftCount - LiveIfChosen) : "")
                : Loc.F("Publish.NoteDrafts", DraftCount);
            if (WithVariants > 0) note += "\n" + Loc.F("Publish.NoteVariants", WithVariants, Variants);
            if (!CreateLive && DraftsWithoutPrice > 0)
                note += "\n" + Loc.F("Publish.NoteDraftsNoPrice", DraftsWithoutPrice);
            if (DraftsBlocked > 0) note += "\n" + Loc.F("Publish.NoteDraftsBlocked", DraftsBlocked);
            return note;
        }
    }
    /// <summary>Changes that switch stock tracking on for a product — said up front.</summary>
    public int TrackingOn { get; }

    public string StoreName { get; } = "";
    public string StoreUrl { get; } = "";
    public string Title => Loc.F("Publish.Title", StoreName);

    public string NoteTracking => TrackingOn <= 0 ? "" : Loc.F("Publish.NoteTracking", TrackingOn);
    public string NoteHeld => HeldCount <= 0 ? "" : Loc.F("Publish.NoteHeld", HeldCount);

    // ── Run ──

    [ObservableProperty] private bool _running;
    [ObservableProperty] private bool _finished;
    [ObservableProperty] private int _done;
    /// <summary>
    /// Starts at 1 so the bar has a range before the first report arrives.
    /// </summary>
    [ObservableProperty] private int _progressMax = 1;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _result = "";
    [ObservableProperty] private string _error = "";

    // What the run did, item by item. Arrive live (RunStatus), so the same fields drive the
    // page while it runs and the Result line when it is over.
    [ObservableProperty] private int _applied;
    [ObservableProperty] private int _skipped;
    [ObservableProperty] private int _failed;
    [ObservableProperty] private int _unchanged;

    /// <summary>How the page asks before a run that touches the run hold. Settable, so callers
    /// without a message box can answer it themselves.</summary>
    internal static Func<string, bool> Confirm { get; set; } = text =>
        MessageBox.Show(text, "MiriTo Sync", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK;

    [RelayCommand]
    private async Task PublishAsync()
    {
        if (_s.Preview == null) return;

        // Asked once, up front. Cancel ends the run before it starts, so nothing about this is
        // in the journal and nothing retries it.
        var plan = _s.Preview.Plan;
        // Asks only when the plan carries a run hold and at least one change going out falls under
        // it.
        if (plan.RunHold is not null && plan.ToPublish.Any(Plan.InRunHold)
            && !Confirm(Loc.F("Publish.RunHoldConfirm", ReviewViewModel.RunHoldText(plan))))
            return;

        // The licence limits, checked here too, so a blocked run says why instead of failing silently.
        var blocks = LicenceService.CheckPublish(_s.Db, _s.Preview,
            _pictures.Count + _fills.Count > 0);
        // Stops before Running is set, so the page stays as it was, with the reason shown.
        if (blocks.Count > 0) { Error = LicenceText.Blocks(blocks); LicenceText.OfferUpgrade(Error); return; }

        Running = true;
        Error = "";
        // A first guess from the page's own count; the first progress report replaces it with the
        // run's total.
        ProgressMax = Math.Max(1, Total);
        // CanPublish is a plain property, so it is raised by hand each time Running changes.
        OnPropertyChanged(nameof(CanPublish));
        try
        {
            using var store = _s.Connect();
            // Created on the calling thread, so reports are posted back to it, and the bound
            // fields are set there.
            var progress = new Progress<RunStatus>(st =>
            {
                ProgressMax = Math.Max(1, st.Total);
                Done = st.Done;
                Applied = st.Applied;
                Skipped = st.Skipped;
                Failed = st.Failed;
                Unchanged = st.Unchanged;
                ProgressText = Loc.F("Publish.Progress", st.Done, st.Total);
            });

            // Images go up before any product is written, so the run can name them.
            ImageIds? images = null;
            // The upload runs only when there is something to send; otherwise images stays null
            // for the run.
            if (_pictures.Count + _fills.Count > 0)
                images = await ImagePrep.UploadAsync(store, _pictures, _fills,
                    _s.Profile?.Images ?? new(), _s.Db, _s.Preview.Store.SiteId,
                    new Progress<string>(t => ProgressText = t), CancellationToken.None);

            // The run cannot be cancelled from this page: both calls get CancellationToken.None.
            var result = await _s.Engine.PublishAsync(_s.Preview, store, "manual", progress,
                new Progress<string>(t => ProgressText = t), CancellationToken.None, images);

            // The final counts replace whatever the last progress report left.
            Applied = result.Status.Applied; Skipped = result.Status.Skipped;
            Failed = result.Status.Failed;   Unchanged = result.Status.Unchanged;
            Done = result.Status.Total;
            // Unchanged items do not count as issues; only skipped or failed ones change the
            // wording.
            Result = result.Status.Failed == 0 && result.Status.Skipped == 0
                ? Loc.I["Publish.AllDone"]
                : Loc.F("Publish.DoneWithIssues", result.Status.Skipped, result.Status.Failed);
            if (images is not null)
            {
                Result += "\n" + Loc.F("Publish.ImagesDone", images.Uploaded, images.Reused);
                // Only the first 8 problems are listed; the count covers all of them.
                if (images.Problems.Count > 0)
                    Result += "\n" + Loc.F("Publish.ImagesProblems", images.Problems.Count)
                        + "\n• " + string.Join("\n• ", images.Problems.Take(8));
            }
            // Stays set, so CanPublish remains false and this page cannot run the same batch
            // again.
            Finished = true;
            // Drop what changed from the cached report rather than forcing a full recompute.
            _s.Cache.MarkChanged(_s.Preview.Plan.ToPublish.Select(c => c.Item.Id));
            _s.Cache.MarkChanged(_fills.Select(f => f.Item.Id));
            // What was added is now in the shop; the cached report must see it there.
            _s.Cache.MarkChanged(_s.Preview.Plan.Drafts.Where(d => d.Group is { AddsToExisting: true }).Select(d => d.Group.ParentId));
            // A new product changes the cached overview — drop it whole.
            if (_s.Preview.Plan.Drafts.Count > 0) _s.Cache.MarkStale();
            _s.Preview = null; // consumed — a second confirmation must not write the same change again
            // Reached only after a completed run; a run that throws keeps the manual links.
            _s.ManualLinks.Clear();
        }
        catch (MiriTo.Sync.Core.Licensing.LicenceLimitException limit)
        {
            // Raised by the run itself; shown as the blocks alone, without the retry line.
            Error = LicenceText.Blocks(limit.Blocks);
        }
        catch (Exception ex)
        {
            Error = ex.Message + "\n" + Loc.I["Publish.SafeToRetry"];
        }
        finally
        {
            // Runs on failure too; Finished stays false there, so the button comes back for
            // another attempt.
            Running = false;
            OnPropertyChanged(nameof(CanPublish));
        }
    }

    [RelayCommand] private void Back() => _s.Navigate("review");
    [RelayCommand] private void History() => _s.Navigate("history");
    /// <summary>
    /// Nothing raises this when Total changes; Total is fixed in the constructor.
    /// </summary>
    public bool CanPublish => !Running && !Finished && Total > 0;

    /// <summary>The images to send, per product code, and the rows that still need filling.
    /// Empty when the shop takes no images — the card then says nothing.</summary>
    private readonly Dictionary<string, List<ImageSource>> _pictures = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ImageFill> _fills = new();
}

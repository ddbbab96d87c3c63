/*
 * Drives the main window: which page is shown, the sidebar, the profile list and the update
 * banner. Navigation goes through Go, which turns a requested page name into a page key, reuses
 * cached view models for the review, new products, store and products tabs, builds the others
 * fresh, and then raises the Is* flags. Cached pages are dropped whenever the current profile Id
 * differs from the one they were built for. Installing an update checks for running work before
 * and after the download, and stops with a wait message if it finds any. The sidebar's pin state
 * is stored in the database and combined with hover state to size the sidebar.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Windows.Licensing;
using static MiriTo.Sync.Windows.Stores;

namespace MiriTo.Sync.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The constructor's call to Go assigns this before anything reads it.
    /// </summary>
    [ObservableProperty] object page = null!;
    /// <summary>
    /// Holds the requested page name, not the resolved key, so with no profile Active can be
    /// "review" while Page is the setup wizard.
    /// </summary>
    [ObservableProperty] string active = "review";

    public AppState State { get; }
    public ObservableCollection<Profile> Profiles { get; } = [];

    [ObservableProperty] MiriTo.Sync.Core.Licensing.UpdateInfo? update;

    [ObservableProperty] bool updateInstalling;
    [ObservableProperty] string updateProgress = "";

    readonly Dictionary<string, object> _pages = [];
    /// <summary>
    /// Profile Id that the cached pages were built for; a change in it empties the cache in Go.
    /// </summary>
    string? _pagesProfile;

    public MainViewModel(AppState state)
    {
        State = state;
        State.NavigateRequested += Go;
        State.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.Profile))
            {
                OnPropertyChanged(nameof(ProfileLabel));
                OnPropertyChanged(nameof(ScheduleLabel));
            }
        };
        // ScheduleLabel is built from localized text, so a language change has to refresh it.
        Loc.I.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ScheduleLabel));
        ReloadProfiles();
        // Without a profile the window opens on the setup wizard.
        Go(State.Profile == null ? "setup" : "review");
    }

    /// <summary>
    /// HasUpdate and UpdateText are computed from Update, so their change must be raised by hand.
    /// </summary>
    partial void OnUpdateChanged(MiriTo.Sync.Core.Licensing.UpdateInfo? value)
    {
        OnPropertyChanged(nameof(HasUpdate));
        OnPropertyChanged(nameof(UpdateText));
    }

    partial void OnUpdateProgressChanged(string value) => OnPropertyChanged(nameof(HasUpdateProgress));

    public bool HasUpdate => Update != null;
    public string UpdateText => Update == null ? "" : Loc.F("Update.Banner", Update.Version, AppVersion);
    public bool HasUpdateProgress => UpdateProgress.Length > 0;

    /// <summary>
    /// Page is appended because pages that are not cached, such as publish and history, live only
    /// in Page.
    /// </summary>
    bool WorkInProgress() => FileWatchAgent.Busy
        || _pages.Values.Append(Page).Any(p => p is PublishViewModel pv && pv.Running
            || p is HistoryViewModel hv && hv.Busy
            || p is ProductsViewModel prv && prv.Busy
            || p is StoreDetailsViewModel sd && sd.Busy
            || p is NewProductsViewModel np && np.Busy);

    [RelayCommand]
    public async Task InstallUpdateAsync()
    {
        // With no banner showing, it falls back to a fresh check against the database.
        var info = Update ?? Windows.Licensing.UpdateCheck.Available(State.Db);
        if (info == null || UpdateInstalling) return;
        Update = info;
        var t = Loc.I;
        // When the installer cannot handle this update, the user is sent to the download instead.
        if (!UpdateInstaller.CanInstall(info))
        {
            UpdateNotifier.Download(info);
            return;
        }
        // This exit happens before UpdateInstalling is set, so the command can be run again later.
        if (WorkInProgress() || UpdateInstaller.ScheduledSyncRunning()) { UpdateProgress = t["Update.WaitForSync"]; return; }
        if (System.Windows.MessageBox.Show(Loc.F("Update.Confirm", info.Version), "MiriTo Sync",
                System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Information) != System.Windows.MessageBoxResult.OK) return;
        UpdateInstalling = true;
        UpdateProgress = Loc.F("Update.Downloading", 0);
        try
        {
            // Turns the fraction into a whole percent by flooring, so 0.456 shows as 45.
            var progress = new Progress<double>(f => UpdateProgress = Loc.F("Update.Downloading", (int)Math.Floor(f * 100)));
            var file = await UpdateInstaller.DownloadAsync(info, progress);
            // Work may have started while downloading; let it finish first.
            if (WorkInProgress() || UpdateInstaller.ScheduledSyncRunning()) { UpdateProgress = t["Update.WaitForSync"]; return; }
            UpdateProgress = t["Update.Installing"];
            UpdateInstaller.Launch(file);
            FileWatchAgent.Exit();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or
                                        InvalidDataException or UnauthorizedAccessException or
                                        System.ComponentModel.Win32Exception)
        {
            // Only InvalidDataException gets its own message; the other listed failures share one.
            // Exceptions not listed here propagate to the caller.
            UpdateProgress = ex is InvalidDataException ? t["Update.BadFile"] : t["Update.DownloadFailed"];
        }
        finally { UpdateInstalling = false; }
    }

    [RelayCommand]
    void DownloadUpdate() => UpdateNotifier.Download(Update);

    [RelayCommand]
    void DismissUpdate()
    {
        // The dismissal is stored against this update before the banner is cleared. With no
        // update, nothing is written.
        if (Update != null) Windows.Licensing.UpdateCheck.Dismiss(State.Db, Update);
        Update = null;
    }

    /// <summary>
    /// Shows "?" when the profile has no store yet.
    /// </summary>
    public string ProfileLabel => State.Profile == null ? "" : $"{State.Profile.Name} → {State.Store?.SiteName ?? "?"}";

    /// <summary>
    /// A null profile falls through to the default arm and reads as manual.
    /// </summary>
    public string ScheduleLabel => State.Profile?.Schedule.Mode switch
    {
        ScheduleMode.Daily => $"{Loc.I["Schedule.Daily"]} {State.Profile.Schedule.At}",
        ScheduleMode.EveryHours => $"{Loc.I["Schedule.Every"]} {State.Profile.Schedule.EveryHours} h",
        ScheduleMode.OnFileChange => Loc.I["Schedule.OnFile"],
        _ => Loc.I["Schedule.Manual"],
    };

    public void ReloadProfiles()
    {
        Profiles.Clear();
        foreach (var p in State.Db.Profiles()) Profiles.Add(p);
    }

    [RelayCommand]
    public void Go(string page)
    {
        Active = page;
        // Pages cached for another profile would show that profile's data, so the cache is
        // emptied.
        if (_pagesProfile != State.Profile?.Id) { _pages.Clear(); _pagesProfile = State.Profile?.Id; }
        // With no profile, every page except settings and history becomes "setup", so "products"
        // resolves to "setup". With a profile, names not in the list, such as "foo", resolve to
        // "review".
        var key = State.Profile == null && page is not ("settings" or "history") ? "setup"
            : page is "setup" or "publish" or "history" or "products" or "newproducts" or "store" or "settings" ? page
            : "review";
        // A page returned from the cache keeps its old data until Activated reloads it.
        if (_pages.TryGetValue(key, out var cached))
        {
            Page = cached;
            // Tabs keep their last-loaded data; coming back refreshes it.
            if (cached is ReviewViewModel rv) rv.Activated();
            else if (cached is ProductsViewModel pv) pv.Activated();
            else if (cached is StoreDetailsViewModel sv) sv.Activated();
            else if (cached is NewProductsViewModel np) np.Activated();
        }
        else
        {
            Page = key switch
            {
                "setup" => new WizardViewModel(State, this),
                "history" => new HistoryViewModel(State),
                "settings" => new SettingsViewModel(State, this),
                "newproducts" => new NewProductsViewModel(State),
                "store" => new StoreDetailsViewModel(State),
                "products" => new ProductsViewModel(State),
                "publish" => new PublishViewModel(State),
                _ => new ReviewViewModel(State),
            };
            // Only these four keys are cached. Setup, history, settings and publish are rebuilt on
            // every visit.
            if (key is "review" or "newproducts" or "store" or "products") _pages[key] = Page;
        }
        OnPropertyChanged(nameof(IsReview));
        OnPropertyChanged(nameof(IsHistory));
        OnPropertyChanged(nameof(IsSetup));
        OnPropertyChanged(nameof(IsSettings));
        OnPropertyChanged(nameof(IsNewProducts));
        OnPropertyChanged(nameof(IsStore));
        OnPropertyChanged(nameof(IsProducts));
    }

    /// <summary>
    /// Publish counts as review, so the review entry stays selected on the publish page. Setting
    /// false does nothing.
    /// </summary>
    public bool IsReview { get => Active is "review" or "publish"; set { if (value) Go("review"); } }
    public bool IsHistory { get => Active == "history"; set { if (value) Go("history"); } }
    public bool IsSetup { get => Active == "setup"; set { if (value) Go("setup"); } }
    public bool IsSettings { get => Active == "settings"; set { if (value) Go("settings"); } }

    public const double SidebarWide = 232;
    public const double SidebarNarrow = 64;

    public bool SidebarPinned
    {
        // Any stored text other than "0" counts as pinned.
        get => State.Db.Get("sidebar_pinned") != "0";
        set
        {
            State.Db.Set("sidebar_pinned", value ? "1" : "0");
            OnPropertyChanged(nameof(SidebarPinned));
            OnPropertyChanged(nameof(SidebarExpanded));
            OnPropertyChanged(nameof(SidebarWidth));
            OnPropertyChanged(nameof(PageColumn));
            OnPropertyChanged(nameof(PinGlyph));
            OnPropertyChanged(nameof(PinTip));
        }
    }

    bool _sidebarHover;
    public bool SidebarHover
    {
        get => _sidebarHover;
        set
        {
            // SetProperty returns false when the value is unchanged, so dependents are raised only
            // on a real change.
            if (SetProperty(ref _sidebarHover, value))
            {
                OnPropertyChanged(nameof(SidebarExpanded));
                OnPropertyChanged(nameof(SidebarWidth));
            }
        }
    }

    public bool SidebarExpanded => SidebarPinned || SidebarHover;
    /// <summary>
    /// Pinned or hovered gives 232, otherwise 64.
    /// </summary>
    public double SidebarWidth => SidebarExpanded ? SidebarWide : SidebarNarrow;

    /// <summary>The page column: reserved only while the sidebar stays open, so the unpinned
    /// sidebar floats over the page instead of pushing it aside on hover.</summary>
    public System.Windows.GridLength PageColumn => new(SidebarPinned ? SidebarWide : SidebarNarrow);

    public string PinGlyph => SidebarPinned ? "\uE77A" : "\uE718";
    public string PinTip => Loc.I[SidebarPinned ? "Sidebar.Unpin" : "Sidebar.Pin"];

    /// <summary>
    /// Hover is cleared so that after unpinning the sidebar drops back to the narrow width instead
    /// of staying expanded under the pointer.
    /// </summary>
    [RelayCommand] void TogglePin() { SidebarPinned = !SidebarPinned; SidebarHover = false; }

    public bool IsNewProducts { get => Active == "newproducts"; set { if (value) Go("newproducts"); } }

    public bool IsStore { get => Active == "store"; set { if (value) Go("store"); } }

    public bool IsProducts { get => Active == "products"; set { if (value) Go("products"); } }

    [RelayCommand]
    void SwitchProfile(Profile? p)
    {
        // A null selection is ignored.
        if (p == null) return;
        State.Profile = p;
        // Setting State.Profile refreshes the labels through the State.PropertyChanged handler. Go
        // then sees the new Id and empties the page cache.
        Go("review");
    }

}

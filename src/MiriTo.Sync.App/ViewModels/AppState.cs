using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Connectors;
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Windows;
using MiriTo.Sync.Windows.Licensing;

namespace MiriTo.Sync.App.ViewModels;

/// <summary>State shared by the app's pages.</summary>
public sealed partial class AppState : ObservableObject
{
    public AppState(LocalStore db)
    {
        Db = db;
        Engine = LicenceService.Engine(db);
        // The profile used last on this PC, else the first one.
        Profile = Db.Get("last_profile") is String last ? Db.Profile(last) : null;
        Profile ??= Db.Profiles().FirstOrDefault();
    }

    public LocalStore Db { get; }
    public SyncEngine Engine { get; }

    public bool HideZeroStock { get; set; }

    [ObservableProperty] Profile? _profile;

    [ObservableProperty] Preview? _preview;

    partial void OnProfileChanged(Profile? value)
    {
        Preview = null;
        ManualLinks.Clear();
        if (value is not null) Db.Set("last_profile", value.Id);
    }

    /// <summary>What doesn't match under its own name.</summary>
    public Dictionary<string, long> ManualLinks { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<long, string> CategoryNames { get; set; } = [];

    public List<StoreCategory> Categories { get; set; } = [];
    public List<StoreAttribute> Attributes { get; set; } = [];
    public List<StoreBrand> Brands { get; set; } = [];

    /// <summary>Every brand the store has, after a first choice of 0 for none.</summary>
    public List<CategoryOption> BrandOptions() =>
    [
        new(0, Loc.I["Brand.None"]),
        .. Brands.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)
                 .Select(b => new CategoryOption(b.Id, b.Name) { Chain = [b.Id] })
    ];

    ImageFinder? _finder;

    /// <summary>The finder for the profile's picture folder; built again when the folder changes or on request.</summary>
    public ImageFinder Pictures(bool rescan = false)
    {
        string folder = Profile?.Images.Folder ?? "";
        if (rescan || _finder is null || !string.Equals(_finder.Folder, folder, StringComparison.OrdinalIgnoreCase))
            _finder = folder.Length == 0 ? ImageFinder.None : new ImageFinder(folder);
        return _finder;
    }

    // One cache per store.
    readonly Dictionary<string, StoreCache> _caches = [];

    public StoreCache Cache
    {
        get
        {
            string site = Profile?.StoreSiteId ?? "";
            if (!_caches.TryGetValue(site, out StoreCache? c))
                _caches[site] = c = new StoreCache(site);
            c.AutoRefresh = AutoRefresh;
            return c;
        }
    }

    /// <summary>How often the catalogue is read again in the background, from the
    /// auto_refresh_minutes setting; null when it is off.</summary>
    public TimeSpan? AutoRefresh =>
        int.TryParse(Db.Get("auto_refresh_minutes"), out int m) && m > 0 ? TimeSpan.FromMinutes(m) : null;

    public async Task LoadListsAsync(IStoreConnector store, Freshness f = Freshness.Cached)
    {
        StoreCache c = Cache;
        try { var list = await c.CategoriesAsync(store, f); Categories = list; CategoryNames = list.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First().Name); }
        catch (StoreException) { }
        try { Attributes = await c.AttributesAsync(store, f); }
        catch (StoreException) { }
        try { Brands = (await c.BrandsAsync(store, f)).Brands; }
        catch (StoreException) { }
    }

    public event Action<string>? NavigateRequested;
    public void Navigate(string page) => NavigateRequested?.Invoke(page);

    /// <summary>When the catalogue was last read; "" if it hasn't been yet.</summary>
    public string DataAge => Cache.CatalogueAt is { } t
        ? Loc.F("Data.From", t.ToLocalTime().ToString("t"))
        : "";

    // The store paired on this PC for the current profile.
    public StoreConnection? Store => Profile is { } p ? Db.Store(p.StoreSiteId) : null;

    public IStoreConnector Connect() =>
        Stores.Connect(Store ?? throw new InvalidOperationException("The store for this profile is not paired on this PC."));
    public void SaveProfile()
    {
        if (Profile is null) return;
        Db.SaveProfile(Profile);
        OnPropertyChanged(nameof(Profile));
    }
}

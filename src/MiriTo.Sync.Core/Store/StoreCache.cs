using System.Text.Json.Serialization;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Store;

/// <summary>
/// Memory of a connected site during one application session.
/// The application keeps it in memory.
/// </summary>
public sealed class StoreCache(string siteId)
{
    /// <summary>
    /// Fixed at construction; every cached value below belongs to this site only.
    /// </summary>
    public string SiteId { get; } = siteId;

    /// <summary>Refresh interval. null = no automatic refresh. Catalogue, categories,
    /// attributes, brands and info all obey this.</summary>
    public TimeSpan? AutoRefresh { get; set; }

    /// <summary>Increased whenever <see cref="Touch"/> is called and after each catalogue download.
    /// Shows that <see cref="CatalogueAsync"/> data has been updated since it was last read.</summary>
    public int Version { get; private set; }

    /// <summary>When was catalogue last time updated.</summary>
    public DateTimeOffset? CatalogueAt { get; private set; }

    /// <summary>
    /// Each of these stays null until first loaded, and each has its own load time in the fields
    /// below.
    /// </summary>
    public StoreInfo? Info { get; private set; }
    public List<StoreCategory>? Categories { get; private set; }
    public List<StoreAttribute>? Attributes { get; private set; }
    public BrandList? Brands { get; private set; }

    /// <summary>
    /// Allows one catalogue request at a time, so two callers never download and merge into _items
    /// at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by product id. It is also locked on itself because Item and Snapshot read it without
    /// holding the gate.
    /// </summary>
    private readonly Dictionary<long, StoreItem> _items = [];
    private readonly HashSet<long> _dirtyIds = [];      // locked on _dirtyIds
    private bool _hasCatalogue;
    private long _since;                 // server time of the last download
    private string _catalogueVersion = "";
    private bool _stale;                 // forces a catalogue request on the next CatalogueAsync call
    private DateTimeOffset? _infoAt, _categoriesAt, _attributesAt, _brandsAt;

    /// <summary>(count, is delta) of the previous catalogue request — for the UI status.</summary>
    public (int count, bool isDelta) LastDownload { get; private set; }

    /// <summary>
    /// A value never loaded counts as expired. With AutoRefresh null a loaded value never expires;
    /// with 10 minutes, one loaded 11 minutes ago does.
    /// </summary>
    bool Expired(DateTimeOffset? at) => at is null || (AutoRefresh is { } r && DateTimeOffset.UtcNow - at.Value > r);

    public bool CanDelta => Info?.Capabilities.Contains("catalogue_delta") == true;

    /// <summary>The products we have altered since we last received the catalogue.
    /// <see cref="CatalogueAsync"/> then retrieves their current values from the server.</summary>
    public void MarkChanged(IEnumerable<long> productIds)
    {
        lock (_dirtyIds) foreach (long id in productIds) _dirtyIds.Add(id);
    }

    /// <summary>The catalogue in memory is no longer current; the next
    /// <see cref="CatalogueAsync"/> call asks the site for changes.</summary>
    public void MarkStale() => _stale = true;

    /// <summary>Data of this kind has been written (add remove link, rename reorder, set attribute value).
    /// Only that data needs to be reloaded next time, no need to download the whole catalogue.</summary>
    public void ForgetCategories() => _categoriesAt = null;
    public void ForgetAttributes() => _attributesAt = null;
    public void ForgetBrands() => _brandsAt = null;

    /// <summary>Raise <see cref="Version" /> after the data has been transformed. Internal change.</summary>
    public void Touch() => Version++;

    // ------------------------------------------------------------- requests -
    // Categories, attributes and brands are returned as the internal lists — DO NOT alter them.

    public async Task<StoreInfo> InfoAsync(IStoreConnector store,
		Freshness f = Freshness.Cached, CancellationToken ct = default)
    {
        if (Info is null || f != Freshness.Cached || Expired(_infoAt))
        {
            Info = await store.HandshakeAsync(ct).ConfigureAwait(false);
            _infoAt = DateTimeOffset.UtcNow;
        }

        return Info;
    }

    public async Task<List<StoreItem>> CatalogueAsync(IStoreConnector store,
		Freshness f = Freshness.Cached, IProgress<(int done, int total)>? progress = null, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var info = await InfoAsync(store, Freshness.Cached, ct).ConfigureAwait(false);
            long[] dirty;
            // Copied under the lock. Ids marked during the download stay in the set and are
            // fetched on the next call.
            lock (_dirtyIds) dirty = [.. _dirtyIds];

            if (_hasCatalogue && f == Freshness.Cached && !_stale && dirty.Length == 0 && !Expired(CatalogueAt))
                return Snapshot();          //  → no catalogue request

            bool wasStale = _stale;          // ← restored if the download fails
            _stale = false;
            try
            {
                // A full download replaces everything when nothing is held yet, when Full is asked
                // for, or when the site's plugin version differs from the one the held catalogue
                // came from.
                if (!_hasCatalogue || f == Freshness.Full || info.PluginVersion != _catalogueVersion)
                {
                    var all = await store.GetCatalogueDeltaAsync(null, null, progress, ct).ConfigureAwait(false);
                    lock (_items)
                    {
                        // Clearing first drops any product the full listing no longer contains.
                        _items.Clear();
                        foreach (var it in all.Items) _items[it.Id] = it;
                    }
                    // _since is server time in Unix seconds. After 1000, the next delta asks from
                    // 998, so the last two seconds are fetched again rather than missed.
                    _since = all.ServerTime;
                    _catalogueVersion = info.PluginVersion;
                    LastDownload = (all.Items.Count, false);
                }
                else
                {
                    // -2s: overlap with the previous download → no gap
                    var changed = await store.GetCatalogueDeltaAsync(DateTimeOffset.FromUnixTimeSeconds(_since - 2), null, progress, ct).ConfigureAwait(false);
                    // Merge overwrites by id, so items returned twice because of the overlap just
                    // replace themselves.
                    int n = Merge(changed);

                    // Changed products that the delta did not return are fetched by id.
                    var missing = dirty.Where(id => !changed.Items.Any(i => i.Id == id)).ToList();
                    // The by-id fetch runs only when the site reports the catalogue_delta
                    // capability.
                    if (missing.Count > 0 && CanDelta)
                    {
                        var byId = await store.GetCatalogueDeltaAsync(null, missing, null, ct).ConfigureAwait(false);
                        n += Merge(byId);
                    }

                    // A zero server time leaves _since unchanged, so the next delta starts from
                    // the older point.
                    if (changed.ServerTime > 0) _since = changed.ServerTime;
                    LastDownload = (n, true);
                }
            }
            catch { if (wasStale) _stale = true; throw; }   // The download did not succeed → keep the stale mark
            // Reached only on success. A throw above leaves _hasCatalogue, the dirty ids and
            // CatalogueAt as they were.
            _hasCatalogue = true;
            // Removes only the ids copied at the start, not ones marked since.
            lock (_dirtyIds) foreach (long id in dirty) _dirtyIds.Remove(id);
            // Version rises on every download, including a delta that changed nothing.
            CatalogueAt = DateTimeOffset.UtcNow; Version++;
            return Snapshot();
        }
        finally { _gate.Release(); }
    }

    // Call only while the gate is held.
    private int Merge(CatalogueDelta d)
    {
        lock (_items)
        {
            foreach (var i in d.Items) _items[i.Id] = i;
            foreach (long id in d.Removed) _items.Remove(id);
        }
        // Example: 5 changed and 2 removed count as 7, even if a removed id was not held.
        return d.Items.Count + d.Removed.Count;
    }

    /// <summary>
    /// Returns a copy, so callers may alter the list without affecting the cache.
    /// </summary>
    private List<StoreItem> Snapshot() { lock (_items) return [.. _items.Values]; }

    public async Task<List<StoreCategory>> CategoriesAsync(IStoreConnector store,
		Freshness f = Freshness.Cached, CancellationToken ct = default)
    {
        if (Categories is null || f != Freshness.Cached || Expired(_categoriesAt))
        {
            Categories = await store.GetCategoriesAsync(ct).ConfigureAwait(false);
            _categoriesAt = DateTimeOffset.UtcNow;
        }
        return Categories;
    }

    public async Task<List<StoreAttribute>> AttributesAsync(IStoreConnector store,
		Freshness f = Freshness.Cached, CancellationToken ct = default)
    {
        // Without the global_attributes capability no request is made and Attributes becomes a new
        // empty list; _attributesAt is left unset.
        if ((await InfoAsync(store, Freshness.Cached, ct).ConfigureAwait(false)).Capabilities.Contains("global_attributes") != true)
            return Attributes = []; // The plugin does not support attributes — returns an empty list and saves an interaction.

        if (Attributes is null || f != Freshness.Cached || Expired(_attributesAt))
        {
            Attributes = await store.GetAttributesAsync(ct).ConfigureAwait(false);
            _attributesAt = DateTimeOffset.UtcNow;
        }
        return Attributes;
    }

    public async Task<BrandList> BrandsAsync(IStoreConnector store,
        Freshness f = Freshness.Cached, CancellationToken ct = default)
    {
        // Same rule for the brands capability: an empty BrandList and no request.
        if ((await InfoAsync(store, Freshness.Cached, ct).ConfigureAwait(false)).Capabilities.Contains("brands") != true)
            return Brands = new BrandList();

        if (Brands is null || f != Freshness.Cached || Expired(_brandsAt))
        {
            Brands = await store.GetBrandsAsync(ct).ConfigureAwait(false);
            _brandsAt = DateTimeOffset.UtcNow;
        }
        return Brands;
    }

    /// <summary>Return the data of a product currently in memory — null if not downloaded.</summary>
    public StoreItem? Item(long id) { lock (_items) return _items.GetValueOrDefault(id); }
}

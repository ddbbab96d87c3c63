/*
 * Declares the operations a sync client performs against one store connection: a handshake,
 * catalogue and taxonomy reads, image lookup and upload keyed by SHA-256 strings, submitting and
 * inspecting runs, reading orders, reading and writing settings, and unpairing. Every member is
 * asynchronous and accepts a cancellation token, and implementations are disposable.
 */
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;

namespace MiriTo.Sync.Core.Store;

public interface IStoreConnector : IDisposable
{
    StoreConnection Connection { get; }

    // Handshake
    Task<StoreInfo> HandshakeAsync(CancellationToken ct = default);

    // Catalogue + taxonomy
    Task<List<StoreItem>> GetCatalogueAsync(DateTimeOffset? modifiedAfter = null,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default);
    /// <summary>
    /// Unlike GetCatalogueAsync, a delta read can also be narrowed to a collection of item ids.
    /// </summary>
    Task<CatalogueDelta> GetCatalogueDeltaAsync(DateTimeOffset? since,
        IReadOnlyCollection<long>? ids = null, IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default);
    Task<List<StoreCategory>> GetCategoriesAsync(CancellationToken ct = default);
    Task<List<StoreAttribute>> GetAttributesAsync(CancellationToken ct = default);
    Task<BrandList> GetBrandsAsync(CancellationToken ct = default);

    // Assets
    Task<Dictionary<string, long>> FindImagesAsync(IReadOnlyCollection<string> sha256,
        CancellationToken ct = default);
    Task<long> UploadImageAsync(string sha256, string mime, string fileName, byte[] data,
        CancellationToken ct = default);

    // Runs
    Task<RunStatus> SubmitRunAsync(BuiltRun run, IProgress<string>? progress = null,
        CancellationToken ct = default);
    /// <summary>
    /// Paging is 1-based by default here and in ListRunsAsync, and item detail defaults to "none".
    /// </summary>
    Task<RunStatus> GetRunAsync(string runId, string items = "none", int page = 1,
        CancellationToken ct = default);
    Task<RunList> ListRunsAsync(int page = 1, CancellationToken ct = default);
    Task<RunStatus> UndoRunAsync(string runId, CancellationToken ct = default);

    // Shop
    Task<List<StoreOrder>> GetOrdersAsync(DateTimeOffset createdAfter, CancellationToken ct = default);

    // Settings
    Task<SettingsDoc> GetSettingAsync(string key, CancellationToken ct = default);
    /// <summary>
    /// A write passes the version number it is based on together with an untyped value.
    /// </summary>
    Task<SettingsDoc> PutSettingAsync(string key, int baseVersion, object value, CancellationToken ct = default);

    Task UnpairAsync(CancellationToken ct = default);
}

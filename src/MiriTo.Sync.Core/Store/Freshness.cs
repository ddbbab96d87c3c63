namespace MiriTo.Sync.Core.Store;

/// <summary>How fresh the cached store snapshot must be for a run before falling back to a live read.</summary>
public enum Freshness { Cached, Refresh, Full }

using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiriTo.Sync.Core.Store;

/// <summary>A store this PC is paired with.</summary>
public sealed class StoreConnection
{
    public string SiteId { get; set; } = "";
    public string SiteUrl { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string SitePk { get; set; } = "";
    public DateTimeOffset PairedAt { get; set; }
    public bool Active { get; set; }
    /// <summary>
    /// Not serialised; it is read from SiteName each time.
    /// </summary>
    [JsonIgnore] public string Label => SiteName;
}

public sealed class RunList
{
    /// <summary>
    /// Stays an empty list when the JSON has no "runs" property.
    /// </summary>
    [JsonPropertyName("runs")] public List<RunStatus> Runs { get; set; } = new();
}

/// <summary>One shared setting kept by the store, with its version.</summary>
public sealed class SettingsDoc
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("version")] public int Version { get; set; }
    /// <summary>
    /// Null when the stored setting carries no value.
    /// </summary>
    [JsonPropertyName("value")] public JsonElement? Value { get; set; }
}

/// <summary>An error from the store: the plugin's code (without "mirito_") and message.</summary>
public sealed class StoreException(string code, string message, int status) : Exception(message)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
}

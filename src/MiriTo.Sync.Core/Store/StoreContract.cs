using MiriTo.Sync.Core.Model;
using System.Data.Common;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using static System.Net.WebUtility;

namespace MiriTo.Sync.Core.Store;

// ===========================================================================
// The contract is defined here.
// Changes to the plugin's responses must be mirrored here and in MiriTo.Sync.Core.Model.
// ===========================================================================

/// <summary>The result of a single operation of a run.
/// <see cref="Op"/> and <see cref="Status"/> are plain strings, so unknown values are kept as they are.
/// <para><see cref="Before"/> and <see cref="After"/> are objects of
/// field name => value.</para></summary>
public sealed class RunItemResult
{
    [JsonPropertyName("op_id")] public int OpId { get; set; }
    [JsonPropertyName("product_id")] public long ProductId { get; set; }
    [JsonPropertyName("op")] public string Op { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("link")] public JsonElement? Link { get; set; }
    [JsonPropertyName("set")] public JsonElement? Set { get; set; }
    [JsonPropertyName("before")] public JsonElement? Before { get; set; }
    [JsonPropertyName("after")] public JsonElement? After { get; set; }
}

/// <summary>The status and results of a run.</summary>
public sealed class RunStatus
{
    [JsonPropertyName("run_id")] public string RunId { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("client_id")] public string ClientId { get; set; } = "";
    [JsonPropertyName("profile_id")] public string ProfileId { get; set; } = "";
    [JsonPropertyName("source_id")] public string SourceId { get; set; } = "";
    [JsonPropertyName("counts")]
    public Dictionary<string, int> Counts { get; set; } = [];

	[JsonPropertyName("undo_of")] public string? UndoOf { get; set; }

	/// <summary>The run's source file; <see cref="SourceFileName"/> reads its name.</summary>
	[JsonPropertyName("source_file")] public JsonElement? SourceFile { get; set; }

	[JsonPropertyName("parts")] public int Parts { get; set; }
	[JsonPropertyName("parts_received")] public int PartsReceived { get; set; }

	[JsonPropertyName("total")] public int Total { get; set; }

	[JsonPropertyName("done")] public int Done { get; set; }

	// Timestamps come from the server.
	[JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }

	[JsonPropertyName("committed_at")] public DateTimeOffset? CommittedAt { get; set; }

	[JsonPropertyName("finished_at")] public DateTimeOffset? FinishedAt { get; set; }

	[JsonPropertyName("items")]
    public List<RunItemResult>? Items { get; set; }

    /// <summary>The results are paged: the current page and the number of pages.</summary>
    [JsonPropertyName("items_page")] public int ItemsPage { get; set; }
    [JsonPropertyName("items_pages")] public int ItemsPages { get; set; }

    [JsonIgnore]
    public bool IsFinished => Status is "completed" or "completed_with_errors" or "failed";
    [JsonIgnore]
    public int Applied => Count("applied") + Count("applied_with_warning");
    [JsonIgnore]
    public int Skipped => Counts.Where(k => k.Key.StartsWith("skipped:conflict")).Sum(k => k.Value);
    [JsonIgnore]
    public int Unchanged => Count("skipped:unchanged");
	[JsonIgnore]
	public int Failed => Counts.Where(k => k.Key.StartsWith("failed")).Sum(k => k.Value);

	[JsonIgnore]
	public string SourceFileName => SourceFile is { ValueKind: JsonValueKind.Object } sf
		&& sf.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "";

	/// <summary>
	/// A missing key reads as 0, so the totals above never fail on a partial Counts map.
	/// </summary>
	private int Count(string k) => Counts.TryGetValue(k, out int v) ? v : 0;
}

/// <summary>Pairing result and site information.</summary>
public sealed class PairResult
{
    [JsonPropertyName("client_id")] public string ClientId { get; set; } = "";
    [JsonPropertyName("site_id")] public string SiteId { get; set; } = "";
    [JsonPropertyName("site_pk")] public string SitePk { get; set; } = "";
    [JsonPropertyName("site_name")] public string SiteName { get; set; } = "";
    [JsonPropertyName("site_url")] public string SiteUrl { get; set; } = "";
    [JsonPropertyName("plugin_version")] public string PluginVersion { get; set; } = "";
    [JsonPropertyName("wc_version")] public string WcVersion { get; set; } = "";
}

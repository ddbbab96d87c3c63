using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiriTo.Sync.Core.Licensing;

/// <summary>The licensing service's answer. `ok=false` with a readable `Error`
///	is a server-reported failure; status "network" means the service could not be
///	reached at all.</summary>
public sealed class HubResult
{
	public bool Ok { get; init; }
	public string Status { get; init; } = "";
	public string? Error { get; init; }
	public string? Token { get; init; }
	public string? Reason { get; init; }
	public int? ReassignRemaining { get; init; }
	public int? SitesUsed { get; init; }
	public int? SitesMax { get; init; }
	public List<HubSite> Sites { get; init; } = [];

	/// <summary>The answer did not get through or was not understood - and the
	///	answer it would have given is exactly what would let the clientProduct
	///	work again. A revalidation that gets this changes the stored state to
	///	nothing at all and carries on in the clientProduct. The server not
	///	understanding our technical version is not a reason - the gate would
	///	turn off every already-paid licence for every store on that build.</summary>
	public bool IsTransient => !Ok && Status is "network" or "unavailable" or "rate_limited" or "";

	/// <summary>The server talked back and said something Restore can put into a
	///	sentence. What gets written next is the server's sentence and the next
	///	sentence is the clientProduct's conclusion from that - you can only
	///	activate from "unknown".</summary>
	public bool IsVerdict => !Ok && Status is "revoked" or "expired" or "unknown" or "refunded"
		or "released" or "suspended" or "over_limit" or "invalid_token";
}

public sealed class HubSite
{
	[JsonPropertyName("site_id")] public string SiteId { get; set; } = "";
	[JsonPropertyName("site_host")] public string SiteHost { get; set; } = "";
}

/// <summary>Talks to the licensing service - activate, trial, validate,
///	deactivate and the update manifest.</summary>
public sealed class HubClient
{
	/// <summary>The licensing service a shipped build talks to.</summary>
	public static readonly Uri Production = new("https://license.example/");

	private readonly HttpClient _http;
	private readonly Uri _base;

	public HubClient(HttpClient http, Uri baseUrl)
	{
		_http = http;
		_base = baseUrl;
	}

	public Task<HubResult> ActivateAsync(
		string key, string siteId, string siteUrl, string deviceFp, string deviceName,
		string appVersion, bool reassign = false, string? replaceSiteId = null,
		CancellationToken ct = default) =>
		PostAsync("v1/sync/activate", new()
		{
			["key"] = key,
			["site_id"] = siteId,
			["site_url"] = siteUrl,
			["device_fp"] = deviceFp,
			["device_name"] = deviceName,
			["app_version"] = appVersion,
			["reassign"] = reassign,
			["replace_site_id"] = replaceSiteId
		}, ct);

	public Task<HubResult> TrialAsync(
		string siteId, string siteUrl, string deviceFp, string deviceName,
		CancellationToken ct = default) =>
		PostAsync("v1/sync/trial", new()
		{
			["site_id"] = siteId,
			["site_url"] = siteUrl,
			["device_fp"] = deviceFp,
			["device_name"] = deviceName
		}, ct);

	public Task<HubResult> ValidateAsync(string token, string appVersion, CancellationToken ct = default) =>
		PostAsync("v1/sync/validate", new()
		{
			["token"] = token,
			["app_version"] = appVersion
		}, ct);

	public Task<HubResult> DeactivateAsync(string token, CancellationToken ct = default) =>
		PostAsync("v1/sync/deactivate", new()
		{
			["token"] = token
		}, ct);

	/// <summary>The newest clientProduct build signed for this version and channel.
	///	Returns null when the answer carries no manifest.</summary>
	public async Task<string?> GetUpdateManifestAsync(
		string appVersion, string channel = "stable", CancellationToken ct = default)
	{
		// The base must end with "/". Otherwise the relative path replaces its last segment.
		var url = new Uri(_base, $"v1/sync/updates?version={Uri.EscapeDataString(appVersion)}" +
			$"&channel={Uri.EscapeDataString(channel)}");
		using var res = await _http.GetAsync(url, ct).ConfigureAwait(false);
		if (!res.IsSuccessStatusCode)
			throw new HttpRequestException(
				$"The update service answered {(int)res.StatusCode}.");

		var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
		// A long body is not one of ours - an error page put in its place.
		if (body.Length >= 64 * 1024)
			throw new HttpRequestException("The update service sent an unexpected answer.");
		try
		{
			using var doc = System.Text.Json.JsonDocument.Parse(body);
			// A missing manifest, or one that is not a string, yields null rather than an error.
			return doc.RootElement.TryGetProperty("manifest",
				out var manifest) && manifest.ValueKind
					== System.Text.Json.JsonValueKind.String
					? manifest.GetString() : null;
		}
		catch (System.Text.Json.JsonException)
		{
			// Parse failures are rethrown as HttpRequestException, so callers handle one exception
			// type for every failure here.
			throw new HttpRequestException("The update service sent an unexpected answer.");
		}
	}

	private async Task<HubResult> PostAsync(string path, Dictionary<string, object?> body, CancellationToken ct)
	{
		HttpResponseMessage res;
		try
		{
			// A timeout surfaces as TaskCanceledException while the caller's token is still live
			// and becomes "network". A cancellation the caller asked for is not caught and
			// propagates.
			res = await _http.PostAsJsonAsync(new Uri(_base, path), body, ct).ConfigureAwait(false);
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
		{
			return new HubResult { Status = "network", Error = e.Message };
		}
		using (res)
		{
			JsonElement root = default;
			try
			{
				var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
				// Empty bodies and bodies of 65,536 characters or more are never parsed, so root
				// stays undefined and fails the object check below.
				if (text.Length is > 0 and < 64 * 1024)
				{
					// Clone gives root a copy that does not depend on the parsed document.
					root = System.Text.Json.JsonDocument.Parse(text).RootElement.Clone();
				}
			}
			catch (System.Text.Json.JsonException)
			{
				/* a gateway error page - not JSON */
			}

			// An empty, oversized, non-JSON or non-object body lands here. A 502 HTML page maps to
			// "unavailable" and a 404 page to "network", and IsTransient treats both as transient.
			if (root.ValueKind != JsonValueKind.Object)
				return new HubResult
				{
					Status = (int)res.StatusCode >= 500 ? "unavailable" : "network",
					Error = $"The licensing service answered {(int)res.StatusCode}."
				};

			// Both conditions are required. A 400 carrying "ok": true is not a success, and
			// neither is a 200 whose "ok" is the string "true".
			var ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True
				&& res.IsSuccessStatusCode;
			// A server-sent status always wins. Otherwise 429 maps to "rate_limited", 503 to
			// "unavailable", and 404 to "error", which is neither transient nor a verdict.
			var status = Str(root, "status") ?? (ok ? "active" : res.StatusCode switch
			{
				System.Net.HttpStatusCode.TooManyRequests => "rate_limited",
				var c when (int)c >= 500 => "unavailable",
				_ => "error"
			});
			var sites = new List<HubSite>();
			if (root.TryGetProperty("sites", out var sitesEl) && sitesEl.ValueKind == JsonValueKind.Array)
			{
				sites = JsonSerializer.Deserialize<List<HubSite>>(sitesEl) ?? new();
			}
			return new HubResult
			{
				Ok = ok,
				Status = status,
				Error = Str(root, "error"),
				Token = Str(root, "token"),
				Reason = Str(root, "reason"),
				ReassignRemaining = Int(root, "reassign_remaining"),
				SitesUsed = Int(root, "sites_used"),
				SitesMax = Int(root, "sites_max"),
				Sites = sites
			};
		}
	}

	private static string? Str(JsonElement root, string k) =>
		root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	/// <summary>
	/// GetInt32 throws for numbers that are not whole or that fall outside the Int32 range, such as
	/// 1.5 or 3000000000.
	/// </summary>
	private static int? Int(JsonElement root, string k) =>
		root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
}

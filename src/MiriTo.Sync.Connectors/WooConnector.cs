/*
 * Talks to a store's MiriTo Connector REST routes, which are reached through the rest_route query
 * parameter. Every request is signed with an Ed25519 device seed, and the store's signature on
 * every reply is checked. PairAsync is static: it sends the device public key with a pairing code
 * and returns the site key. Instance calls use the Connection's SiteUrl, ClientId and SitePk, and
 * all of them go through SendAsync, which retries, corrects the clock and turns failures into
 * StoreException through ThrowIfError. Two values persist across calls on one instance:
 * _clockOffset, and _pageSizeIndex, which catalogue paging uses.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Store;

namespace MiriTo.Sync.Connectors;

/// <summary>The MiriTo Connector API, signed with the device key.</summary>
public sealed class WooConnector : IStoreConnector, IDisposable
{
    /// <summary>
    /// All requests share this client; Dispose releases it only when this class created it
    /// (_ownsHttp).
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// The seed is kept as given and used to sign each attempt in SendAsync.
    /// </summary>
    private readonly byte[] _seed;
    private readonly bool _ownsHttp;

    public StoreConnection Connection { get; }

    public WooConnector(StoreConnection connection, byte[] deviceSeed, HttpClient? http = null)
    {
        Connection = connection;
        _seed = deviceSeed;
        // A caller-supplied HttpClient stays owned by the caller, so Dispose leaves it open.
        _ownsHttp = http == null;
        _http = http ?? CreateHttp();
        // Runs after the fields are set, but it throws ArgumentException for a non-loopback http
        // or malformed address, so no connector is returned for one.
        EnsureSecureUrl(connection.SiteUrl);
    }

    public static HttpClient CreateHttp()
    {
        // Redirects are not followed, so a 3xx reply reaches ThrowIfError and becomes a "redirect"
        // error naming the Location.
        var client = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All, AllowAutoRedirect = false });
        client.Timeout = TimeSpan.FromSeconds(100);
        // ToString(3) gives major.minor.build; if the assembly has no version the agent is just
        // "MiriToSync/".
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MiriToSync/" + typeof(WooConnector).Assembly.GetName().Version?.ToString(3));
        return client;
    }

    // ------------------------------------------------------------------- pairing

    public static void EnsureSecureUrl(string siteUrl)
    {
        // Only absolute http or https URLs pass; a relative string or any other scheme fails here.
        if (!Uri.TryCreate(siteUrl, UriKind.Absolute, out var url) || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
            throw new ArgumentException("The store address is not a valid URL.");
        // Plain http is accepted only for loopback hosts, as IsThisPc decides.
        if (url.Scheme != Uri.UriSchemeHttps && !IsThisPc(url))
            throw new ArgumentException("The store address must start with https://");
    }

    /// <summary>
    /// Uri.Host returns an IPv6 literal with its brackets, hence the "[::1]" form.
    /// </summary>
    public static bool IsThisPc(Uri u) => u.Host is "127.0.0.1" or "[::1]" || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);

    // -------------------------------------------------------------- identity & URLs

    /// <summary>Same host, same port, same path (a moved site is a different store).</summary>
    public static bool SameSite(string a, string b)
    {
        // If either address cannot be parsed, the two sites count as different.
        if (!Uri.TryCreate(a, UriKind.Absolute, out var ua) || !Uri.TryCreate(b, UriKind.Absolute, out var ub)) return false;
        if (!ua.Host.Equals(ub.Host, StringComparison.OrdinalIgnoreCase)) return false;
        // When both URLs use their scheme's default port the ports are not compared, so http and
        // https forms of one host pass this step; otherwise a port of 8080 against a default port
        // fails.
        if (!(ua.IsDefaultPort && ub.IsDefaultPort) && ua.Port != ub.Port) return false;
        // Paths compare without trailing slashes and ignoring case, so "/shop/" matches "/Shop".
        return ua.AbsolutePath.TrimEnd('/').Equals(ub.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Add the scheme if the user did not type it — but never quietly say https to http.</summary>
    public static string NormaliseSiteUrl(string input)
    {
        var s = input.Trim();
        if (!s.Contains("://"))
            s = "https://" + s;
        // Trailing slashes are dropped so that appending "/?rest_route=" yields one slash.
        return s.TrimEnd('/');
    }

    public static async Task<PairResult> PairAsync(string siteUrl, string code, byte[] deviceSeed, string deviceName, string appVersion, HttpClient? http = null, CancellationToken ct = default)
    {
        // Normalising first means a bare host is validated as an https address.
        siteUrl = NormaliseSiteUrl(siteUrl);
        EnsureSecureUrl(siteUrl);
        var own = http == null;
        http ??= CreateHttp();
        try
        {
            // Only the public key leaves the device; the seed is used locally to sign later
            // requests.
            var pub = Ed25519.PublicKey(deviceSeed);
            var body = new JsonObject {
                ["code"] = code,
                ["dev_pk"] = B64Url.Encode(pub),
                ["device_name"] = deviceName,
                ["app_version"] = appVersion,
                ["client_kind"] = "sync"
            }.ToJsonString();

            // The route is escaped, so its slashes travel as %2F inside the rest_route value.
            using var req = new HttpRequestMessage(HttpMethod.Post, siteUrl + "/?rest_route=" + Uri.EscapeDataString("/mirito/v1/pair"));
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // signed is passed as true, so any error code and message from the server become the
            // thrown error.
            ThrowIfError(res, text, siteUrl, null, true);
            // A JSON null body becomes a bad_response error carrying the HTTP status.
            var result = JsonSerializer.Deserialize<PairResult>(text, Json) ?? throw new StoreException("bad_response", "The store sent an unexpected answer.", (int)res.StatusCode);
            // The literal "pair" stands in for the nonce. The check uses the SitePk taken from
            // this same answer, so the reply must be signed by the key it announces.
            if (!VerifyResponse(result.SitePk, "pair", text, res))
                throw new StoreException("bad_site_signature", "The store's answer was not signed correctly.", 0);
            return result;
        }
        finally
        {
            // A client created here is disposed even when pairing throws.
            if (own) http.Dispose();
        }
    }

    // ---------------------------------------------------------------- signing

    /// <summary>Store API docs, "Byte-exact canonicalisation algorithm": key/value pairs sorted by
    /// key, keys and values each RFC 3986 percent-encoded ONE time, joined — the exact bytes the
    /// server gets from $_GET for this query (a URL-encoded value arrives decoded once).</summary>
    internal static string CanonicalQuery(IEnumerable<KeyValuePair<string, string>> q)
        => string.Join("&", q.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

    /// <summary>The bytes the device signs next (store API docs), with the hash of <paramref name="body"/>.</summary>
    internal static string Canonical(string method, string route, string canonicalQuery, string ts, string nonce, string body, string clientId)
        => string.Join("\n",
            "LCS1",
            method,
            route,
            canonicalQuery,
            ts,
            nonce,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant(),
            clientId);

    /// <summary>
    /// Builds, signs and sends one call, allowing up to four attempts, and returns the body text
    /// only when the reply carries a valid store signature.
    /// </summary>
    private async Task<string> SendAsync(HttpMethod method, string route, IDictionary<string, string>? query = null, string? body = null, CancellationToken ct = default)
    {
        // The query is copied, and null becomes an empty set of pairs.
        var q = new List<KeyValuePair<string, string>>(query ?? new Dictionary<string, string>());
        // The signed query leaves out rest_route, since the route is signed as its own field; the
        // URL carries rest_route sorted in among the other pairs.
        var cq = CanonicalQuery(q);
        var url = Connection.SiteUrl + "/?" + CanonicalQuery(q.Append(new("rest_route", route)));

        // Transport errors, timeouts, 5xx and 429 replies are retried while attempt is below 4. A
        // clock-skew 401 is retried only while attempt is below 3.
        int attempt = 1;
        while (true)
        {
            // The timestamp, nonce and signature are rebuilt on each attempt, so every retry is
            // freshly signed with the current _clockOffset.
            var ts = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + _clockOffset).ToString(CultureInfo.InvariantCulture);
            // The nonce is 16 random bytes, and the reply signature must cover this exact nonce,
            // which ties the reply to this attempt.
            var nonce = B64Url.Encode(RandomNumberGenerator.GetBytes(16));
            var canonical = Canonical(method.Method, route, cq, ts, nonce, body ?? "", Connection.ClientId);
            var signature = B64Url.Encode(Ed25519.Sign(_seed, Encoding.UTF8.GetBytes(canonical)));

            using var req = new HttpRequestMessage(method, url);
            req.Headers.Add("X-MiriTo-Client", Connection.ClientId);
            req.Headers.Add("X-MiriTo-Timestamp", ts);
            req.Headers.Add("X-MiriTo-Nonce", nonce);
            req.Headers.Add("X-MiriTo-Signature", signature);
            // With no body, no content is sent, yet the canonical form still hashes the empty
            // string.
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");

            HttpResponseMessage res;
            // A transport error waits 2, 4 and then 6 seconds between attempts. A
            // TaskCanceledException without caller cancellation is treated as a client timeout and
            // retried at once. On the fourth attempt the exception propagates.
            try { res = await _http.SendAsync(req, ct).ConfigureAwait(false); }
            catch (HttpRequestException) when (attempt < 4) { await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct).ConfigureAwait(false); attempt++; continue; }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested && attempt < 4) { attempt++; continue; }

            using (res)
            {
                var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A 5xx on the fourth attempt is not retried and falls through to ThrowIfError.
                if ((int)res.StatusCode >= 500 && attempt < 4) { await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct).ConfigureAwait(false); attempt++; continue; }

                // The check uses the paired site key and this attempt's nonce.
                var sigOk = VerifyResponse(Connection.SitePk, nonce, text, res);
                // Only a signed 401 whose body carries mirito_clock_skew adjusts the clock and
                // retries; an unsigned 401 is never used to move the clock.
                if (res.StatusCode == HttpStatusCode.Unauthorized && attempt < 3 && sigOk && TryClockSkew(text)) { attempt++; continue; }
                // A 429 reply waits a fixed 15 seconds rather than growing the delay.
                if (res.StatusCode == HttpStatusCode.TooManyRequests && attempt < 4)
                {
                    await Task.Delay(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
                    attempt++;
                    continue;
                }

                // Errors are raised before the signature check, so an unsigned error page still
                // yields a readable message; sigOk only decides whether the server's own code is
                // adopted.
                ThrowIfError(res, text, Connection.SiteUrl, route, sigOk);
                // A successful status with a missing or wrong signature is rejected rather than
                // returned.
                if (!sigOk)
                    throw new StoreException("bad_site_signature", "The store's answer was not signed by the store you paired with. If the site was moved or reinstalled, pair again.", 0);
                return text;
            }
        }
    }



    /// <summary>
    /// Holds the store clock minus the PC clock, in seconds. It persists for the instance and is
    /// added to every timestamp and to the fallback catalogue server time.
    /// </summary>
    private long _clockOffset;

    /// <summary>
    /// Any other error code, a missing server_time or a non-JSON body returns false, and the 401 is
    /// then thrown.
    /// </summary>
    private bool TryClockSkew(string text)
    {
        // Store clock minus PC clock — read from the error (it came back signed, so it was no attacker) and apply.
        try
        {
            var doc = JsonNode.Parse(text);
            if ((string?)doc?["code"] != "mirito_clock_skew") return false;
            if (doc?["data"]?["server_time"] is not { } t) return false;
            // Example: a server_time of 1000 when the PC reads 990 gives an offset of 10, so later
            // timestamps are 10 seconds ahead of the PC.
            _clockOffset = (long)t - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>The store signs "LCS1R\n" + nonce + "\n" + sha256(body hex) with the key you paired with.</summary>
    private static bool VerifyResponse(string sitePk, string nonce, string body, HttpResponseMessage res)
    {
        // With no signature header the reply counts as unsigned.
        if (!res.Headers.TryGetValues("X-MiriTo-Signature", out var vs)) return false;
        try
        {
            // The body is hashed the same way as in request signing: SHA-256 over UTF-8, as
            // lowercase hex.
            var canonical = "LCS1R\n" + nonce + "\n" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
            // Only the first header value is checked; badly formed base64url in the key or the
            // signature yields false through FormatException.
            return Ed25519.Verify(B64Url.Decode(sitePk), Encoding.UTF8.GetBytes(canonical), B64Url.Decode(vs.First()));
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Turns a non-success reply into a StoreException; signed controls whether the server's code
    /// and message can replace the generic ones.
    /// </summary>
    private static void ThrowIfError(HttpResponseMessage res, string text, string siteUrl, string? route, bool signed)
    {
        if (res.IsSuccessStatusCode) return;
        var status = (int)res.StatusCode;
        // Redirects land here because the client built by CreateHttp does not follow them.
        if (status is >= 300 and < 400)
            throw new StoreException("redirect", $"The store redirected to {res.Headers.Location}. Use the exact store address (check https and www).", status);

        // These are the defaults used when the body gives nothing better, for example http_502.
        var code = $"http_{status}";
        var message = $"The store answered with HTTP {status}.";
        try
        {
            var doc = JsonNode.Parse(text) as JsonObject;
            // The code is taken only when it is a JSON string; any other type leaves it null.
            var serverCode = doc?["code"] as JsonValue is { } c && c.TryGetValue<string>(out var sc) ? sc : null;
            var serverMessage = doc?["message"] as JsonValue is { } m && m.TryGetValue<string>(out var sm) ? sm : null;
            // rest_no_route means the route is not registered, and this code is read even from an
            // unsigned reply.
            if (serverCode == "rest_no_route")
                message = $"The MiriTo Connector plugin is not active on {siteUrl}.";
            else if (signed)
            {
                // The plugin's own error: code + message are the trustworthy part (it signs every response,
                // even errors); the HTTP body wrapper is WordPress platform detail, irrelevant here.
                code = (serverCode ?? code).Replace("mirito_", "");
                // The prefix is removed wherever it appears, so "mirito_clock_skew" becomes
                // "clock_skew".
                message = serverMessage ?? message;
            }
            else if (!string.IsNullOrWhiteSpace(serverMessage))
            {
                // Unsigned error: may be a sanitised proxy page OR a plugin's unsigned die() — show the
                // message (a machine-specific code would be noise to the user).
                message += " Reply (not signed by the store): " + Short(serverMessage);
            }
        }
        catch (JsonException)
        {
            // A non-JSON 404 is reported as a missing plugin.
            if (status == 404)
                message = $"MiriTo Connector was not found on {siteUrl}. Is the plugin installed and active?";
            else
            {
                // Non-JSON error page (proxy/HTML fatal from a misbehaving theme or plugin): show WHAT the
                // store says so the shop owner has something concrete to tell their admin.
                var stripped = Regex.Replace(Regex.Replace(text, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline), @"<[^>]+>", " ");
                // Script and style blocks and all tags have already been removed, so only visible
                // text remains to shorten.
                stripped = Short(stripped);
                // The route is null for pairing, so no route is added there.
                message += route != null ? $" ({route})" : "";
                message += stripped.Length > 0 ? " Reply: " + stripped : " The reply was empty.";
            }
        }
        throw new StoreException(code, message, status);
    }

    /// <summary>Collapse whitespace, strip control characters, keep it short for a sentence.</summary>
    private static string Short(string s)
    {
        // Control characters become spaces, whitespace runs collapse to one space, and anything
        // over 200 characters is cut with an ellipsis.
        var flat = Regex.Replace(new string(s.Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray()), @"\s+", " ").Trim();
        return flat.Length <= 200 ? flat : flat[..200] + "…";
    }

    /// <summary>
    /// The Web defaults use camelCase and case-insensitive property matching for every
    /// (de)serialisation here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // --------------------------------------------------------------- IStoreConnector

    private async Task<T> GetJsonAsync<T>(string route, IDictionary<string, string>? q = null, CancellationToken ct = default)
        => JsonSerializer.Deserialize<T>(await SendAsync(HttpMethod.Get, route, q, ct: ct).ConfigureAwait(false), Json)
           ?? throw new StoreException("bad_response", "Empty answer from the store.", 0);

    /// <summary>
    /// A plain signed GET whose reply deserialises to StoreInfo.
    /// </summary>
    public Task<StoreInfo> HandshakeAsync(CancellationToken ct = default)
        => GetJsonAsync<StoreInfo>("/mirito/v1/handshake", ct: ct);

    /// <param name="progress">(items so far, total or 0 while unknown) after every page.</param>
    public async Task<List<StoreItem>> GetCatalogueAsync(DateTimeOffset? modifiedAfter = null, IProgress<(int, int)>? progress = null, CancellationToken ct = default)
        => (await GetCatalogueDeltaAsync(modifiedAfter, null, progress, ct).ConfigureAwait(false)).Items;

    /// <summary>
    /// A non-empty id list ignores since: ids are de-duplicated and fetched 500 per request.
    /// ServerTime comes from the last chunk. A null or empty list takes the since path.
    /// </summary>
    public async Task<CatalogueDelta> GetCatalogueDeltaAsync(DateTimeOffset? since, IReadOnlyCollection<long>? ids = null, IProgress<(int, int)>? progress = null, CancellationToken ct = default)
    {
        if (ids is { Count: > 0 })
        {
            var acc = new CatalogueDelta();
            foreach (var chunk in ids.Distinct().Chunk(500))
            {
                var part = await CataloguePagesAsync(null, string.Join(",", chunk), progress, ct).ConfigureAwait(false);
                acc.Items.AddRange(part.Items);
                acc.Removed.AddRange(part.Removed);
                acc.ServerTime = part.ServerTime;
            }
            return acc;
        }
        return await CataloguePagesAsync(since, null, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The index is never reset, so after one shrink every later catalogue call on this instance
    /// also uses the smaller size.
    /// </summary>
    private int _pageSizeIndex; // start at 500; smaller pages after a server error
    private static readonly int[] CataloguePageSizes = [500, 100, 50, 25];

    private async Task<CatalogueDelta> CataloguePagesAsync(DateTimeOffset? modifiedAfter, string? ids, IProgress<(int, int)>? progress, CancellationToken ct)
    {
        var delta = new CatalogueDelta();
        var all = delta.Items;
        while (true)
        {
            var per = CataloguePageSizes[_pageSizeIndex];
            // The page number comes from the items already held. After 1000 items at 500 per page
            // it asks for page 3. After a shrink to 100 it asks for page 11, which also starts
            // after item 1000, so full pages are neither skipped nor repeated.
            var page = all.Count / per + 1;
            var q = new Dictionary<string, string> { ["page"] = page.ToString(CultureInfo.InvariantCulture), ["per_page"] = per.ToString(CultureInfo.InvariantCulture) };
            if (modifiedAfter is { } since) q["modified_after"] = WireTime(since);
            if (ids != null) q["ids"] = ids;

            string text;
            // At the smallest size of 25, or for any non-5xx error, the exception propagates. A
            // 5xx only reaches here after SendAsync's own retries are used up.
            try { text = await SendAsync(HttpMethod.Get, "/mirito/v1/catalogue", q, ct: ct).ConfigureAwait(false); }
            // A 500 at THIS page size: shrink the ladder and retry THIS page (never skip one).
            catch (StoreException e) when (e.Status >= 500 && _pageSizeIndex < CataloguePageSizes.Length - 1) { _pageSizeIndex++; continue; }

            var node = JsonNode.Parse(text)!;
            var items = JsonSerializer.Deserialize<List<StoreItem>>(node["items"], Json) ?? [];
            all.AddRange(items);
            // Removed ids build up across pages, and each entry must be a number.
            if (node["removed"] is JsonArray rem) delta.Removed.AddRange(rem.Select(x => (long)x!));
            // Only the first page sets ServerTime; without server_time, the PC time plus
            // _clockOffset is used.
            if (delta.ServerTime == 0) delta.ServerTime = (long?)node["server_time"] ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds() + _clockOffset;
            // A missing page count counts as one page.
            var pages = (int?)node["pages"] ?? 1;
            // Without a total, the progress total equals the count received so far.
            progress?.Report((all.Count, (int?)node["total"] ?? all.Count));
            // An empty page also ends the loop, even if pages reports more.
            if (page >= pages || items.Count == 0) break;
        }
        return delta;
    }

    public Task<List<StoreCategory>> GetCategoriesAsync(CancellationToken ct = default) => GetJsonAsync<List<StoreCategory>>("/mirito/v1/categories", ct: ct);
    public Task<List<StoreAttribute>> GetAttributesAsync(CancellationToken ct = default) => GetJsonAsync<List<StoreAttribute>>("/mirito/v1/attributes", ct: ct);
    public Task<BrandList> GetBrandsAsync(CancellationToken ct = default) => GetJsonAsync<BrandList>("/mirito/v1/brands", ct: ct);

    public async Task<Dictionary<string, long>> FindImagesAsync(IReadOnlyCollection<string> sha256, CancellationToken ct = default)
    {
        // Keys are matched case-insensitively, so upper- and lowercase hex find the same image id.
        var found = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Hashes are de-duplicated ignoring case and looked up 100 per request.
        foreach (var chunk in sha256.Distinct(StringComparer.OrdinalIgnoreCase).Chunk(100))
        {
            var text = await SendAsync(HttpMethod.Get, "/mirito/v1/media", new Dictionary<string, string> { ["sha256"] = string.Join(",", chunk) }, ct: ct).ConfigureAwait(false);
            if (JsonNode.Parse(text)?["found"] is JsonObject o)
                foreach (var (k, v) in o) if (v != null) found[k] = (long)v;
        }
        return found;
    }

    public async Task<long> UploadImageAsync(string sha256, string mime, string fileName, byte[] data, CancellationToken ct = default)
    {
        // The whole file travels as base64 inside the JSON body.
        var body = new JsonObject { ["sha256"] = sha256, ["mime"] = mime, ["filename"] = fileName, ["data"] = Convert.ToBase64String(data) }.ToJsonString();
        var text = await SendAsync(HttpMethod.Post, "/mirito/v1/media", null, body, ct).ConfigureAwait(false);
        // A reply without an id throws mirito_bad_image with status 500.
        return (long?)JsonNode.Parse(text)?["id"] ?? throw new StoreException("mirito_bad_image", "The store did not return an image id.", 500);
    }

    public async Task<RunStatus> SubmitRunAsync(BuiltRun run, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Parts go one after another in list order; any failure throws before the commit is sent.
        foreach (var part in run.Parts)
        {
            progress?.Report($"Sending part {part.Part} of {part.Parts}…");
            await SendAsync(HttpMethod.Post, "/mirito/v1/runs", null, RunBuilder.Serialize(part.Body), ct).ConfigureAwait(false);
        }
        progress?.Report("Starting…");
        // The commit is a separate POST to the run's own route and carries no body.
        var text = await SendAsync(HttpMethod.Post, "/mirito/v1/runs/" + run.RunId + "/commit", null, ct: ct).ConfigureAwait(false);
        // The null-forgiving operator means a JSON null here gives a null result and no exception.
        return JsonSerializer.Deserialize<RunStatus>(text, Json)!;
    }

    /// <summary>
    /// By default no item detail is requested ("none"), and page 1 is fetched.
    /// </summary>
    public Task<RunStatus> GetRunAsync(string runId, string items = "none", int page = 1, CancellationToken ct = default)
        => GetJsonAsync<RunStatus>("/mirito/v1/runs/" + runId, new Dictionary<string, string> { ["items"] = items, ["page"] = page.ToString(CultureInfo.InvariantCulture) }, ct);

    public Task<RunList> ListRunsAsync(int page = 1, CancellationToken ct = default)
        => GetJsonAsync<RunList>("/mirito/v1/runs", new Dictionary<string, string> { ["page"] = page.ToString(CultureInfo.InvariantCulture) }, ct);

    public async Task<RunStatus> UndoRunAsync(string runId, CancellationToken ct = default)
    {
        var text = await SendAsync(HttpMethod.Post, "/mirito/v1/runs/" + runId + "/undo", null, ct: ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<RunStatus>(text, Json)!;
    }

    /// <summary>
    /// Fetches orders created after the given time with status processing or on-hold, following
    /// pages until the reported page count.
    /// </summary>
    public async Task<List<StoreOrder>> GetOrdersAsync(DateTimeOffset createdAfter, CancellationToken ct = default)
    {
        var all = new List<StoreOrder>();
        var page = 1;
        while (true)
        {
            var text = await SendAsync(HttpMethod.Get, "/mirito/v1/orders",
                new Dictionary<string, string> { ["created_after"] = WireTime(createdAfter), ["status"] = "processing,on-hold", ["page"] = page.ToString(CultureInfo.InvariantCulture) }, ct: ct).ConfigureAwait(false);
            var node = JsonNode.Parse(text)!;
            all.AddRange(JsonSerializer.Deserialize<List<StoreOrder>>(node["orders"], Json) ?? []);
            // A missing page count stops after the first page.
            if (page >= ((int?)node["pages"] ?? 1)) break;
            page++;
        }
        return all;
    }

    /// <summary>UTC ISO 8601 with Z — the store's time format.</summary>
    public static string WireTime(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// The key is added to the route unescaped.
    /// </summary>
    public Task<SettingsDoc> GetSettingAsync(string key, CancellationToken ct = default) => GetJsonAsync<SettingsDoc>("/mirito/v1/settings/" + key, ct: ct);

    public async Task<SettingsDoc> PutSettingAsync(string key, int baseVersion, object value, CancellationToken ct = default)
    {
        // value is declared as object, so it is serialised using its runtime type.
        var body = JsonSerializer.Serialize(new { base_version = baseVersion, value }, Json);
        var text = await SendAsync(HttpMethod.Put, "/mirito/v1/settings/" + key, null, body, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<SettingsDoc>(text, Json)!;
    }

    /// <summary>
    /// The reply body is discarded, but SendAsync still requires it to be signed.
    /// </summary>
    public Task UnpairAsync(CancellationToken ct = default) => SendAsync(HttpMethod.Delete, "/mirito/v1/pairing/self", null, null, ct);

    /// <summary>
    /// The client is closed only when the constructor created it.
    /// </summary>
    public void Dispose() { if (_ownsHttp) _http.Dispose(); }
}
